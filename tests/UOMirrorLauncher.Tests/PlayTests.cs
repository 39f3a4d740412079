using System.Text.Json.Nodes;

namespace UOMirrorLauncher.Tests;

public sealed class PlayTests : IDisposable
{
    private readonly string install = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private string Client => Path.Combine(install, "Client");
    private string GameData => Path.Combine(install, "GameData");

    public PlayTests()
    {
        Directory.CreateDirectory(Path.Combine(Client, "Data", "Plugins", "Razor"));
        File.WriteAllText(Path.Combine(Client, "settings.json"), "{\"username\":\"player\",\"ip\":\"old.host\"}");
    }

    public void Dispose() => Directory.Delete(install, true);

    // The window's Play: keep earlier settings, check the assistant, prepare its settings file.
    private async Task<JsonNode> PlayAsync(AssistantKind assistant)
    {
        AssistantLaunchSettings.PreserveExistingSettings(install, Client);
        AssistantLaunchSettings.VerifyAvailable(Client, assistant);
        var path = await AssistantLaunchSettings.PrepareAsync(install, Client, GameData, "login.test", 2593, assistant);
        Assert.Equal(AssistantLaunchSettings.GetSettingsPath(install, assistant), path);
        return JsonNode.Parse(File.ReadAllText(path))!;
    }

    [Fact]
    public async Task Play_with_Razor_Enhanced_points_the_client_at_the_shard_and_keeps_the_players_values()
    {
        File.WriteAllText(Path.Combine(Client, "RazorEnhanced.exe"), string.Empty);

        var settings = await PlayAsync(AssistantKind.RazorEnhanced);

        Assert.Equal("player", (string?)settings["username"]);
        Assert.Equal("login.test", (string?)settings["ip"]);
        Assert.Equal(2593, (int?)settings["port"]);
        Assert.Equal(GameData, (string?)settings["ultimaonlinedirectory"]);
        Assert.Equal(Path.Combine(Client, "RazorEnhanced.exe"), (string?)settings["plugins"]![0]);
        Assert.True(File.Exists(Path.Combine(install, "PlayerData", "classic", "settings.json")));
    }

    [Fact]
    public async Task Play_with_Razor_Classic_needs_its_compatibility_component_and_gets_its_profiles_folder()
    {
        var plugin = Path.Combine(Client, "Data", "Plugins", "Razor");
        File.WriteAllText(Path.Combine(plugin, "Razor.exe"), string.Empty);
        File.WriteAllText(Path.Combine(Client, "ElratraRazorClilocCompat.dll"), string.Empty);

        var missing = await Assert.ThrowsAsync<FileNotFoundException>(() => PlayAsync(AssistantKind.RazorClassic));
        Assert.StartsWith("The Razor Classic compatibility component is missing.", missing.Message);

        File.WriteAllText(Path.Combine(plugin, "ElratraRazorClilocCompat.dll"), string.Empty);
        var settings = await PlayAsync(AssistantKind.RazorClassic);

        var profiles = Path.Combine(install, "PlayerData", "classic", "Profiles");
        Assert.Equal(profiles, (string?)settings["profilespath"]);
        Assert.True(Directory.Exists(profiles));
        Assert.Equal(Path.Combine(plugin, "Razor.exe"), (string?)settings["plugins"]![0]);
        Assert.Equal("player", (string?)settings["username"]);
    }
}
