/*
 * Tests the launch from the lobby. Standing on the platform marks the player ready, the lobby
 * enters its launching state, and the platform's Blackout value fades to full black before the run
 * may start. Each test builds a lobby through TestGame, steps frames, and reads Blackout and
 * HubServices.MissionActive to trace the timing. The second test calls PreGameController.StartRun
 * directly to show that the run is held back until the screen is black.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class LaunchTests
{
    [Fact]
    public void ReadyOnThePlatformLaunchesTheRunAfterTheBlackout()
    {
        using var game = new TestGame().ToLobby();
        var hub = game.Plugin;
        var platform = hub.GetComponent<HubLaunchPlatform>();
        var banner = hub.transform.Find("RiskHubCommandCenter/LaunchPlatformBanner/PlatformStatus").GetComponent<TMP_Text>();
        var rims = hub.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name == "PlatformRim").ToList();
        var lobby = PreGameController.instance;
        var votes = lobby.GetComponent<VoteController>();

        game.StandOnPlatform();
        // StepUntil returns false when the condition is not met within the given number of frames,
        // so a banner that never shows one of one ready fails the assert instead of hanging.
        Assert.True(game.StepUntil(() => banner.text == "STARTPLATTFORM  ·  1 / 1 BEREIT", 60));
        Assert.All(rims, rim => Assert.Equal(new Color(.2f, 1f, .35f), rim.sharedMaterial.color));
        // Standing on the platform records vote choice 0 for the first voter in the lobby's
        // VoteController.
        Assert.Equal(0, votes.GetVote(0).voteChoiceIndex);

        game.Step();
        Assert.Equal(PreGameController.PregameState.Launching, lobby.pregameState);
        Assert.Equal("ALLE BEREIT — START", banner.text);
        float launchedAt = Time.unscaledTime;
        var fade = new List<(float time, float blackout)>();
        // Each frame records the seconds since launch and the blackout value, and the loop stops
        // on the frame the mission becomes active. The last sample is therefore the moment the run
        // started.
        Assert.True(game.StepUntil(() => { fade.Add((Time.unscaledTime - launchedAt, platform.Blackout)); return HubServices.MissionActive; }, 120));
        var (startedAt, blackoutAtStart) = fade[^1];
        // The samples bound the fade. Blackout is still 0 at 0.65 s, lies between 0.5 and 0.6 at 1
        // s, and reaches 1 when the run starts at about 1.4 s.
        Assert.InRange(startedAt, 1.4f, 1.42f);
        Assert.Equal(1f, blackoutAtStart);
        Assert.Equal(0f, fade.Last(f => f.time <= .65f).blackout);
        Assert.InRange(fade.First(f => f.time >= 1f).blackout, .5f, .6f);

        game.Step(2);
        // Two frames after the start, the room, its command center and every hub avatar are
        // destroyed. The active scene is stage1, with the body outside the room's bounds.
        Assert.False(hub.room);
        Assert.False(hub.transform.Find("RiskHubCommandCenter"));
        Assert.Empty(Object.FindObjectsOfType<HubAvatar>());
        Assert.True(HubCapsules.ArrivalSession);
        Assert.Equal("stage1", SceneManager.GetActiveScene().name);
        var body = game.User.cachedBody;
        Assert.True(body);
        Assert.False(HubWorld.InsideRoom(body.footPosition));
        // After arrival the blackout fades back to zero and the platform leaves its launching
        // state.
        Assert.True(game.StepUntil(() => !platform.Launching, 60));
        Assert.Equal(0f, platform.Blackout, .001f);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void StartRunIsRefusedUntilTheScreenIsBlack()
    {
        using var game = new TestGame().ToLobby();
        var platform = game.Plugin.GetComponent<HubLaunchPlatform>();
        var lobby = PreGameController.instance;

        // The game asks for the run straight from the lobby: the hub starts its launch instead and holds the run back.
        lobby.StartRun();
        Assert.False(HubServices.MissionActive);
        Assert.True(platform.Launching);
        Assert.Equal(PreGameController.PregameState.Launching, lobby.pregameState);
        // At 60 frames per second this is one second in, which matches the half-black point seen
        // in the launch test.
        game.Step(60);
        Assert.InRange(platform.Blackout, .4f, .6f);
        // A second request while the screen is only partly black is refused as well. The mission
        // only becomes active once the platform's own fade has reached 1.
        lobby.StartRun();
        Assert.False(HubServices.MissionActive);
        Assert.True(game.StepUntil(() => HubServices.MissionActive, 30));
        Assert.Equal(1f, platform.Blackout);
        Assert.Empty(game.Errors);
    }
}
