/*
 * Checks that the plug-in started by the loader writes its config with Enabled on and builds the
 * command center at Plugin.Origin in the lobby. The center must have its seven stations in order,
 * a monitor for each, its own camera and a temporary master, with the avatar at the layout's spawn
 * point.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class StartTests
{
    [Fact]
    public void PluginStartedByTheLoaderBuildsTheHubInTheLobby()
    {
        using var game = new TestGame().ToLobby();
        var plugin = game.Plugin;
        Assert.Contains("Enabled = true", File.ReadAllText(Path.Combine(game.ConfigPath, "com.ellador.riskhub.cfg")));
        Assert.Equal(Plugin.Origin, plugin.transform.Find("RiskHubCommandCenter").position);
        Assert.Equal(new[] { "MISSIONSKONTROLLE", "AUSRÜSTUNG", "COMMAND QUEUE", "TRAININGSBEREICH", "TESTINVENTAR", "LOBBY", "HALL OF FAME" }, plugin.room.Stations.Select(s => s.Name));
        Assert.All(plugin.room.Stations, station => Assert.NotNull(plugin.panels.GetMonitor(station.Kind)));
        Assert.Equal("RiskHubPlayerCamera", plugin.Camera.name);
        Assert.Equal("RiskHubTemporaryMaster", game.User.currentNetworkUser.master.name);
        Assert.Equal(Plugin.Origin + HubLayout.SpawnPoint, game.User.cachedBody.footPosition);
        Assert.Equal("Willkommen in der Kommandozentrale", plugin.Message);
        Assert.Empty(game.Errors);
    }
}
