namespace UOMirrorLauncher;

/// <summary>
/// Classifies package paths relative to the client folder. The result decides only what happens to
/// files that already exist.
/// </summary>
internal static class ClientUpdateFilePolicy
{
    /// <summary>
    /// Prefixes are matched case-insensitively after Normalize. The trailing slash keeps "Logs/"
    /// from matching "LogsOld/...".
    /// </summary>
    private static readonly string[] UserManagedDirectories =
    [
        "Profiles/",                                  // RazorEnhanced profile folder.
        "Data/Plugins/Razor/Profiles/",               // Razor Classic profile folder.
        "Data/Plugins/Razor/Scripts/",                // Razor Classic scripts.
        "Data/Plugins/Razor/Macros/",                 // Razor Classic macros.
        "Data/Profiles/",                             // Classic Client account/profile data.
        "Data/Client/JournalLogs/",
        "Logs/",
        "Screenshots/"
    ];

    private static readonly string[] UserManagedFiles =
    [
        "Data/Plugins/Razor/settings.csv",            // Razor Classic settings.
        "Data/Client/containers.txt",
        "Data/Client/userMarkers.usr",
        "dump_gameobject.txt",
        // Razor's launcher settings contain player credentials and profile paths.
        // Never update them with a game-content package, even if it contains an
        // empty compatibility placeholder.
        "RazorEnhanced.settings",
        // Older/Classic builds can place profile captures beside the executable.
        "RazorEnhanced.profiles",
        "RazorEnhanced.NewProfiles"
    ];

    internal static ClientFileOwnership Classify(string relativePath)
    {
        var normalized = Normalize(relativePath);
        // Only a top-level settings.json qualifies; "Data/settings.json" stays game-managed.
        if (normalized.Equals("settings.json", StringComparison.OrdinalIgnoreCase))
        {
            // Preserve the player's account and profile choices while letting
            // future defaults migrate in without resetting the whole file.
            return ClientFileOwnership.MigratableConfig;
        }

        foreach (var directory in UserManagedDirectories)
        {
            if (normalized.StartsWith(directory, StringComparison.OrdinalIgnoreCase))
                return ClientFileOwnership.UserManaged;
        }

        foreach (var file in UserManagedFiles)
        {
            if (normalized.Equals(file, StringComparison.OrdinalIgnoreCase))
                return ClientFileOwnership.UserManaged;
        }

        // Root folder only. "RazorEnhanced.settings.bak" is preserved, but
        // "x/RazorEnhanced.settings.bak" is not.
        if (!normalized.Contains('/') && normalized.StartsWith("RazorEnhanced.settings.", StringComparison.OrdinalIgnoreCase))
        {
            return ClientFileOwnership.UserManaged;
        }

        if (!normalized.Contains('/') && normalized.EndsWith(".macro", StringComparison.OrdinalIgnoreCase))
        {
            return ClientFileOwnership.UserManaged;
        }

        return ClientFileOwnership.GameManaged;
    }

    internal static ExistingFileUpdateAction GetExistingFileAction(string relativePath)
    {
        return Classify(relativePath) switch
        {
            ClientFileOwnership.UserManaged => ExistingFileUpdateAction.Preserve,
            ClientFileOwnership.MigratableConfig => ExistingFileUpdateAction.MergeMissingJsonProperties,
            _ => ExistingFileUpdateAction.Replace
        };
    }

    private static string Normalize(string relativePath)
    {
        // "\Data\Client\containers.txt" becomes "Data/Client/containers.txt".
        return relativePath.Replace('\\', '/').TrimStart('/');
    }
}
