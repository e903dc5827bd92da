/*
 * Tests how the hub takes over the lobby. It hides the character select and the lobby scene, gives
 * each player an invincible temporary master with an avatar, and puts everything back when it is
 * switched off. It also sets the survivor preference on a first visit and replaces a stray player
 * master. The tests read static game state and the plugin's config file, and they restore
 * PauseManager.IsAbleToPause wherever they change it.
 */
using System.IO;
using System.Linq;
using RoR2;
using RoR2.UI;
using SurvivorMannequins;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class HubTests
{
    [Fact]
    public void TheHubReplacesTheCharacterSelectUntilItIsSwitchedOff()
    {
        // A game whose lobby can't be paused by itself.
        PauseManager.IsAbleToPause = false;
        using var game = new TestGame().ToLobby();
        Assert.True(PauseManager.IsAbleToPause);
        var lobby = PreGameController.instance;
        var votes = lobby.GetComponent<VoteController>();
        var lobbyCamera = Object.FindObjectsOfType<Camera>(true).Single(c => c.name == "Main Camera");
        Assert.True(game.StepUntil(() => !lobby.lobbyBackground.activeSelf && !lobbyCamera.enabled, 120), "the lobby stayed visible");
        Assert.All(Object.FindObjectsOfType<CharacterSelectController>(true), c => Assert.False(c.gameObject.activeSelf));
        Assert.All(Object.FindObjectsOfType<SurvivorMannequinSlotController>(true), s => Assert.False(s.gameObject.activeSelf));
        Assert.False(RenderSettings.fog);
        // The lobby's ambience is silent in the hub; its music plays on.
        var ambience = Object.FindObjectsOfType<AkAmbient>(true).Single();
        Assert.False(ambience.enabled);
        Assert.True(MusicController.Instance.currentTrack.playing);

        // A guest joins and gets an avatar of his own; the camera follows the host's body as he walks.
        var guestConnection = NetworkServer.AddGuestConnection();
        // The guest is the only network user without a local user.
        var guest = NetworkUser.readOnlyInstancesList.Single(u => u.localUser == null);
        Assert.True(game.StepUntil(() => guest.master && guest.master.GetBody(), 60), "the guest got no avatar");
        foreach (var user in NetworkUser.readOnlyInstancesList)
        {
            // Every player, the host included, gets the hub's temporary master with a HubAvatar,
            // an invincible body and its equipment slot turned off.
            Assert.Equal("RiskHubTemporaryMaster", user.master.name);
            Assert.NotNull(user.master.GetComponent<HubAvatar>());
            Assert.True(user.master.GetBody().HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.False(user.master.GetBody().equipmentSlot.enabled);
        }
        // Walking moves the host's body, and the camera must follow it to within 10 m.
        game.WalkTo(Plugin.Origin + new Vector3(-10f, 0f, -20f));
        Assert.Equal(game.User.cachedBody.gameObject, game.Plugin.Camera.target);
        Assert.True(Vector3.Distance(game.Plugin.Camera.sceneCam.transform.position, game.User.cachedBody.transform.position) < 10f);
        // The GameObject is kept because a destroyed object compares as false, which is what the
        // wait checks.
        var guestMaster = guest.master.gameObject;
        guestConnection.Disconnect();
        Assert.True(game.StepUntil(() => !guestMaster, 60), "the guest's avatar stayed");

        // The host switches the hub off in the open lobby: the character select comes back.
        game.Plugin.Enabled.Value = false;
        game.Step(2);
        Assert.False(game.Plugin.transform.Find("RiskHubCommandCenter"));
        Assert.False(game.Plugin.Camera);
        Assert.Null(game.User.currentNetworkUser.master);
        Assert.True(lobby.lobbyBackground.activeSelf && lobbyCamera.enabled && ambience.enabled);
        Assert.All(Object.FindObjectsOfType<CharacterSelectController>(true), c => Assert.True(c.gameObject.activeSelf));
        // Votes are locked again and IsAbleToPause is back to the false set at the start, which
        // shows the hub restores the value it found.
        Assert.False(votes.canRevokeVote || votes.canChangeVote || PauseManager.IsAbleToPause);
        PauseManager.IsAbleToPause = true;
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void AFirstVisitMakesTheProfileCommandoOnceAndALaterLobbyKeepsItsChoice()
    {
        using var game = new TestGame();
        var profile = game.User.userProfile;
        var huntress = SurvivorCatalog.FindSurvivorDef("Huntress");
        // The Huntress pick made before the first visit is replaced by Commando.
        profile.SetSurvivorPreference(huntress);
        game.ToLobby();
        Assert.Equal(SurvivorCatalog.FindSurvivorDef("Commando"), profile.GetSurvivorPreference());
        // The config file records the visit, which is why a later lobby keeps the player's choice.
        Assert.Contains("Player.Visited = true", File.ReadAllText(Path.Combine(game.ConfigPath, "com.ellador.riskhub.cfg")));

        // The player picks Huntress at the loadout station; after leaving for the title, the next lobby keeps her.
        game.Open(StationKind.Survivor);
        game.Click("survivor-Huntress");
        game.Click("BESTÄTIGEN");
        // Disconnecting returns to the title, and the test waits until the room is gone.
        RoR2.Console.instance.SubmitCmd(null, "disconnect", false);
        Assert.True(game.StepUntil(() => !game.Plugin.room, 60));
        game.ToLobby();
        Assert.Equal(huntress, profile.GetSurvivorPreference());
        // The next lobby spawns the body from the kept preference.
        Assert.Equal("HuntressBody(Clone)", game.User.cachedBody.name);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void ALeftoverPlayerMasterWithoutBodyIsReclaimedAfterOneAndAHalfSeconds()
    {
        using var game = new TestGame().ToLobby();
        NetworkServer.AddGuestConnection();
        var guest = NetworkUser.readOnlyInstancesList.Single(u => u.localUser == null);
        // The game had already linked the joining guest to a player master of his own, which never got a body.
        var leftover = Object.Instantiate(MasterCatalog.FindMasterPrefab("CommandoMaster"));
        NetworkServer.Spawn(leftover);
        leftover.GetComponent<PlayerCharacterMasterController>().LinkToNetworkUserServer(guest);
        float joined = Time.unscaledTime;
        Assert.True(game.StepUntil(() => guest.master && guest.master.GetComponent<HubAvatar>(), 300), "the leftover master was kept");
        // It is replaced after 1.5 s; the upper bound leaves time for the new avatar to spawn.
        Assert.InRange(Time.unscaledTime - joined, 1.5f, 2.3f);
        // The stray master has been destroyed.
        Assert.False(leftover);
        Assert.Empty(game.Errors);
    }
}
