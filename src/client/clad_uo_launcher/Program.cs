using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace UOMirrorLauncher;

internal sealed class LauncherConfig
{
    [JsonPropertyName("manifestUrl")]
    public string ManifestUrl { get; set; } = string.Empty;

    [JsonPropertyName("installDirectory")]
    public string InstallDirectory { get; set; } = string.Empty;

    [JsonPropertyName("assistant")]
    public string Assistant { get; set; } = "enhanced";
}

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

internal enum AssistantKind
{
    RazorEnhanced,
    RazorClassic
}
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

internal enum LaunchAction
{
    None,
    Install,
    Play
}
