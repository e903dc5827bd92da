using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace RiskHub.Tests;

// The "simulated player count" rule: a solo run scales like the group chosen at mission control, and Nightmare like at least 4.
[Collection("Game")]
public class PartyScaleTests
{
    [Fact]
    public void SoloRunAsFourPlayersGetsTheFourPlayerDifficulty()
    {
        using var game = new TestGame().ToLobby();
        var four = RuleCatalog.FindRuleDef("RiskHub.SimulatedPlayers").choices.Find(c => c.localName == "Players4");
        var control = game.Open(StationKind.Run).Content;
        Click(game, "rule-choice-" + four.globalIndex);
        var texts = control.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToList();
        Assert.Contains("Simulierte Spielerzahl", texts);
        Assert.Contains("Wie 4 Spieler", texts);
        Assert.Contains(texts, t => t.StartsWith("Die Schwierigkeit wird mindestens für <style=cIsUtility>4 Spieler</style> berechnet."));
        Assert.Equal("RiskHub_Scale_4", control.GetComponentsInChildren<Image>().Single(i => i.name == "Icon" && i.transform.parent.name == "rule-choice-" + four.globalIndex).sprite.name);
        // A second click within the double-click time takes the choice.
        Click(game, "rule-choice-" + four.globalIndex);
        Click(game, "BESTÄTIGEN");
        game.Step();
        Assert.True(PreGameController.instance.readOnlyRuleBook.IsChoiceActive(four));
        LaunchScalesLikeFourPlayers(game);
    }

    [Fact]
    public void NightmareSoloRunScalesLikeFourPlayers()
    {
        using var game = new TestGame().ToLobby();
        game.Open(StationKind.Run);
        Click(game, "rule-choice-" + RuleCatalog.FindRuleDef("Difficulty").choices.Find(c => c.difficultyIndex == HubNightmare.Index).globalIndex);
        Click(game, "BESTÄTIGEN");
        LaunchScalesLikeFourPlayers(game);
    }

    // The player launches the run from the platform. Past its first minute three guests join, so the game's own formula counts
    // 4 participating players; the solo run's difficulty coefficient must already be that.
    static void LaunchScalesLikeFourPlayers(TestGame game)
    {
        game.StandOnPlatform();
        Assert.True(game.StepUntil(() => HubServices.MissionActive, 600));
        // The plug-in keeps the host's votes for the whole process: this test's are forgotten, so later lobbies start without them.
        game.ForgetSavedVotes();
        var run = Run.instance;
        Assert.True(game.StepUntil(() => run.fixedTime >= 60f, 4000));
        float solo = run.difficultyCoefficient;
        for (int i = 0; i < 3; i++) NetworkServer.AddGuestConnection();
        game.Step();
        Assert.Equal(4, run.participatingPlayerCount);
        Assert.Equal(run.difficultyCoefficient, solo);
        Assert.Empty(game.Errors);
    }

    static void Click(TestGame game, string button)
    {
        game.Click(button);
        game.Step();
    }
}
