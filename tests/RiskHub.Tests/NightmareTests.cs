using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using R2API;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class NightmareTests
{
    [Fact]
    public void VotedNightmareCostsPlayersAQuarterOfTheirHealthUnderAVioletSky()
    {
        using var game = new TestGame().ToLobby();
        game.Open(StationKind.Run);
        Click(game, "rule-choice-" + Albtraum.globalIndex);
        Assert.Equal(("Albtraum", "Warum tust du dir das an?"), (Text("DetailTitle"), Text("DetailDescription").Split('\n')[0]));
        Language.currentLanguageName = "en";
        Click(game, "rule-choice-" + Albtraum.globalIndex);
        Assert.Equal(("Nightmare", "Why are you doing this to yourself?"), (Text("DetailTitle"), Text("DetailDescription").Split('\n')[0]));
        Click(game, "CONFIRM");
        Language.currentLanguageName = "de";

        var (health, regen) = Launch(game);
        Assert.Equal(999, Run.ambientLevelCap);
        var sky = Assert.Single(UnityEngine.Object.FindObjectsOfType<PostProcessVolume>());
        Assert.Equal(("RiskHubAlbtraumSky", true, "RiskHubAlbtraumSky"), (sky.name, sky.isGlobal, sky.sharedProfile.name));
        Assert.Equal(("matSkybox1_Albtraum", "matSkyDome_Albtraum"), (RenderSettings.skybox.name, UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Single(r => r.name == "SkyboxDome").sharedMaterial.name));
        Color fog = RenderSettings.fogColor;
        Assert.True(fog.r > fog.g && fog.b > fog.g, "violet fog " + fog);

        RoR2.Console.instance.SubmitCmd(null, "disconnect", false);
        game.ToLobby();
        Assert.Equal(99, Run.ambientLevelCap);
        var (normalHealth, normalRegen) = Launch(game);
        Assert.Equal(normalHealth * .75f, health, 3);
        Assert.Equal(normalRegen * .6f, regen, 3);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<PostProcessVolume>());
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void NightmareDirectorsSpawnFasterBossesGetBoostHpAndKillsPayLess()
    {
        using var game = new TestGame().ToLobby();
        game.Open(StationKind.Run);
        Click(game, "rule-choice-" + Albtraum.globalIndex);
        Click(game, "BESTÄTIGEN");
        Launch(game);
        var player = game.User.cachedBody;
        // The stage's director and the teleporter's boss director: credit ×1, series spawns every 0.1–1 s, rerolls every 2.33–4.33 s.
        Assert.All(UnityEngine.Object.FindObjectsOfType<CombatDirector>(), director => Assert.Equal((2f, .1f / 2, 1f / 2, 2.33f / 2, 4.33f / 2),
            (director.creditMultiplier, director.minSeriesSpawnInterval, director.maxSeriesSpawnInterval, director.minRerollSpawnInterval, director.maxRerollSpawnInterval)));

        var teleporter = UnityEngine.Object.FindObjectsOfType<TeleporterInteraction>().Single();
        Assert.True(game.StepUntil(() => !player.currentVehicle, 300));
        game.WalkTo(teleporter.transform.position + new Vector3(0f, 0f, -2f));
        game.Interact();
        var boss = Assert.Single(teleporter.bossMasterObjects).GetComponent<CharacterMaster>();
        Assert.Equal(30, boss.inventory.GetItemCount(RoR2Content.Items.BoostHp.itemIndex));
        float charge = teleporter.holdoutZoneController.charge;
        game.Step(60);
        // The zone charges in 45 s instead of 90; the boss has 4× health from BoostHp, doubled as an enemy.
        Assert.Equal(2f / 90f, teleporter.holdoutZoneController.charge - charge, 4);
        var body = boss.GetBody();
        Assert.Equal((body.baseMaxHealth + body.levelMaxHealth * (body.level - 1f)) * 4f * 2f, body.maxHealth, 2);
        Assert.True(game.StepUntil(() => body.modelLocator.modelTransform.GetComponentInChildren<HubBossAura>(), 60));
        game.Step(60);
        Assert.Single(body.modelLocator.modelTransform.GetComponentsInChildren<Transform>(), t => t.name == "RiskHubBossAura");
        // Past the game's team level cap of 99 the monsters take the level the run sets.
        TeamManager.instance.SetTeamLevel(TeamIndex.Monster, 150);
        Assert.Equal(150f, body.level);

        // The Titan pays 10 gold.
        uint money = player.master.money;
        body.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, attacker = player.gameObject });
        Assert.Equal(money + 7, player.master.money);
        Assert.Empty(game.Errors);
    }

    static RuleChoiceDef Albtraum => RuleCatalog.FindRuleDef("Difficulty").choices.Single(c => c.difficultyIndex == HubNightmare.Index);

    // The game loads the plug-in once per process, each test here anew: the earlier loads' registrations would pile up (their
    // difficulties after the one in the rule catalog, their stat hooks and stage handlers). They are dropped first, as in a fresh game.
    // The player stands on the launch platform; the run starts and his body lands on stage 1 (max health and regen).
    // The plug-in keeps the host's votes for the whole process: this test's are forgotten, so later lobbies start without them.
    static (float, float) Launch(TestGame game)
    {
        game.StandOnPlatform();
        Assert.True(game.StepUntil(() => Stage.instance && game.User.cachedBody && game.User.cachedBody.maxHealth > 0f, 600));
        game.ForgetSavedVotes();
        return (game.User.cachedBody.maxHealth, game.User.cachedBody.regen);
    }

    // The text shown in the one object of that name.
    static string Text(string name) => UnityEngine.Object.FindObjectsOfType<RectTransform>().Single(t => t.name == name).GetComponentInChildren<TMP_Text>().text;

    static void Click(TestGame game, string button)
    {
        game.Click(button);
        game.Step();
    }
}
