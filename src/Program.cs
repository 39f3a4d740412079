/*
 * A WinForms launcher that reads launcher.json from beside the executable, downloads a JSON
 * manifest over HTTP, compares its client and game data versions with the saved install state, and
 * offers Install / Update or Play through a single button. Every user action goes through Run,
 * which locks the controls while the async step runs and shows any exception's message in the
 * status label. RefreshAsync loads the manifest and picks the button's action. InstallAsync and
 * ChangeAssistantAsync finish by calling RefreshAsync again, and PlayAsync needs a manifest that
 * is already loaded. The install work and the assistant settings are handled by calls into
 * Installer and AssistantLaunchSettings.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace UOMirrorLauncher;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded COM apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new LauncherForm());
    }
}

internal sealed class LauncherForm : Form
{
    /// <summary>
    /// One client is shared by the manifest fetch and by Installer.UpdateAsync.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// The path is resolved against the executable's folder, not the current working directory.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.json");
    private readonly Label status = new() { Location = new(12, 12), Size = new(396, 48) };
    private readonly ProgressBar progressBar = new() { Location = new(12, 64), Size = new(396, 20) };
    private readonly ComboBox assistantChoice = new() { Location = new(12, 98), Size = new(200, 24), DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button actionButton = new() { Location = new(220, 96), Size = new(188, 28), Text = "Install / Update" };
    private readonly LauncherConfig config;
    private ClientManifest? manifest;
    /// <summary>
    /// The button's current meaning, read at click time by the handler wired in the constructor.
    /// </summary>
    private LaunchAction action;
    /// <summary>
    /// Set by RefreshAsync when the versions match but the assistant check fails, and read by
    /// InstallAsync.
    /// </summary>
    private bool repair;

    public LauncherForm()
    {
        Text = "UO Elratra Launcher";
        ClientSize = new(420, 136);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        // A missing file, or one that deserializes to null, falls back to the defaults. Invalid
        // JSON throws here, outside Run.
        config = File.Exists(ConfigPath) ? JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(ConfigPath)) ?? new() : new();
        // The items follow AssistantKind's order, so the selected index is the assistant.
        assistantChoice.Items.AddRange(["Razor Enhanced", "Razor Classic"]);
        // The index is set before the handler below is attached, so this first assignment does not
        // save the config or start a refresh.
        assistantChoice.SelectedIndex = (int)AssistantLaunchSettings.Parse(config.Assistant);
        assistantChoice.SelectedIndexChanged += (_, _) => Run(ChangeAssistantAsync);
        // The ternary runs on each click, so whatever SetAction chose last decides which step
        // runs.
        actionButton.Click += (_, _) => Run(action == LaunchAction.Play ? PlayAsync : InstallAsync);
        Controls.AddRange([status, progressBar, assistantChoice, actionButton]);
        // The first check starts on Load, so the window is already showing while the manifest
        // downloads.
        Load += (_, _) => Run(RefreshAsync);
        SetAction(LaunchAction.None);
    }

    // An empty installDirectory keeps the game beside the launcher.
    private string InstallDirectory => config.InstallDirectory.Length > 0 ? config.InstallDirectory : AppDomain.CurrentDomain.BaseDirectory;
    private string ClientDirectory => Path.Combine(InstallDirectory, "Client");
    /// <summary>
    /// This is valid because the list is DropDownList and the constructor always sets an index.
    /// </summary>
    private AssistantKind Assistant => (AssistantKind)assistantChoice.SelectedIndex;

    // Each step runs with the controls locked; a failure shows its reason and leaves the window usable.
    private async void Run(Func<Task> step)
    {
        // The action is kept so a failed Install or Play can re-enable the button.
        var previous = action;
        SetAction(LaunchAction.None);
        assistantChoice.Enabled = false;
        try
        {
            // A successful step must call SetAction itself, otherwise the button stays disabled.
            await step();
        }
        catch (Exception exception)
        {
            status.Text = exception.Message;
            // A failed refresh leaves the manifest null and the button disabled. Changing the
            // assistant, which refreshes, is then the only retry inside this window.
            SetAction(manifest is null ? LaunchAction.None : previous);
        }
        assistantChoice.Enabled = true;
    }

    private void SetAction(LaunchAction next)
    {
        action = next;
        // None keeps the old caption and only disables the button.
        if (next != LaunchAction.None) actionButton.Text = next == LaunchAction.Play ? "Play" : "Install / Update";
        actionButton.Enabled = next != LaunchAction.None;
    }

    private async Task RefreshAsync()
    {
        // It is cleared first, so that any failure below makes Run's catch leave the button
        // disabled.
        manifest = null;
        status.Text = "Checking for updates...";
        try
        {
            manifest = JsonSerializer.Deserialize<ClientManifest>(await Http.GetStringAsync(config.ManifestUrl)) ?? throw new InvalidDataException("The manifest is empty.");
        }
        catch (Exception exception)
        {
            // The base exception's message is used because it carries the underlying network or
            // JSON error.
            throw new InvalidDataException("The update manifest could not be read: " + exception.GetBaseException().Message, exception);
        }

        var state = Installer.LoadState(InstallDirectory);
        repair = false;
        // A state that was never installed has a null InstalledVersion, which never equals the
        // non-null manifest version. For example, installed 1.2 against manifest 1.3 offers
        // Install with the "available" text.
        if (state.InstalledVersion != manifest.Version || state.GameDataVersion != manifest.GameDataVersion)
        {
            status.Text = state.InstalledVersion is null ? "UO Elratra is not installed yet." : $"UO Elratra {manifest.Version} is available.";
            SetAction(LaunchAction.Install);
            return;
        }
        try
        {
            // Only FileNotFoundException becomes a repair. Any other exception reaches Run and is
            // shown as it is.
            AssistantLaunchSettings.VerifyAvailable(ClientDirectory, Assistant);
        }
        catch (FileNotFoundException exception)
        {
            status.Text = exception.Message;
            repair = true;
            SetAction(LaunchAction.Install);
            return;
        }
        status.Text = $"UO Elratra {manifest.Version} is ready to play.";
        SetAction(LaunchAction.Play);
    }

    private Task ChangeAssistantAsync()
    {
        config.Assistant = AssistantLaunchSettings.Serialize(Assistant);
        // This writes the whole config, and it creates launcher.json if it did not exist before.
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        return RefreshAsync();
    }

    private async Task InstallAsync()
    {
        var state = Installer.LoadState(InstallDirectory);
        // A repair re-checks the current client as if none were installed, so a missing assistant file comes back.
        if (repair) state.InstalledVersion = null;
        // Progress<T> raises its callback on the UI context it was created on, so updating the
        // controls here is allowed.
        var progress = new Progress<InstallProgress>(report =>
        {
            status.Text = report.Stage;
            // The value is clamped to the ProgressBar's default 0–100 range, so a report of 120
            // shows as 100 and -5 shows as 0.
            progressBar.Value = Math.Max(0, Math.Min(100, report.Percent));
        });
        // The manifest is non-null here because only RefreshAsync sets Install, and it does so
        // after loading the manifest.
        await Installer.UpdateAsync(Http, manifest!, InstallDirectory, state, progress, CancellationToken.None);
        // Refreshing re-reads the state and resets repair, so the button reflects what was
        // actually installed.
        await RefreshAsync();
    }

    private async Task PlayAsync()
    {
        // The order matters: existing settings are preserved first, then the assistant is checked,
        // and then the settings file whose path is passed to the client is written.
        AssistantLaunchSettings.PreserveExistingSettings(InstallDirectory, ClientDirectory);
        AssistantLaunchSettings.VerifyAvailable(ClientDirectory, Assistant);
        var settingsPath = await AssistantLaunchSettings.PrepareAsync(InstallDirectory, ClientDirectory, Path.Combine(InstallDirectory, "GameData"), manifest!.LoginHost, manifest.LoginPort, Assistant);
        // ClassicUO reads its login, game folder and plug-in from the file named after -settings.
        Process.Start(new ProcessStartInfo(Path.Combine(ClientDirectory, manifest.ClientExecutable), $"-settings \"{settingsPath}\"") { WorkingDirectory = ClientDirectory, UseShellExecute = false })?.Dispose();
        status.Text = "UO Elratra has started.";
        // Play stays enabled, so the client can be started again.
        SetAction(LaunchAction.Play);
    }
}

/// <summary>
/// The JSON keys are camelCase. An empty manifestUrl makes the first refresh fail, and an empty
/// installDirectory uses the launcher's folder.
/// </summary>
internal sealed class LauncherConfig
{
    [JsonPropertyName("manifestUrl")]
    public string ManifestUrl { get; set; } = string.Empty;

    [JsonPropertyName("installDirectory")]
    public string InstallDirectory { get; set; } = string.Empty;

    [JsonPropertyName("assistant")]
    public string Assistant { get; set; } = "enhanced";
}

/// <summary>
/// The whole manifest is passed to Installer.UpdateAsync. This form reads only the versions, the
/// login host and port, and the client executable.
/// </summary>
internal sealed class ClientManifest
{
    [JsonPropertyName("launcherVersion")]
    public string LauncherVersion { get; init; } = string.Empty;

    [JsonPropertyName("launcherUrl")]
    public string LauncherUrl { get; init; } = string.Empty;

    [JsonPropertyName("launcherSha256")]
    public string LauncherSha256 { get; init; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("clientArchiveUrl")]
    public string ClientArchiveUrl { get; init; } = string.Empty;

    [JsonPropertyName("clientArchiveSha256")]
    public string ClientArchiveSha256 { get; init; } = string.Empty;

    [JsonPropertyName("clientExecutable")]
    public string ClientExecutable { get; init; } = string.Empty;

    [JsonPropertyName("loginHost")]
    public string LoginHost { get; init; } = string.Empty;

    [JsonPropertyName("loginPort")]
    public int LoginPort { get; init; }

    [JsonPropertyName("gameDataVersion")]
    public string GameDataVersion { get; init; } = string.Empty;

    [JsonPropertyName("gameDataArchiveUrl")]
    public string GameDataArchiveUrl { get; init; } = string.Empty;

    [JsonPropertyName("gameDataArchiveSha256")]
    public string GameDataArchiveSha256 { get; init; } = string.Empty;

    [JsonPropertyName("gameDataFilesUrl")]
    public string GameDataFilesUrl { get; init; } = string.Empty;

    [JsonPropertyName("gameDataFilesSha256")]
    public string GameDataFilesSha256 { get; init; } = string.Empty;

    [JsonPropertyName("clientFilesUrl")]
    public string ClientFilesUrl { get; init; } = string.Empty;

    [JsonPropertyName("clientFilesSha256")]
    public string ClientFilesSha256 { get; init; } = string.Empty;

    [JsonPropertyName("identity")]
    public IdentityManifest Identity { get; init; } = new();
}

internal sealed class IdentityManifest
{
}

/// <summary>
/// The order must match the combo box items, because the selected index is cast directly to this
/// type.
/// </summary>
internal enum AssistantKind
{
    RazorEnhanced,
    RazorClassic
}
/// <summary>
/// A null InstalledVersion is shown as "not installed yet".
/// </summary>
internal sealed class LauncherState
{
    [JsonPropertyName("installedVersion")]
    public string? InstalledVersion { get; set; }

    [JsonPropertyName("gameDataVersion")]
    public string? GameDataVersion { get; set; }
}

internal enum ClientFileOwnership
{
    GameManaged,
    UserManaged,
    MigratableConfig
}

internal enum ExistingFileUpdateAction
{
    Replace,
    Preserve,
    MergeMissingJsonProperties
}

/// <summary>
/// None disables the action button.
/// </summary>
internal enum LaunchAction
{
    None,
    Install,
    Play
}
