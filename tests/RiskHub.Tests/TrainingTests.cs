using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI.MainMenu;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class TrainingTests
{
    static readonly Vector3 Inside = Plugin.Origin + new Vector3(-13f, 0f, 4f);

    [Fact]
    public void EnteringSpawnsABeetleAndTheHostSpawnsMakesMortalClearsAndResetsTargets()
    {
        using var game = new TestGame().ToLobby();
        game.Step(15);
        Assert.Empty(Dummies());
        // The player walks into the training room: one Beetle stands at its home spot.
        game.WalkTo(Inside);
        Assert.True(game.StepUntil(() => Dummies().Count == 1, 15), "no Beetle appeared");
        Assert.Equal(Plugin.Origin + new Vector3(-13f, .06f, 14f), Dummies()[0].footPosition);

        var monitor = game.Open(StationKind.Training);
        game.Click("Lemurianer");
        game.Click("3");
        game.Click("GEGNER SPAWNEN");
        game.Step(15);
        Assert.Equal(new[] { "BeetleBody", "LemurianBody", "LemurianBody", "LemurianBody" }, Dummies().Select(b => b.name.Replace("(Clone)", "")));
        Assert.Equal("4 / 4 ZIELE  (MAX. 12)  ·  UNSTERBLICH", Status(monitor));

        // Immortal: a deadly hit leaves the target alive, and it is healed to full.
        var lemurian = Dummies()[1];
        Hit(game, lemurian);
        Assert.True(lemurian.healthComponent.alive);
        game.Step();
        Assert.Equal(lemurian.healthComponent.fullHealth, lemurian.healthComponent.health);
        // Mortal: it dies and comes back after 5 s.
        game.Click("UNSTERBLICH: AN");
        Hit(game, lemurian);
        float died = Time.time;
        game.Step(25);
        Assert.Equal("3 / 4 ZIELE  (MAX. 12)  ·  VERWUNDBAR  ·  RESPAWN IN 5 s", Status(monitor));
        Assert.True(game.StepUntil(() => Dummies().Count(b => b.healthComponent.alive) == 4, 330));
        Assert.InRange(Time.time - died, 5f, 5.45f);

        game.Click("ALLE ENTFERNEN");
        game.Step(15);
        Assert.Empty(Dummies());
        Assert.Equal("0 / 0 ZIELE  (MAX. 12)  ·  VERWUNDBAR", Status(monitor));
        // Reset: one Beetle, immortal again, and the player's used skill is ready again.
        var skill = game.User.cachedBody.skillLocator.special;
        skill.stock = 0;
        game.Click("TRAINING ZURÜCKSETZEN");
        Assert.Equal(skill.maxStock, skill.stock);
        game.Step(15);
        Assert.Equal("1 / 1 ZIELE  (MAX. 12)  ·  UNSTERBLICH", Status(monitor));
        skill.stock = 0;
        game.Click("ABKLINGZEITEN ZURÜCKSETZEN");
        Assert.Equal(skill.maxStock, skill.stock);

        // The last player leaves the training room: the targets go.
        game.Escape();
        game.WalkTo(Plugin.Origin + new Vector3(-19f, 0f, -12f));
        Assert.True(game.StepUntil(() => Dummies().Count == 0, 15), "the targets stayed");
        Assert.Empty(game.Errors);
    }

    // The host sends the training state to every connection on each change and every 2 s. In a guest's game (no server
    // there) that message reaches the guest's client, and his training station shows the host's targets.
    [Fact]
    public void TheHostsTrainingStateReachesAGuestsStation()
    {
        var sent = new List<(float At, HubTrainingState State)>();
        using (var host = new TestGame().ToLobby())
        {
            var guest = NetworkServer.AddGuestConnection();
            guest.peer.RegisterHandler(HubTrainingState.MessageId, m => sent.Add((Time.unscaledTime, m.ReadMessage<HubTrainingState>())));
            host.WalkTo(Inside);
            Assert.True(host.StepUntil(() => sent.Count > 0 && sent[^1].State.Alive == 1, 30));
            int first = sent.Count;
            host.Step(250);
            Assert.Equal(2, sent.Count - first);
            Assert.All(sent.Skip(first - 1), s => Assert.True(s.State is { Count: 1, Alive: 1, Immortal: true, Occupied: true, Respawn: 0f }));
            Assert.InRange(sent[^1].At - sent[^2].At, 2f, 2.25f);

            // The host leaves 3 mortal Beetles and kills one: the change goes out at once.
            host.Open(StationKind.Training);
            host.Click("ALLE ENTFERNEN");
            host.Click("3");
            host.Click("GEGNER SPAWNEN");
            host.Click("UNSTERBLICH: AN");
            host.Step(15);
            first = sent.Count;
            Hit(host, Dummies()[0]);
            host.Step(12);
            Assert.Equal(first + 1, sent.Count);
            Assert.True(sent[^1].State is { Count: 3, Alive: 2, Immortal: false, Occupied: true, Respawn: > 4.9f and <= 5f });
        }

        using var game = new TestGame();
        Assert.True(game.StepUntil(() => MainMenuController.instance && MainMenuController.instance.currentMenuScreen == MainMenuController.instance.titleMenuScreen));
        ((LocalLobbyManager)PlatformSystems.lobbyManager).JoinLobby();
        Assert.True(game.StepUntil(() => game.Plugin.room && game.User.currentNetworkUser, 60));
        // The host's avatar for the guest reaches his game: its master, linked to his user, and its body at the hub's spawn.
        var master = Object.Instantiate(MasterCatalog.FindMasterPrefab("CommandoMaster"));
        ClientScene.Spawn(master, new NetworkInstanceId(1u << 29), false);
        master.GetComponent<PlayerCharacterMasterController>().LinkToNetworkUserServer(game.User.currentNetworkUser);
        master.GetComponent<CharacterMaster>().SpawnBody(Plugin.Origin + HubLayout.SpawnPoint, Quaternion.identity);
        Assert.True(game.StepUntil(() => game.Plugin.Camera, 60));
        var monitor = game.Open(StationKind.Training);
        game.Step(12);
        Assert.Equal("TRAININGSRAUM INAKTIV · ZUM TRAINIEREN BETRETEN", Status(monitor));
        NetworkManager.singleton.client.connection.peer.Send(HubTrainingState.MessageId, sent[^1].State);
        game.Step(15);
        Assert.Equal("2 / 3 ZIELE  (MAX. 12)  ·  VERWUNDBAR  ·  RESPAWN IN 5 s", Status(monitor));
        // Only the host manages the targets; the guest may refill his own skills.
        Assert.All(new[] { "spawn", "despawn", "immortal", "reset" }, name => Assert.False(monitor.Content.Find(name).GetComponent<Button>().interactable));
        var skill = game.User.cachedBody.skillLocator.primary;
        skill.stock = 0;
        game.Click("ABKLINGZEITEN ZURÜCKSETZEN");
        Assert.Equal(skill.maxStock, skill.stock);
        Assert.Empty(game.Errors);
    }

    // A training target killed by the player pays neither gold nor experience; a Beetle that is no target does.
    [Fact]
    public void KillingATrainingTargetGivesNoGoldOrExperience()
    {
        using var game = new TestGame().ToLobby();
        game.WalkTo(Inside);
        Assert.True(game.StepUntil(() => Dummies().Count == 1, 15), "no Beetle appeared");
        game.Open(StationKind.Training);
        game.Click("UNSTERBLICH: AN");
        var player = game.User.currentNetworkUser.master;
        Hit(game, Dummies()[0]);
        Assert.False(Dummies()[0].healthComponent.alive);
        Assert.Equal(0u, player.money);
        Assert.Equal(0ul, TeamManager.instance.GetTeamExperience(TeamIndex.Player));

        var wild = Object.Instantiate(MasterCatalog.FindMasterPrefab("BeetleMaster"));
        NetworkServer.Spawn(wild);
        var beetle = wild.GetComponent<CharacterMaster>().SpawnBody(Plugin.Origin + new Vector3(-20f, 0f, 10f), Quaternion.identity);
        game.Step();
        Hit(game, beetle);
        Assert.Equal(10u, player.money);
        Assert.Equal(20ul, TeamManager.instance.GetTeamExperience(TeamIndex.Player));
        Assert.Empty(game.Errors);
    }

    static List<CharacterBody> Dummies() => CharacterBody.readOnlyInstancesList.Where(b => b.master && b.master.name.StartsWith("RiskHubTraining_")).ToList();

    static string Status(HubMonitor monitor) => monitor.Content.Find("TrainingState").GetComponent<TMP_Text>().text;

    static void Hit(TestGame game, CharacterBody target) =>
        target.healthComponent.TakeDamage(new DamageInfo { damage = 100000f, attacker = game.User.cachedBody.gameObject });
}
