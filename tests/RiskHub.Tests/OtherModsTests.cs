using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RiskHub.Tests;

// The plug-in beside other plug-ins it looks for, each test loading one of their stand-ins (stubs/Mods) before it.
[Collection("Game")]
public class OtherModsTests : IDisposable
{
    // The plug-in looks for them once, as the game loads it once per process: each test starts as a new process would,
    // and leaves nothing of what it found to the next.
    public OtherModsTests() => Forget();
    public void Dispose() => Forget();

    static void Forget()
    {
        HubQueue.ForeignQueue = false;
        typeof(HubVotes).GetField("foreign", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        typeof(HubCapsules).GetField("fpLooked", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        typeof(HubCapsules).GetField("fpEntry", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    // The vote saver keeps the votes instead of the plug-in; in the hub it saves only when a player's own votes changed,
    // not when a guest's arrive (a guest whose hub is switched off sends his).
    [Fact]
    public void VoteSaverSavesTheHostsVotesOnlyWhenTheyChanged()
    {
        using var game = new TestGame(with: "LobbyVotesSaveRedux").ToLobby();
        Assert.Contains("[Risk Hub] LobbyVotesSaveRedux ist installiert - eigene Vote-Speicherung bleibt aus.", game.Log);
        string saved = Path.Combine(game.ConfigPath, "LobbyVotesSaveRedux.votes.txt");
        int allowed = HubVoteWriteDedup.Allowed, skipped = HubVoteWriteDedup.Skipped;
        Vote(game, "Hard");
        Assert.Equal(new[] { "Difficulty=Hard" }, File.ReadAllLines(saved));
        Assert.False(File.Exists(Path.Combine(game.ConfigPath, "RiskHub.Votes.txt")));

        // The guest's votes arrive; the host's are as saved, so the file (deleted to see it) is not written again.
        File.Delete(saved);
        var conn = NetworkServer.AddGuestConnection();
        var guest = NetworkUser.readOnlyInstancesList.Single(user => user.connectionToClient == conn);
        Assert.True(game.StepUntil(() => PreGameRuleVoteController.FindForUser(guest), 60));
        var votes = new byte[RuleCatalog.ruleCount];
        votes[RuleCatalog.FindRuleDef("Difficulty").globalIndex] = (byte)(Choice("Easy").localIndex + 1);
        conn.peer.Send(PreGameRuleVoteController.VotesMsgType, new PreGameRuleVoteController.VotesMessage { controller = PreGameRuleVoteController.FindForUser(guest).netId, votes = votes });
        game.Step(2);
        Assert.False(File.Exists(saved));

        Vote(game, "Easy");
        Assert.Equal(new[] { "Difficulty=Easy" }, File.ReadAllLines(saved));
        Assert.Equal((allowed + 2, skipped + 1), (HubVoteWriteDedup.Allowed, HubVoteWriteDedup.Skipped));
        Assert.Empty(game.Errors);
    }

    // At start QuickRestart's buttons are set right under Resume; in a run the pause menu takes them over as "Neustart" and
    // "Zum Hub", and a click asks first when QuickRestart's confirmation is on, then ends the run: the hub is back.
    [Fact]
    public void QuickRestartsButtonsBecomeThePauseMenusAndKeepItsConfirmation()
    {
        using var game = new TestGame(with: "QuickRestart").ToLobby();
        string config = File.ReadAllText(Path.Combine(game.ConfigPath, "com.IkalaGaming.QuickRestart.cfg"));
        Assert.Contains("RestartPosition = 1\n", config);
        Assert.Contains("CharacterPosition = 2\n", config);
        Chainloader.PluginInfos["com.IkalaGaming.QuickRestart"].Instance.Config.Bind("Graphics", "ConfirmationDialogEnabled", false).Value = true;
        PodTests.ArriveInPod(game);
        game.Escape();
        game.Step(15);
        var panel = PauseScreenController.instancesList.Single().transform.Find("MainPanel");
        Assert.Equal(new[] { "QuickRestart (Restart) Neustart", "QuickRestart (Character Select) Zum Hub" },
            Enumerable.Range(1, 2).Select(i => panel.GetChild(i)).Select(b => b.name + " " + b.GetComponentInChildren<TMP_Text>().text));
        game.Click("Zum Hub");
        game.Step();
        Assert.Equal("Character Select?", SimpleDialogBox.instancesList.Single().headerLabel.text);
        game.Click("Yes");
        Assert.True(game.StepUntil(() => !HubServices.MissionActive && game.Plugin.room, 300));
        Assert.Empty(game.Errors);
    }

    // The stats display shows on the hub's HUD, which the hub's support run lists; in the run it shows on the run's HUD once
    // that is there.
    [Fact]
    public void StatsDisplayWaitsForTheRunsHud()
    {
        using var game = new TestGame(with: "LookingGlass").ToLobby();
        game.Step(30);
        Assert.True(game.Plugin.Camera.hud);
        static string Shown(CharacterBody body) => $"Damage: {body.damage:0.#}\nSpeed: {body.moveSpeed:0.#}\nArmor: {body.armor:0.#}";
        Assert.Equal(Shown(game.User.cachedBody), Stats(game.Plugin.Camera.hud).text);
        var body = PodTests.ArriveInPod(game);
        var rig = game.User.currentNetworkUser.cameraRigController;
        Assert.True(game.StepUntil(() => rig.hud && Stats(rig.hud), 60));
        Assert.Equal(Shown(body), Stats(rig.hud).text);
        Assert.Empty(game.Errors);
    }

    // With the first-person mod's own view switched off in its settings, the pod keeps the game's outside view.
    [Fact]
    public void FirstPersonModSwitchedOffKeepsThePodViewOutside()
    {
        using var game = new TestGame(with: "FirstPerson").ToLobby();
        Chainloader.PluginInfos["com.sample.firstperson"].Instance.Config.Bind("Camera", "FirstPersonEnabled", true).Value = false;
        var body = PodTests.ArriveInPod(game);
        var rig = game.User.currentNetworkUser.cameraRigController;
        var pod = body.currentVehicle.transform;
        Assert.Equal(pod.position + pod.rotation * rig.followOffset, rig.sceneCam.transform.position);
    }

    // Beside another command queue the station warns; in the run a cube stays closed until the player opens it, then shows
    // the game's own choice, and TAB shows no queue board.
    [Fact]
    public void BesideAnotherQueueTheStationWarnsAndTheQueueStaysPassiveInTheRun()
    {
        using var game = new TestGame(with: "CommandQueue").ToLobby();
        var screen = game.Open(StationKind.Queue).Content;
        Assert.Equal("CommandQueue Remastered ist noch installiert – bitte deinstallieren. Bis dahin bleibt die Hub-Queue im Run passiv.",
            screen.GetComponentsInChildren<TMP_Text>().Single(t => t.name == "foreign").text);
        game.Click("item-Hoof");
        game.Click("ZUR QUEUE HINZUFÜGEN");
        game.Click("BESTÄTIGEN");
        var body = PodTests.ArriveInPod(game);
        Assert.True(game.StepUntil(() => !body.currentVehicle, 600));
        var hoof = ItemCatalog.allItemDefs.First(d => d.name == "Hoof").itemIndex;
        var cube = PickupPickerController.CreateCommandCube(body.corePosition + new Vector3(0f, 0f, 2f), PickupCatalog.FindPickupIndex(hoof));
        game.Step(30);
        Assert.True(cube.available && !cube.panelInstance);
        game.Interact();
        Assert.True(cube.panelInstance);
        Assert.Equal(0, body.inventory.GetItemCount(hoof));
        game.User.inputPlayer.Press(HUD.InfoAction);
        game.Step();
        var hud = game.User.currentNetworkUser.cameraRigController.hud;
        Assert.True(hud.scoreboardPanel.activeInHierarchy);
        Assert.False(hud.mainContainer.transform.Find("RiskHubQueueBoard") is { } board && board.gameObject.activeInHierarchy);
        game.User.inputPlayer.Release(HUD.InfoAction);
        Assert.Empty(game.Errors);
    }

    static RuleChoiceDef Choice(string difficulty) => RuleCatalog.FindRuleDef("Difficulty").choices.Find(c => c.localName == difficulty);

    // The host votes the difficulty at mission control and confirms.
    static void Vote(TestGame game, string difficulty)
    {
        game.Open(StationKind.Run);
        game.Click("rule-choice-" + Choice(difficulty).globalIndex);
        game.Click("BESTÄTIGEN");
        game.Step(2);
    }

    static TMP_Text Stats(HUD hud) => hud.mainContainer.transform.Find("StatsDisplay")?.GetComponent<TMP_Text>();
}
