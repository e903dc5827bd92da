/*
 * Tests the hidden button that unlocks a modded survivor's content on the local profile, and the
 * resets that take modded unlocks back once per profile. RegisterZero puts a minimal modded
 * survivor, Zero, into the catalogs once per process. Sight turns the camera onto a point through
 * the look axes so that the interaction prompt appears. The first test walks to the button,
 * interacts, and checks the profile, the network user and the config. The second seeds a profile
 * with modded unlocks and checks that one step strips them and records the resets in the config.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class LocalAccessTests
{
    [Fact]
    public void PressingTheHiddenButtonOpensZerosSkillsToTheLocalProfileOnly()
    {
        // Zero is registered before the game is built, and later tests get the same def back
        // because RegisterZero returns the existing one.
        var zero = RegisterZero();
        var salve = UnlockableCatalog.GetUnlockableDef("Skills.Zero.Salve");
        using var game = new TestGame().ToLobby();
        var profile = game.User.userProfile;
        Assert.False(profile.HasUnlockable(salve));
        var button = HubLocalUnlocks.Button;
        // The walk goes first to a point inside the room, then to half a unit in front of the
        // button along its forward axis.
        game.WalkTo(Plugin.Origin + new Vector3(-1.5f, 0f, -15f));
        game.WalkTo(button.position + button.forward * .5f);
        Sight(game, button.position);
        // The actual prompt is passed as the failure message, so a mismatch shows what was
        // displayed.
        Assert.True(game.StepUntil(() => game.Prompt == "<style=cKeyBinding>E</style> Was macht dieser Knopf?...", 10), game.Prompt);

        game.Interact();
        Assert.Equal("Zíro, Synth und Huntress Unbound lokal freigeschaltet.", game.Plugin.Message);
        // Interacting switches the Player.Enabled key on in the plug-in's config file and plays
        // the shrine effect at the button.
        Assert.Contains("Player.Enabled = true", File.ReadAllText(Path.Combine(game.ConfigPath, "com.ellador.riskhub.cfg")));
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "ShrineUseEffect(Clone)" && t.position == button.position);
        Assert.True(profile.HasUnlockable(salve) && profile.HasUnlockable(zero.unlockableDef) && profile.HasSurvivorUnlocked(zero.survivorIndex));
        // A fresh profile under another file name lacks the unlock, so the grant reached this
        // profile only.
        Assert.False(new UserProfile { fileName = "Other" }.HasUnlockable(salve));
        // The unlock also shows up in the network user's unlockables list.
        Assert.Contains(salve.index, game.User.currentNetworkUser.unlockables);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void TheResetsRevokeModdedUnlocksOncePerProfile()
    {
        var zero = RegisterZero();
        var (salve, hook, slide) = (UnlockableCatalog.GetUnlockableDef("Skills.Zero.Salve"), UnlockableCatalog.GetUnlockableDef("Skills.Zero.Jaegerhaken"), UnlockableCatalog.GetUnlockableDef("Skills.Commando.Slide"));
        using var game = new TestGame();
        // A returning player: local access on, Zero chosen with his Salve and the mod's unlocks and achievements on the profile.
        var profile = game.User.userProfile;
        // With Player.Enabled already true, the profile looks like one that used the local access
        // before.
        game.Plugin.Config.Bind("Local mod access", "Player.Enabled", false).Value = true;
        foreach (var unlock in new[] { salve, hook, slide, zero.unlockableDef }) profile.GrantUnlockable(unlock);
        foreach (var achievement in new[] { "ToXZeroWegbereiter", "ToXSynthFunke" }) profile.AddAchievement(achievement, false);
        profile.SetSurvivorPreference(zero);
        var loadout = new Loadout();
        loadout.bodyLoadoutManager.SetSkillVariant(BodyCatalog.FindBodyIndex(zero.bodyPrefab), 0, 1u);
        profile.SetLoadout(loadout);

        // One step runs the resets. Afterwards only the game's own Commando Slide unlock remains,
        // Zero's achievements are gone, the preference falls back to Commando and Zero's primary
        // returns to variant 0.
        game.Step();
        Assert.Equal(new[] { slide.index }, Enumerable.Range(0, profile.statSheet.GetUnlockableCount()).Select(profile.statSheet.GetUnlockableIndex));
        Assert.Empty(profile.achievementsList);
        Assert.Equal("Commando", profile.GetSurvivorPreference().cachedName);
        profile.CopyLoadout(loadout);
        Assert.Equal(0u, loadout.bodyLoadoutManager.GetSkillVariant(BodyCatalog.FindBodyIndex(zero.bodyPrefab), 0));
        string config = File.ReadAllText(Path.Combine(game.ConfigPath, "com.ellador.riskhub.cfg"));
        // Each reset is recorded as a true key so that it does not run again for this profile, and
        // Player.Enabled is switched back off.
        foreach (var key in new[] { "FixHook0529", "ResetAll0546", "ResetSynth0534", "Reset0532" }) Assert.Contains("Player." + key + " = true", config);
        Assert.Contains("Player.Enabled = false", config);

        // Earned again, Zero's Salve stays.
        profile.GrantUnlockable(salve);
        // The Salve earned again survives the trip to the lobby, so the recorded resets do not
        // fire a second time.
        game.ToLobby();
        Assert.True(profile.HasUnlockable(salve));
        Assert.Empty(game.Errors);
    }

    // The test's modded survivor Zero: his ZERO_ primary behind "Skills.Zero.Salve", a skin, the survivor itself behind "Characters.Zero",
    // the hook unlock and two ToX achievements. Hidden from the character select, so other tests keep the game's survivor list.
    static SurvivorDef RegisterZero()
    {
        // Catalog registrations last for the process, so a second call returns the Zero already
        // there instead of registering duplicates.
        var known = SurvivorCatalog.FindSurvivorDef("Zero");
        if (known) return known;
        // Def creates a named ScriptableObject; Unlock also registers the def in
        // UnlockableCatalog.
        static T Def<T>(string name) where T : ScriptableObject { var def = ScriptableObject.CreateInstance<T>(); def.name = name; return def; }
        static UnlockableDef Unlock(string name) { var def = Def<UnlockableDef>(name); UnlockableCatalog.Register(def); return def; }
        GameContent.Register();
        var body = EngineLoop.CreatePrefab("ZeroBody");
        body.AddComponent<CharacterBody>();
        var skill = body.AddComponent<GenericSkill>();
        skill.skillFamily = Def<SkillFamily>("ZeroPrimaryFamily");
        // Two primary variants, of which index 1, the Salve, is locked. Skill names are copied
        // from the def names so that tests can read them through skillDef.skillName.
        skill.skillFamily.variants = new[] { "ZERO_NACHTBOLZEN", "ZERO_SALVE" }.Select(name => new SkillFamily.Variant { skillDef = Def<SkillDef>(name) }).ToArray();
        foreach (var variant in skill.skillFamily.variants) variant.skillDef.skillName = variant.skillDef.name;
        skill.skillFamily.variants[1].unlockableDef = Unlock("Skills.Zero.Salve");
        body.AddComponent<SkillLocator>().AllSkills = new[] { skill };
        var skin = Def<SkinDef>("ZeroSeraph");
        skin.unlockableDef = Unlock("Skins.Zero.Seraph");
        // The body is registered with a default skin and the locked Seraph skin.
        BodyCatalog.Register(body, Def<SkinDef>("ZeroDefault"), skin);
        Unlock("Skills.Zero.Jaegerhaken");
        foreach (var id in new[] { "ToXZeroWegbereiter", "ToXSynthFunke" }) AchievementManager.Register(new AchievementDef { identifier = id });
        var zero = Def<SurvivorDef>("Zero");
        (zero.bodyPrefab, zero.unlockableDef, zero.hidden) = (body, Unlock("Characters.Zero"), true);
        SurvivorCatalog.Register(zero);
        return zero;
    }

    // The player moves the crosshair onto the point with the look input (turn and pitch); the camera moves with the view.
    static void Sight(TestGame game, Vector3 point)
    {
        // Yaw is the heading in degrees around the vertical axis, 0 along +z and 90 along +x. Rise
        // is the elevation angle in degrees.
        static float Yaw(Vector3 v) => MathF.Atan2(v.x, v.z) * 180f / MathF.PI;
        static float Rise(Vector3 v) => MathF.Asin(v.normalized.y) * 180f / MathF.PI;
        var input = game.User.inputPlayer;
        var view = game.Plugin.Camera.sceneCam.transform;
        // The error is recomputed on each of 60 frames, so the view keeps correcting as the camera
        // turns toward the point.
        for (int i = 0; i < 60; i++)
        {
            Vector3 to = point - view.position;
            // The yaw difference is wrapped into the range −180 to 180. With a target at 170° and
            // the view at −170°, (340 + 540) % 360 − 180 = −20, the short way round instead of
            // 340.
            input.SetAxis(2, (Yaw(to) - Yaw(view.forward) + 540f) % 360f - 180f);
            input.SetAxis(3, Rise(to) - Rise(view.forward));
            game.Step();
        }
        // Both axes are zeroed so that the view stops turning in later steps.
        input.SetAxis(2, 0f);
        input.SetAxis(3, 0f);
    }
}
