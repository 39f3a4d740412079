/*
 * Maps the assistant choice to names, executable paths and per-assistant settings locations under
 * the install folder's PlayerData, and writes the settings file the assistant starts with.
 * PrepareAsync seeds from that assistant's own settings, falling back to the client's
 * settings.json, fills defaults, overwrites connection and plugin fields, and writes through a
 * temporary file. Calling PreserveExistingSettings first copies the client's settings.json into
 * each assistant folder that lacks one.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UOMirrorLauncher;

/// <summary>
/// Prepares RazorEnhanced's settings without changing the insulated game
/// installation or storing addresses/profiles outside the launcher folder.
/// </summary>
internal static class AssistantLaunchSettings
{
    private const string EnhancedName = "enhanced";
    private const string ClassicName = "classic";
    /// <summary>
    /// Any value other than classic, including null or an unknown name, parses as the Enhanced
    /// assistant.
    /// </summary>
    public static AssistantKind Parse(string? value) => string.Equals(value, ClassicName, StringComparison.OrdinalIgnoreCase) ? AssistantKind.RazorClassic : AssistantKind.RazorEnhanced;
    public static string Serialize(AssistantKind assistant) => assistant == AssistantKind.RazorClassic ? ClassicName : EnhancedName;
    public static string GetPluginPath(string clientDirectory, AssistantKind assistant) => assistant == AssistantKind.RazorClassic
        ? Path.Combine(clientDirectory, "Data", "Plugins", "Razor", "Razor.exe")
        : Path.Combine(clientDirectory, "RazorEnhanced.exe");
    public static string GetClassicCompatPath(string clientDirectory) => Path.Combine(clientDirectory, "ElratraRazorClilocCompat.dll");
    public static string GetClassicPluginCompatPath(string clientDirectory) => Path.Combine(clientDirectory, "Data", "Plugins", "Razor", "ElratraRazorClilocCompat.dll");
    /// <summary>
    /// E.g. install folder C:\L with the Classic assistant gives
    /// C:\L\PlayerData\classic\settings.json.
    /// </summary>
    public static string GetSettingsPath(string installDirectory, AssistantKind assistant) => Path.Combine(installDirectory, "PlayerData", Serialize(assistant), "settings.json");
    /// <summary>
    /// Only the Classic assistant gets a profiles folder; for the other one PrepareAsync leaves
    /// profilespath as the settings already hold it.
    /// </summary>
    public static string? GetProfilesPath(string installDirectory, AssistantKind assistant) => assistant == AssistantKind.RazorClassic ? Path.Combine(installDirectory, "PlayerData", ClassicName, "Profiles") : null;
    public static void VerifyAvailable(string clientDirectory, AssistantKind assistant)
    {
        // Only the executable that will actually be started is mandatory.
        // Shared support DLLs remain part of the update integrity plan, but a
        // missing Enhanced DLL must not prevent selecting an intact Classic client.
        if (!File.Exists(GetPluginPath(clientDirectory, assistant)))
            throw new FileNotFoundException(assistant == AssistantKind.RazorClassic ? "Razor Classic is not installed yet. Select Razor Enhanced or install the next client update." : "The UO Elratra Razor Enhanced component is missing. Select Install / Update to repair the client.");
        // The Classic assistant also needs its compatibility DLL in both the client folder and its
        // plugin folder.
        if (assistant == AssistantKind.RazorClassic && (!File.Exists(GetClassicCompatPath(clientDirectory)) || !File.Exists(GetClassicPluginCompatPath(clientDirectory))))
            throw new FileNotFoundException("The Razor Classic compatibility component is missing. Install the next client update.");
    }

    /// <summary>
    /// Existing installations already have user-owned Razor settings. Copy them
    /// once into each namespace so changing an assistant never reverts commands,
    /// layouts, hotkeys or agent preferences.
    /// </summary>
    public static void PreserveExistingSettings(string installDirectory, string clientDirectory)
    {
        var existing = Path.Combine(clientDirectory, "settings.json");
        if (!File.Exists(existing)) return;
        foreach (var assistant in new[] { AssistantKind.RazorEnhanced, AssistantKind.RazorClassic })
        {
            var target = GetSettingsPath(installDirectory, assistant);
            // Existing per-assistant settings are never overwritten, so each assistant receives
            // the copy at most once.
            if (File.Exists(target)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(existing, target, overwrite: false);
        }
    }

    public static async Task<string> PrepareAsync(string installDirectory, string clientDirectory, string gameDirectory, string loginHost, int loginPort, AssistantKind assistant, bool isolatedLaunch = false)
    {
        var root = GetSettingsPath(installDirectory, assistant);
        // An isolated launch writes a new uniquely named file under Launches but still seeds from
        // the shared settings file, leaving it unchanged.
        var settingsPath = isolatedLaunch
            ? Path.Combine(Path.GetDirectoryName(root)!, "Launches", $"{Guid.NewGuid():N}.json")
            : root;
        var seedPath = File.Exists(root) ? root : Path.Combine(clientDirectory, "settings.json");
        JsonObject? settings = null;
        if (File.Exists(seedPath))
        {
            using var stream = File.OpenRead(seedPath);
            settings = await JsonSerializer.DeserializeAsync<JsonObject>(stream);
        }
        settings ??= [];
        // ??= keeps the player's values and fills only absent or null keys, whereas the
        // connection, game folder and plugin fields below are always overwritten.
        settings["username"] ??= string.Empty;
        settings["password"] ??= string.Empty;
        settings["ignore_relay_ip"] ??= false;
        settings["profilespath"] ??= string.Empty;
        settings["saveaccount"] ??= true;
        settings["autologin"] ??= true;
        settings["reconnect"] ??= false;
        settings["ip"] = loginHost;
        settings["port"] = loginPort;
        settings["ultimaonlinedirectory"] = gameDirectory;
        // plugins becomes a one-element array holding only the chosen assistant's executable.
        settings["plugins"] = new JsonArray(GetPluginPath(clientDirectory, assistant));

        if (GetProfilesPath(installDirectory, assistant) is { } profilesPath)
        {
            Directory.CreateDirectory(profilesPath);
            settings["profilespath"] = profilesPath;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        var temporaryPath = settingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = File.Create(temporaryPath))
                await JsonSerializer.SerializeAsync(stream, settings, new JsonSerializerOptions { WriteIndented = true });
            // Writing to a temporary file first means a serialization error leaves the existing
            // settings file unchanged.
            File.Move(temporaryPath, settingsPath, overwrite: true);
        }
        finally
        {
            // Concurrent launch preparations use distinct temp names; remove only
            // the file this launch created if moving/serializing failed.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
        // Returns the file actually written, which differs from the shared settings path for
        // isolated launches.
        return settingsPath;
    }
}
