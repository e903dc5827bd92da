/*
 * Tests the players station's lobby board, the host's kick button and the invite button, and
 * checks that a guest's game leaves the lobby when he is removed. Each test builds a TestGame,
 * usually brings it to the lobby, and advances frames with Step or StepUntil. It then reads the UI
 * by the object names of TMP_Text labels and Buttons under a panel's Content, through the Rule and
 * Text helpers at the end. The "Game" collection runs these tests one after another, because they
 * share static game state such as NetworkServer, Language and Time.timeScale. Each test ends by
 * asserting that no errors were logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Networking;
using RoR2.UI.MainMenu;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class BoardTests
{
    [Fact]
    public void LobbyBoardShowsThePlayersAndRulesAndScrollsALongList()
    {
        using var game = new TestGame().ToLobby();
        // The board comes from the players monitor's Content without opening the station, so it
        // has to draw while the panel is closed.
        var board = game.Plugin.panels.GetMonitor(StationKind.Players).Content;
        var dlc = Rule("Expansions.DLC1");
        // StepUntil gives up after the given frame count, 60 here, which is one second at the 60
        // frames per second the scroll test counts with; the assert then fails instead of waiting
        // forever.
        Assert.True(game.StepUntil(() => Text(board, "PlayerName1") != null, 60));
        // The expected texts pair up by index with the object names on the next line, and a
        // missing label reads as null. A lone host who is not ready yet gives a count of 0 of 1,
        // with the default difficulty, no artifacts and the expansion's name.
        Assert.Equal(new[] { "Player  (DU)", "Commando", "NOCH NICHT BEREIT", "0 / 1 BEREIT", "Rainstorm", "Karma aus", "Keine Artefakte aktiv", "Survivors of the Void" },
            new[] { "PlayerName1", "Survivor1", "Ready1", "LobbyReadyCount", "DifficultyValue", "KarmaValue", "NoArtifacts", "ExpansionName" + dlc.globalIndex }.Select(name => Text(board, name)));

        // Four guests join; one picks Huntress, gets ready and votes for Monsoon, the Artifact of Command and the DLC off.
        for (int i = 0; i < 4; i++) NetworkServer.AddGuestConnection();
        // One step lets the new connections get their network users before index 1 is read; index
        // 0 is the host, whose row is PlayerName1.
        game.Step();
        var guest = NetworkUser.readOnlyInstancesList[1];
        guest.SetSurvivorPreferenceClient(SurvivorCatalog.FindSurvivorDef("Huntress"));
        // Vote 0 on the pre-game controller is the guest's ready vote, the one that moves the
        // count to 1 of 5.
        guest.CallCmdSubmitVote(PreGameController.instance.gameObject, 0);
        var command = Rule("Artifacts.Command");
        // Each vote is the position of the named choice in the rule's choices, found by localName.
        foreach (var (rule, choice) in new[] { (Rule("Difficulty"), "Hard"), (command, "On"), (dlc, "Off") })
            PreGameRuleVoteController.FindForUser(guest).SetVote(rule.globalIndex, rule.choices.FindIndex(c => c.localName == choice));
        // The second argument puts the last count shown into the failure message if the wait times
        // out.
        Assert.True(game.StepUntil(() => Text(board, "LobbyReadyCount") == "1 / 5 BEREIT", 60), Text(board, "LobbyReadyCount"));
        // The guest's votes take effect: Monsoon is shown, and the no-artifacts label is gone, so
        // Text returns null for it.
        Assert.Equal(new[] { guest.userName, "Huntress", "BEREIT", "Monsoon", null }, new[] { "PlayerName2", "Survivor2", "Ready2", "DifficultyValue", "NoArtifacts" }.Select(name => Text(board, name)));
        // An active artifact appears as a child named "Artifact" plus the global index of the
        // rule's first choice.
        Assert.Contains(board.GetComponentsInChildren<Transform>(), t => t.name == "Artifact" + command.choices[0].globalIndex);
        // The expansion voted off stays listed, but its name is drawn in the muted color.
        Assert.Equal(HubUI.Muted, board.GetComponentsInChildren<TMP_Text>().Single(t => t.name == "ExpansionName" + dlc.globalIndex).color);

        // Five rows (608) are taller than their box (548): the list holds 2 s at the top, scrolls the 60 up in 3.3 s, holds 1 s, jumps back.
        var heights = new List<float>();
        // One position is sampled before each step. 400 frames at 60 per second cover about 6.7 s,
        // which is more than the 2 + 3.3 + 1 s cycle plus the first frame of the jump back.
        for (int frame = 0; frame < 400; frame++, game.Step())
            heights.Add(board.GetComponentsInChildren<HubLobbyScroll>().Single().GetComponent<RectTransform>().anchoredPosition.y);
        // The frames are split into phases: a run at y 0, then the frames below 60 while the list
        // rises, then a run at exactly 60, which is the overflow 608 − 548.
        int top = heights.TakeWhile(y => y == 0f).Count(), rise = heights.Skip(top).TakeWhile(y => y < 60f).Count(), hold = heights.Skip(top + rise).TakeWhile(y => y == 60f).Count();
        // Frame counts turn into seconds rounded to one decimal; for example 120 frames give 2.0
        // and 198 frames give 3.3, so a drift of a frame or so still passes.
        Assert.Equal(new[] { 2.0, 3.3, 1.0 }, new[] { top, rise, hold }.Select(frames => Math.Round(frames / 60.0, 1)));
        // The sample right after the hold must already read 0, which shows the list jumps back
        // rather than scrolling.
        Assert.Equal(0f, heights[top + rise + hold]);

        // Switching the language relabels the board on a later frame, so the test waits for the
        // English text.
        Language.currentLanguageName = "en";
        Assert.True(game.StepUntil(() => Text(board, "Ready2") == "READY", 60));
        Assert.Equal("1 / 5 READY", Text(board, "LobbyReadyCount"));
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void HostKicksAGuestAtThePlayersStation()
    {
        using var game = new TestGame().ToLobby();
        // The returned connection identifies the guest's network user through connectionToClient
        // on the next line.
        var conn = NetworkServer.AddGuestConnection();
        var guest = NetworkUser.readOnlyInstancesList.Single(user => user.connectionToClient == conn);
        // What the guest's game receives.
        var received = new List<string>();
        // Handlers on the guest's end of the connection record what arrives, in order: a simple
        // chat message as its base token plus its first parameter, and any other chat message as
        // null.
        conn.peer.RegisterHandler(Chat.BroadcastChatMsgType, message => received.Add(message.ReadMessage<Chat.BroadcastChatMessage>().chatMessage is Chat.SimpleChatMessage chat ? chat.baseToken + " " + chat.paramTokens[0] : null));
        // A kick message is recorded as its reason token.
        conn.peer.RegisterHandler(NetworkManagerSystem.KickMsgType, message => received.Add(message.ReadMessage<NetworkManagerSystem.SimpleLocalizedKickReason>().baseToken));
        // The test waits until both the host and the guest have avatars, so the panel lists two
        // crew rows.
        Assert.True(game.StepUntil(() => UnityEngine.Object.FindObjectsOfType<HubAvatar>().Length == 2, 60));
        var panel = game.Open(StationKind.Players).Content;
        // The host has no "X" of his own.
        Assert.Equal(new[] { "kick-" + guest.netId }, panel.GetComponentsInChildren<Button>().Select(button => button.name).Where(name => name.StartsWith("kick-")));
        game.Click("crew-" + guest.netId);
        // Clicking a crew row fills the detail view; the guest has picked no character, so a dash
        // is shown.
        Assert.Equal(new[] { guest.userName, "Charakter: —\n\nLobby-Mitglied." }, new[] { "DetailTitle", "Description" }.Select(name => Text(panel, name)));

        game.Click("kick-" + guest.netId);
        // This message shows while the kick is pending.
        Assert.Equal("Spieler wird entfernt …", game.Plugin.Message);
        // The signal names the guest by his user id value, not by his netId, and reaches his game
        // at once, before the kick itself.
        Assert.Equal(new[] { "RISKHUB_KICK_SIGNAL " + guest.id.value }, received);
        // It goes only to the guest's connection and never appears in the host's chat log.
        Assert.DoesNotContain(Chat.readOnlyLog, line => line.Contains("RISKHUB_KICK_SIGNAL"));
        // After 0.75 s the game's kick removes the guest; 1.5 s later the host reads that he is gone; his avatar and row are gone.
        float clicked = Time.unscaledTime;
        Assert.True(game.StepUntil(() => !guest, 60));
        // The guest is removed 0.75 s after the click; the upper bound allows for about three
        // frames.
        Assert.InRange(Time.unscaledTime - clicked, 0.75f, 0.8f);
        // The last thing the guest receives is the game's own kick with its reason token.
        Assert.Equal("KICK_REASON_KICKED", received[^1]);
        Assert.True(game.StepUntil(() => game.Plugin.Message != "Spieler wird entfernt …", 120));
        // 2.25 s is the 0.75 s before the kick plus the 1.5 s until the host reports that the
        // guest is gone.
        Assert.InRange(Time.unscaledTime - clicked, 2.25f, 2.3f);
        Assert.Equal(guest.userName + " wurde aus der Lobby entfernt.", game.Plugin.Message);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<HubAvatar>());
        Assert.DoesNotContain(panel.GetComponentsInChildren<Button>(), button => button.name == "crew-" + guest.netId);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void InviteOpensThePlatformOverlayAndEndsASoloPause()
    {
        using var game = new TestGame().ToLobby();
        // The test platform's lobby manager counts how often its invite overlay was opened.
        var platform = (LocalLobbyManager)PlatformSystems.lobbyManager;
        // Escape with no panel open pauses, and with only the host in the lobby the pause stops
        // time at scale 0.
        game.Escape();
        game.Step();
        Assert.Equal(0f, Time.timeScale);
        // The player opens the platform's invite overlay while paused alone: the game runs on.
        platform.OpenInviteOverlay();
        game.Step();
        // Opening the overlay ends that pause, so time runs at scale 1 again.
        Assert.Equal(1f, Time.timeScale);
        game.Escape();
        game.Open(StationKind.Players);
        game.Click("EINLADEN");
        // The count is 2: one opening from the call above and one from the station's invite
        // button.
        Assert.Equal(2, platform.inviteOverlaysOpened);
        // The platform lobby is gone while the station is open.
        platform.LeaveLobby();
        game.Click("EINLADEN");
        // With no platform lobby the button opens nothing, so the count stays at 2 and a message
        // explains why.
        Assert.Equal(2, platform.inviteOverlaysOpened);
        Assert.Equal("Einladen ist in dieser Lobby nicht verfügbar.", game.Plugin.Message);
        Assert.Empty(game.Errors);
    }

    // A guest's game (no server here): the host's kick signal, the game's kick, a silent host or his own user gone make him leave.
    [Theory]
    [InlineData("signal", "vom Host gekickt")]
    [InlineData("kick", "gekickt")]
    [InlineData("silent", "keine Nachrichten mehr vom Host")]
    [InlineData("gone", "eigener Spieler vom Host entfernt")]
    public void KickedGuestLeavesTheLobby(string cause, string why)
    {
        using var game = new TestGame();
        Assert.True(game.StepUntil(() => MainMenuController.instance && MainMenuController.instance.currentMenuScreen == MainMenuController.instance.titleMenuScreen));
        // The player accepts an invite; his game joins the host's lobby and builds the hub.
        ((LocalLobbyManager)PlatformSystems.lobbyManager).JoinLobby();
        // Joining makes this game a client, so the hub room and a network user must appear while
        // no server runs.
        Assert.True(game.StepUntil(() => game.Plugin.room && game.User.currentNetworkUser, 60));
        Assert.False(NetworkServer.active);
        // Messages sent on the peer of the client's connection arrive at this game as if the host
        // had sent them.
        var host = NetworkManager.singleton.client.connection.peer;
        var self = game.User.currentNetworkUser;
        Chat.SimpleChatMessage Signal(ulong id) => new() { baseToken = "RISKHUB_KICK_SIGNAL", paramTokens = new[] { id.ToString() } };
        // A signal for someone else neither shows nor makes him leave (and it is a message from the host).
        host.Send(Chat.BroadcastChatMsgType, new Chat.BroadcastChatMessage { chatMessage = Signal(self.id.value + 1) });
        if (cause == "signal") host.Send(Chat.BroadcastChatMsgType, new Chat.BroadcastChatMessage { chatMessage = Signal(self.id.value) });
        if (cause == "kick") host.Send(NetworkManagerSystem.KickMsgType, new NetworkManagerSystem.SimpleLocalizedKickReason("KICK_REASON_KICKED"));
        if (cause == "gone") UnityEngine.Object.Destroy(self.gameObject);
        float start = Time.time;
        // 400 frames, about 6.7 s, leave room for the slowest case, the 6 s of silence.
        Assert.True(game.StepUntil(() => !PlatformSystems.lobbyManager.isInLobby, 400));
        // Expected delays: a signal or a kick leaves within 0.05 s, a destroyed own user after 3
        // s, and a silent host after 6 s, each with 0.1 s of margin.
        Assert.InRange(Time.time - start, cause == "silent" ? 6f : cause == "gone" ? 3f : 0f, cause == "silent" ? 6.1f : cause == "gone" ? 3.1f : 0.05f);
        // Leaving the lobby runs the disconnect console command as the last command executed.
        Assert.Equal("disconnect", RoR2.Console.instance.executedCommands[^1]);
        Assert.Contains("[Risk Hub] Lobby verlassen: " + why, game.Log);
        Assert.DoesNotContain(Chat.readOnlyLog, line => line.Contains("RISKHUB_KICK_SIGNAL"));
        // The title scene is active one step after the lobby has been left.
        game.Step();
        Assert.Equal("title", SceneManager.GetActiveScene().name);
        Assert.Empty(game.Errors);
    }

    /// <summary>
    /// Scans every rule in the catalog for the global name; Single throws if no rule or more than
    /// one rule matches.
    /// </summary>
    static RuleDef Rule(string name) => Enumerable.Range(0, RuleCatalog.ruleCount).Select(RuleCatalog.GetRuleDef).Single(rule => rule.globalName == name);

    /// <summary>
    /// Returns the text of the first active TMP_Text under root with that object name, or null if
    /// there is none.
    /// </summary>
    static string Text(Transform root, string name) => root.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.name == name)?.text;
}
