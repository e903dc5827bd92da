/*
 * Tests the title menu: skipping the intro, the hub button that hosts a lobby, the fallback
 * without network, the game's own title when the hub is off, and the return to the title after a
 * session. Most tests share the process's game through TestGame and use Title to wait for the hub
 * button. The intro test cannot share it, because booting happens once per process. RunExample
 * therefore starts the example program as separate dotnet processes and compares what they print.
 */
using System;
using System.Diagnostics;
using System.IO;
using RiskHub.Example;
using RoR2;
using RoR2.UI;
using RoR2.UI.MainMenu;
using TMPro;
using UnityEngine;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class MenuTests
{
    // The game boots (splash, intro) once per process, so the start program itself is run, once with the setting on and once off.
    [Fact]
    public void SkipIntroGoesFromLoadingStraightToTheTitle()
    {
        // The run without a written setting goes on another thread so both processes run at once.
        // Its skip message shows the intro skip is on by default.
        var run = System.Threading.Tasks.Task.Run(() => RunExample(null));
        string off = RunExample("SkipIntro = false"), on = run.Result;
        Assert.Contains("[Risk Hub] Skip Intro: Intro übersprungen", on);
        // 150 frames in 2.50 s is 60 frames per second. With the skip, the program is already
        // hosting in the lobby scene by then; without it, it is still in the intro.
        Assert.Contains("ran 150 frames (2.50 s): scene lobby, host", on);
        Assert.DoesNotContain("übersprungen", off);
        Assert.Contains("ran 150 frames (2.50 s): scene intro, no host", off);
    }

    [Fact]
    public void HubButtonOpensALobbyAndHostsTheHub()
    {
        using var game = new TestGame();
        var menu = Title(game);
        game.User.eventSystem.SetSelectedGameObject(menu.singlePlayerButton.gameObject);
        // Selecting the single-player button shows the hub's hover text, while the multiplayer
        // entries and the build id label are hidden.
        Assert.Equal("Betritt den Hub, wähle deinen Charakter und bereite deinen Run vor.", menu.titleMenuScreen.transform.Find("HoverText").GetComponent<TMP_Text>().text);
        Assert.False(menu.onlineMultiplayerButtonTransition.gameObject.activeSelf || menu.localMultiplayerButtonTransition.gameObject.activeSelf || menu.splitscreenMultiplayerButtonTransition.gameObject.activeSelf);
        Assert.False(menu.GetComponentInChildren<SteamBuildIdLabel>(true).gameObject.activeSelf);
        game.ToLobby();
        Assert.True(PlatformSystems.lobbyManager.isInLobby);
        // The last two console commands are the game mode and host 1, the way the hub button
        // hosts.
        Assert.Equal(new[] { "gamemode ClassicRun", "host 1" }, RoR2.Console.instance.executedCommands.GetRange(RoR2.Console.instance.executedCommands.Count - 2, 2));
    }

    [Fact]
    public void WithoutNetworkTheHubButtonHostsThroughTheGamesOwnClick()
    {
        using var game = new TestGame();
        Title(game);
        // Without reachability no platform lobby is joined. The finally block restores
        // reachability for the tests that share the process.
        Application.internetReachability = NetworkReachability.NotReachable;
        try { game.ToLobby(); }
        finally { Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork; }
        Assert.False(PlatformSystems.lobbyManager.isInLobby);
    }

    [Fact]
    public void WithTheHubSwitchedOffTheTitleIsTheGamesAgain()
    {
        using var game = new TestGame();
        var menu = Title(game);
        // After one frame with the hub off, the button's text and hover token are back to the
        // game's tokens and the multiplayer entries show again.
        game.Plugin.Enabled.Value = false;
        game.Step();
        Assert.Equal("TITLE_SINGLEPLAYER", menu.singlePlayerButton.GetComponentInChildren<TMP_Text>().text);
        Assert.Equal("TITLE_SINGLEPLAYER_DESC", menu.singlePlayerButton.hoverToken);
        Assert.True(menu.onlineMultiplayerButtonTransition.gameObject.activeSelf && menu.localMultiplayerButtonTransition.gameObject.activeSelf);
        // With the hub off, the game's own single-player click reaches the pregame lobby without a
        // platform lobby, and no hub room is built within 30 frames.
        Assert.True(Host.ClickSinglePlayer());
        Assert.True(game.StepUntil(() => PreGameController.instance, 60));
        Assert.False(PlatformSystems.lobbyManager.isInLobby);
        game.Step(30);
        Assert.False(game.Plugin.room);
    }

    [Fact]
    public void AfterTheSessionTheMenuShowsTheTitleAndLeavesTheLobby()
    {
        using var game = new TestGame().ToLobby();
        RoR2.Console.instance.SubmitCmd(null, "disconnect", false);
        Assert.True(game.StepUntil(() => MainMenuController.instance, 60));
        var menu = MainMenuController.instance;
        // The title shows at once and for 0.25 s while the platform lobby is still joined; then the lobby is left.
        game.Step(12);
        Assert.Same(menu.titleMenuScreen, menu.currentMenuScreen);
        Assert.True(PlatformSystems.lobbyManager.isInLobby);
        game.Step(12);
        Assert.False(PlatformSystems.lobbyManager.isInLobby);
        Assert.Same(menu.titleMenuScreen, menu.currentMenuScreen);
        Assert.Equal("Zum Hub", menu.singlePlayerButton.GetComponentInChildren<TMP_Text>().text);
        game.ToLobby();
        Assert.Empty(game.Errors);
    }

    // Steps until the title shows the hub button.
    static MainMenuController Title(TestGame game)
    {
        // Without a frame limit, StepUntil uses its default limit.
        Assert.True(game.StepUntil(() => MainMenuController.instance && MainMenuController.instance.singlePlayerButton.GetComponentInChildren<TMP_Text>().text == "Zum Hub"));
        return MainMenuController.instance;
    }

    // Runs example/ for 150 frames in a temp folder of its own (its config there, with the given [Hub] line) and returns what it printed.
    static string RunExample(string hubSetting)
    {
        // Each run gets a temp folder of its own. TMPDIR points the example there, so its config
        // is read from RiskHubExample/config under it.
        string temp = Directory.CreateTempSubdirectory("RiskHubMenu").FullName, config = Path.Combine(temp, "RiskHubExample", "config");
        Directory.CreateDirectory(config);
        if (hubSetting != null) File.WriteAllText(Path.Combine(config, "com.ellador.riskhub.cfg"), "[Hub]\n" + hubSetting + "\n");
        // The example's build folder is found by replacing tests/RiskHub.Tests in this test's base
        // directory with example.
        string example = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "RiskHub.Tests"), "example"), "example.dll");
        // The argument 150 is the number of frames to run. Output is read to the end before
        // WaitForExit, so the child cannot stall on a full pipe.
        var start = new ProcessStartInfo("dotnet", $"\"{example}\" 150") { RedirectStandardOutput = true };
        start.Environment["TMPDIR"] = temp;
        using var process = Process.Start(start);
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Directory.Delete(temp, true);
        return output;
    }
}
