/*
 * Tests the hub's record of finished runs. One test plays a run to game over, reads the archive
 * saved as JSON per player under the config path, and then reads the Hall board in the next lobby.
 * The other test checks the ranking in HubHallOfFame.Best on its own. OpenHall waits for the
 * host's snapshot to draw the first row, and Text reads labels under the board's Records child.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class HallOfFameTests
{
    [Fact]
    public void ARunEndedByGameOverIsRecordedAndShownOnTheHallBoardInTheNextLobby()
    {
        using var game = new TestGame().ToLobby();
        // Before any run has been saved, the first row says that none exists yet.
        Assert.Equal("Noch kein Run gespeichert.", Text(OpenHall(game), "Runs0"));
        game.Escape();

        // The player launches the run from the platform, clears the first stage and dies on the second.
        game.StandOnPlatform();
        // The wait allows up to 300 frames for the mission to start and the body to spawn.
        Assert.True(game.StepUntil(() => HubServices.MissionActive && game.User.cachedBody, 300), "no run started");
        // About 10 s on stage 1 at 60 frames per second sets the 10 to 12 s run length checked
        // below.
        game.Step(600);
        Object.FindObjectOfType<SceneExitController>().Begin();
        Assert.True(game.StepUntil(() => SceneManager.GetActiveScene().name == "stage2" && game.User.cachedBody, 60));
        // The damage is far above any health, and BypassOneShotProtection makes the hit kill
        // outright.
        game.User.cachedBody.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, damageType = DamageType.BypassOneShotProtection });
        Assert.True(game.StepUntil(() => Object.FindObjectsOfType<Canvas>().Any(c => c.name == "GameEndReportPanel"), 5), "no game over");

        var run = Assert.Single(JsonUtility.FromJson<HubRunArchive>(File.ReadAllText(Path.Combine(game.ConfigPath, "RiskHubRuns", "Player.json"))).Runs);
        // Only the cleared first stage counts, the death on stage 2 means Won is false, and no
        // artifacts gives an empty string.
        Assert.Equal(("Commando", "Rainstorm", "ClassicRun", "", 1, false), (run.Survivor, run.Difficulty, run.Mode, run.Artifacts, run.Stages, run.Won));
        Assert.InRange(run.Seconds, 10f, 12f);

        // The player continues from the game over screen: the host goes back to the lobby, where the board shows the run.
        game.Click("ContinueButton");
        Assert.True(game.StepUntil(() => game.Plugin.room && game.User.cachedBody, 300), "no next lobby");
        var board = OpenHall(game);
        Assert.Equal("Player", Text(board, "Player0"));
        // Each row holds the rank and survivor, the difficulty and stage count, then an mm:ss time
        // between 10 and 19 s with its end state, followed by a blank line.
        Assert.Matches(@"^1\. Commando\nRainstorm · 1 Stufen\n00:00:1\d · BEENDET\n\n$", Text(board, "Runs0"));
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void BestKeepsThreeRunsByStagesThenWinsThenTime()
    {
        HubRunRecord Record(string id, int stages, bool won, float seconds) => new() { Id = id, Stages = stages, Won = won, Seconds = seconds };
        var runs = new List<HubRunRecord> { Record("5 won", 5, true, 900f), null, Record("6 lost slow", 6, false, 2000f), Record("5 lost", 5, false, 300f), Record("6 lost fast", 6, false, 1500f), Record("5 won fast", 5, true, 800f) };

        // Runs rank by more stages, then wins, then shorter time. Both 6-stage runs lead, the
        // faster one first, and "5 won fast" at 800 s beats "5 won" at 900 s for third. The null
        // entry is skipped.
        Assert.Equal(new[] { "6 lost fast", "6 lost slow", "5 won fast" }, HubHallOfFame.Best(runs).Select(r => r.Id));
        // Best leaves the list it was given as it was, null entry included.
        Assert.Equal(6, runs.Count);
        // A null list gives an empty result.
        Assert.Empty(HubHallOfFame.Best(null));
    }

    // Opens the Hall station; its board once the host's snapshot is drawn.
    static Transform OpenHall(TestGame game)
    {
        var board = game.Open(StationKind.Hall).Content;
        // Find returns null until the snapshot has drawn the first row.
        Assert.True(game.StepUntil(() => board.Find("Records/Runs0"), 120), "the board shows no runs");
        return board;
    }

    static string Text(Transform board, string name) => board.Find("Records/" + name).GetComponent<TMP_Text>().text;
}
