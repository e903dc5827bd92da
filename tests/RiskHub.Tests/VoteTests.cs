using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RiskHub.Example;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class VoteTests
{
    // The code this test run gives the Artifact of Swarms, in dialer button order (1 Circle, 2 Triangle, 3 Diamond, 4 Square);
    // the game loads once per process, so it is chosen before any test starts it.
    static readonly byte[] SwarmsCode = { 1, 2, 3, 4, 4, 3, 2, 1, 2 };

    [ModuleInitializer]
    internal static void ChooseArtifactCodes() => GameContent.ArtifactCodes["Swarms"] = SwarmsCode;

    [Fact]
    public void HostVotesDifficultyAndArtifactAtMissionControl()
    {
        using var game = new TestGame().ToLobby();
        var run = game.Open(StationKind.Run).Content;
        Assert.Null(Find(run, "rule-choice-" + Choice("Difficulty", "Eclipse1").globalIndex));
        Click(game, "rule-choice-" + Choice("Difficulty", "Hard").globalIndex);
        Click(game, "rule-toggle-" + Rule("Artifacts.Swarms").globalIndex);
        Click(game, "rule-toggle-" + Rule("Artifacts.Swarms").globalIndex);
        Click(game, "BESTÄTIGEN");
        game.Step(2);
        var book = PreGameController.instance.readOnlyRuleBook;
        Assert.Equal(DifficultyIndex.Hard, book.FindDifficulty());
        Assert.True(book.IsChoiceActive(Choice("Artifacts.Swarms", "On")));
        Assert.Equal(new[] { "Artifacts.Swarms=On", "Difficulty=Hard" }, File.ReadAllLines(Path.Combine(game.ConfigPath, "RiskHub.Votes.txt")));
        Unvote(game);
    }

    [Fact]
    public void ArtifactShowsTheCodeFoundFromTheDialersHash()
    {
        // The plug-in reads the dialer once per process; a test's plug-in unloaded before that finished (the game never unloads it) leaves it unread.
        if (!ArtifactCodes.Ready) typeof(ArtifactCodes).GetField("started", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        using var game = new TestGame().ToLobby();
        // The hash search runs beside the frames, for as long as the machine takes.
        Assert.True(game.StepUntil(() => ArtifactCodes.Ready, 60000));
        var run = game.Open(StationKind.Run).Content;
        Click(game, "rule-toggle-" + Rule("Artifacts.Swarms").globalIndex);
        // Read from the console: the far row first, each row from the left; button i stands in row i/3 counted from the console.
        var shapes = new[] { "", "cpdCircle", "cpdTriangle", "cpdDiamond", "cpdSquare" };
        var expected = new[] { 6, 7, 8, 3, 4, 5, 0, 1, 2 }.Select(button => shapes[SwarmsCode[button]]);
        Assert.Equal(expected, Enumerable.Range(0, 9).Select(i => Find(run, "CodeCell-" + i).Find("Compound").GetComponent<HubCompoundSymbol>().Shape));
        Click(game, "rule-toggle-" + Rule("Artifacts.Command").globalIndex);
        Assert.StartsWith("Kein Artefakt-Code.", Find(run, "ArtifactUnlock").GetComponent<TMPro.TMP_Text>().text);
        Assert.Null(Find(run, "CodeCell-0"));
    }

    [Fact]
    public void HostsVotesComeBackInTheNextLobby()
    {
        using var game = new TestGame().ToLobby();
        game.Open(StationKind.Run);
        Click(game, "rule-choice-" + Choice("Difficulty", "Hard").globalIndex);
        Click(game, "BESTÄTIGEN");
        game.Step(2);
        Assert.Equal(new[] { "Difficulty=Hard" }, File.ReadAllLines(Path.Combine(game.ConfigPath, "RiskHub.Votes.txt")));
        RoR2.Console.instance.SubmitCmd(null, "disconnect", false);
        Assert.True(game.StepUntil(Host.ClickSinglePlayer));
        Assert.True(game.StepUntil(() => PreGameRuleVoteController.FindForUser(game.User.currentNetworkUser)));
        float appeared = Time.unscaledTime;
        Assert.Equal(DifficultyIndex.Normal, PreGameController.instance.readOnlyRuleBook.FindDifficulty());
        Assert.True(game.StepUntil(() => game.Log.Contains("[Risk Hub] 1 gespeicherte Lobby-Stimmen wiederhergestellt.")));
        Assert.InRange(Time.unscaledTime - appeared, 0.6f, 1.25f);
        game.Step(2);
        Assert.Equal(DifficultyIndex.Hard, PreGameController.instance.readOnlyRuleBook.FindDifficulty());
        Unvote(game);
    }

    // A guest's game (no server in this process): the lobby's vote controller for him comes from the host, and his own
    // client votes through it (the game's lobby UI). Its votes go to the host only while the hub is switched off.
    [Fact]
    public void GuestDoesNotVoteWhileTheHubIsOn()
    {
        using var game = new TestGame();
        Assert.True(game.StepUntil(() => MainMenuController.instance));
        ((LocalLobbyManager)PlatformSystems.lobbyManager).JoinLobby();
        Assert.True(game.StepUntil(() => Plugin.Active && PreGameRuleVoteController.FindForUser(game.User.currentNetworkUser)));
        var sent = new List<byte[]>();
        NetworkManager.singleton.client.connection.peer.RegisterHandler(PreGameRuleVoteController.VotesMsgType,
            message => sent.Add(message.ReadMessage<PreGameRuleVoteController.VotesMessage>().votes));
        var hard = Choice("Difficulty", "Hard");
        game.Plugin.Vote(hard);
        Assert.Equal("Nur der Host ändert die Run-Einstellungen.", game.Plugin.Message);
        var votes = PreGameRuleVoteController.FindForUser(game.User.currentNetworkUser);
        votes.SetVote(hard.ruleDef.globalIndex, hard.localIndex);
        game.Step(2);
        Assert.Empty(sent);
        game.Plugin.Enabled.Value = false;
        votes.SetVote(hard.ruleDef.globalIndex, Choice("Difficulty", "Easy").localIndex);
        game.Step(2);
        Assert.Equal((byte)(Choice("Difficulty", "Easy").localIndex + 1), Assert.Single(sent)[hard.ruleDef.globalIndex]);
    }

    static RuleDef Rule(string name) => RuleCatalog.FindRuleDef(name);
    static RuleChoiceDef Choice(string rule, string choice) => Rule(rule).choices.Find(c => c.localName == choice);

    static Transform Find(Transform root, string name) =>
        root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t && t.name == name);

    static void Click(TestGame game, string button)
    {
        game.Click(button);
        game.Step();
    }

    // The host takes every vote back, so the votes this test cast are not restored in the next test's lobby.
    static void Unvote(TestGame game)
    {
        var votes = PreGameRuleVoteController.FindForUser(game.User.currentNetworkUser);
        for (int rule = 0; rule < RuleCatalog.ruleCount; rule++) votes.SetVote(rule, -1);
        game.Step(2);
    }
}
