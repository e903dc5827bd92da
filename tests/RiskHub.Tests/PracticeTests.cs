using RoR2;
using RoR2.Achievements;
using RoR2.Projectile;
using RoR2.Stats;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class PracticeTests
{
    sealed class PracticeAchievement : BaseAchievement { }

    [Fact]
    public void PracticeInTheHubNeverCounts()
    {
        using var game = new TestGame().ToLobby();
        var profile = game.User.userProfile;
        var engineer = UnlockableCatalog.GetUnlockableDef("Characters.Engineer");
        var achievement = new PracticeAchievement { localUser = game.User, userProfile = profile, achievementDef = new AchievementDef { identifier = "Practice", unlockableRewardIdentifier = "Skills.Commando.Slide" } };
        ulong dealt = StatManager.totals.GetStatValueULong("totalDamageDealt");

        // Combat services the lobby lacks, with the game mode's serialised values.
        Assert.Equal("RiskHubCombatServices", TeamManager.instance.name);
        Assert.Same(TeamManager.instance.gameObject, GlobalEventManager.instance.gameObject);
        Assert.Same(TeamManager.instance.gameObject, RunArtifactManager.instance.gameObject);
        Assert.Same(TeamManager.instance.gameObject, Run.instance.gameObject);
        Assert.Equal(38f, GlobalEventManager.instance.safeFallSpeed);

        var beetle = Beetle();
        var projectile = new GameObject("Bullet", typeof(NetworkIdentity));
        projectile.AddComponent<ProjectileController>().owner = game.User.cachedBody.gameObject;
        NetworkServer.Spawn(projectile);
        game.Step(30);
        achievement.Grant();
        profile.GrantUnlockable(engineer);
        beetle.healthComponent.TakeDamage(new DamageInfo { damage = 20f, attacker = game.User.cachedBody.gameObject });
        float health = beetle.healthComponent.health;
        GlobalEventManager.instance.OnCharacterHitGroundServer(beetle, new Vector3(0f, -80f, 0f));

        Assert.False(profile.HasAchievement("Practice"));
        Assert.False(profile.HasUnlockable(engineer));
        Assert.Equal(dealt, StatManager.totals.GetStatValueULong("totalDamageDealt"));
        Assert.Equal(beetle.healthComponent.fullHealth - 20f, health);
        Assert.Equal(health, beetle.healthComponent.health);
        Assert.Equal(0f, beetle.master.lifeStopwatch);
        Assert.Equal("DontDestroyOnLoad", beetle.gameObject.scene.name);

        // The player switches the hub off on the settings page: the practice objects go with it.
        game.Plugin.Enabled.Value = false;
        game.Step(2);
        Assert.False(beetle);
        Assert.False(beetle.master);
        Assert.False(projectile);
        Assert.False(TeamManager.instance);
        achievement.Grant();
        Assert.True(profile.HasAchievement("Practice"));
        Assert.True(profile.HasUnlockable(UnlockableCatalog.GetUnlockableDef("Skills.Commando.Slide")));
        Assert.Empty(game.Errors);
    }

    // Without a run a body still spawns and starts (SpawnBody's hand-off to the run and OnBodyStart's difficulty are
    // rewritten); outside the hub its life stopwatch runs, its damage counts and it is not kept; in a mission the run's
    // own spawn handler gets the bodies.
    [Fact]
    public void OutsideTheHubBodiesCountWithOrWithoutARun()
    {
        using var game = new TestGame().ToLobby();
        game.Plugin.Enabled.Value = false;
        game.Step(2);
        ulong dealt = StatManager.totals.GetStatValueULong("totalDamageDealt");
        var beetle = Beetle();
        game.Step(30);
        beetle.healthComponent.TakeDamage(new DamageInfo { damage = 20f });
        Assert.True(beetle.master.lifeStopwatch > 0f);
        Assert.Equal(dealt + 20, StatManager.totals.GetStatValueULong("totalDamageDealt"));

        // The player readies with the game's own button; the run starts and brings the player's body in.
        Object.FindObjectOfType<CharacterSelectController>().ClientSetReady();
        Assert.True(game.StepUntil(() => Run.instance && game.User.cachedBody, 120));
        Assert.False(beetle);
        Assert.Equal(1, Run.instance.serverBodiesSpawned);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void ANativeManagerEndsTheHubsCombatServices()
    {
        using var game = new TestGame().ToLobby();
        var beetle = Beetle();
        var native = new GameObject("GameMode").AddComponent<TeamManager>();
        game.Step();
        Assert.Same(native, TeamManager.instance);
        Assert.False(GlobalEventManager.instance);
        Assert.False(beetle);
        Assert.Empty(game.Errors);
    }

    static CharacterBody Beetle()
    {
        var master = Object.Instantiate(MasterCatalog.FindMasterPrefab("BeetleMaster"));
        NetworkServer.Spawn(master);
        return master.GetComponent<CharacterMaster>().SpawnBody(Plugin.Origin + new Vector3(-13f, 0f, 5f), Quaternion.identity);
    }
}
