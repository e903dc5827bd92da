using System.Linq;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class PauseTests
{
    [Fact]
    public void RestartAfterAClearedStageAsksThenLaunchesANewRunUnderTheCurtain()
    {
        using var game = new TestGame().ToLobby();
        var first = Launch(game);
        Object.FindObjectOfType<SceneExitController>().Begin();
        Assert.True(game.StepUntil(() => SceneManager.GetActiveScene().name == "stage2" && game.User.cachedBody, 60));

        // Neustart sits right below Resume; after a cleared stage it asks first.
        Assert.Equal(new[] { "Resume", "Neustart", "Zum Hub", "Quit to Menu" }, OpenPause(game));
        game.Click("Neustart");
        var dialog = Assert.Single(SimpleDialogBox.instancesList);
        Assert.Equal(("Neustart?", "Der aktuelle Run geht verloren."), (dialog.headerLabel.text, dialog.descriptionLabel.text));
        game.Click("Ja");
        game.Step();
        Assert.False(PauseManager.PauseScreenIsOpen());
        Assert.Empty(SimpleDialogBox.instancesList);
        var curtain = Assert.Single(Object.FindObjectsOfType<HubRestartCurtain>());
        Assert.Equal("RiskHubRestartCurtain", curtain.name);
        Assert.Equal("NEUSTART …", curtain.transform.Find("Label").GetComponent<TMP_Text>().text);
        Assert.True(curtain.transform.Find("Label").gameObject.activeSelf);
        Assert.Equal("lobby", SceneManager.GetActiveScene().name);

        // Back in the lobby the launch starts again on its own; the black stays over the new run's first stage.
        Assert.True(game.StepUntil(() => HubServices.MissionActive && Stage.instance, 300), "no new run");
        Assert.NotSame(first, Run.instance);
        Assert.Equal("stage1", SceneManager.GetActiveScene().name);
        Assert.False(curtain.transform.Find("Label").gameObject.activeSelf);
        float stageAt = Time.unscaledTime;
        game.Step(60);
        Assert.True(curtain);
        Assert.Equal(1f, curtain.GetComponent<CanvasGroup>().alpha);
        Assert.True(game.StepUntil(() => !curtain, 30));
        Assert.InRange(Time.unscaledTime - stageAt, 1.4f, 1.45f);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void ZumHubOnTheFirstStageReturnsToTheHubWithoutCurtain()
    {
        using var game = new TestGame().ToLobby();
        Launch(game);
        OpenPause(game);
        game.Click("Zum Hub");
        Assert.True(game.StepUntil(() => game.Plugin.room && game.User.cachedBody, 300), "no hub");
        Assert.False(HubServices.MissionActive);
        Assert.False(PauseManager.PauseScreenIsOpen());
        Assert.Empty(Object.FindObjectsOfType<HubRestartCurtain>());
        game.Step(60);
        Assert.Equal(PreGameController.PregameState.Idle, PreGameController.instance.pregameState);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void AHostAloneIsPausedWhileThePauseScreenIsOpen()
    {
        using var game = new TestGame().ToLobby();
        Launch(game);
        OpenPause(game);
        game.Step();
        Assert.Equal(0f, Time.timeScale);
        Assert.True(PauseStopController.instance.isPaused);
        game.Escape();
        game.Step();
        Assert.Equal(1f, Time.timeScale);

        // Switching the hub off on the settings page releases it; on again, the open screen pauses again.
        var hub = ModSettingsManager.OptionCollection["com.ellador.riskhub"].Categories.SelectMany(c => c.Options).Cast<CheckBoxOption>().Single(b => b.ConfigEntry == game.Plugin.Enabled);
        OpenPause(game);
        game.Step();
        hub.Value = false;
        game.Step();
        Assert.Equal(1f, Time.timeScale);
        hub.Value = true;
        game.Step();
        Assert.Equal(0f, Time.timeScale);

        // A second player joins: the game runs on behind the open screen.
        NetworkServer.AddGuestConnection();
        game.Step();
        Assert.Equal(1f, Time.timeScale);
        Assert.True(PauseManager.PauseScreenIsOpen());
        Assert.Empty(game.Errors);
    }

    // The player walks onto the launch platform alone: the run starts and its first stage is there.
    static Run Launch(TestGame game)
    {
        game.StandOnPlatform();
        Assert.True(game.StepUntil(() => HubServices.MissionActive && Stage.instance && game.User.cachedBody, 300), "no run started");
        return Run.instance;
    }

    // Escape opens the pause screen; the labels of its buttons from the top.
    static string[] OpenPause(TestGame game)
    {
        game.Escape();
        var screen = Assert.Single(PauseScreenController.instancesList);
        return screen.GetComponentsInChildren<HGButton>().Select(b => b.GetComponentInChildren<TMP_Text>().text).ToArray();
    }
}
