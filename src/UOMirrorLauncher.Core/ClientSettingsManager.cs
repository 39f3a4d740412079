/*
 * Rewrites a settings file with the launcher's login server, game folder and assistant executable,
 * keeping the player's other values and filling missing defaults. It reads the file if present,
 * applies the same fields as AssistantLaunchSettings.PrepareAsync, and replaces the file through a
 * temporary .launcher-new sibling.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UOMirrorLauncher;

internal static class ClientSettingsManager
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    internal static async Task ApplyLauncherSettingsAsync(string settingsPath, string loginHost, int loginPort, string gameDirectory, string razorExecutablePath)
    {
        JsonObject? settings = null;
        if (File.Exists(settingsPath))
        {
            using var readStream = File.OpenRead(settingsPath);
            settings = await JsonSerializer.DeserializeAsync<JsonObject>(readStream, JsonOptions).ConfigureAwait(false);
        }
        settings ??= [];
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
        settings["plugins"] = new JsonArray(razorExecutablePath);

        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        // The temporary name is fixed, and FileMode.Create truncates any leftover from an earlier
        // failed run.
        var temporaryPath = settingsPath + ".launcher-new";
        try
        {
            using (var writeStream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(writeStream, settings, JsonOptions).ConfigureAwait(false);
                await writeStream.FlushAsync().ConfigureAwait(false);
            }
            File.Move(temporaryPath, settingsPath, overwrite: true);
        }
        finally
        {
            // The temporary file remains only when serialization or the move failed, so it is
            // deleted here.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
