// Stand-in for the game's own content, registered once while the game loads: Commando and its master, the camera rig, the training enemies, a few items, equipment and artifacts, the lobby and the game mode.
using System.Collections.Generic;
using RoR2.CharacterAI;
using RoR2.PostProcessing;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;

namespace RoR2
{
    public static class GameContent
    {
        static readonly string[] TrainingBodies = { "BeetleBody", "LemurianBody", "WispBody", "GolemBody", "BeetleGuardBody", "ImpBody", "BeetleQueen2Body", "TitanBody", "VagrantBody", "ClayBossBody", "ImpBossBody", "BrotherBody" };
        internal static GameObject preGameControllerPrefab;
        static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;
            var en = Language.GetOrCreateLanguage("en");

            RoR2Content.Buffs.HiddenInvincibility = Def<BuffDef>("bdHiddenInvincibility");
            foreach (var (tier, color) in new[] { (ItemTier.Tier1, ColorCatalog.ColorIndex.Tier1Item), (ItemTier.Tier2, ColorCatalog.ColorIndex.Tier2Item), (ItemTier.Tier3, ColorCatalog.ColorIndex.Tier3Item), (ItemTier.Lunar, ColorCatalog.ColorIndex.LunarItem), (ItemTier.Boss, ColorCatalog.ColorIndex.BossItem) })
            {
                var tierDef = Def<ItemTierDef>(tier + "Def");
                tierDef.tier = tier;
                tierDef.colorIndex = color;
                ItemTierCatalog.Register(tierDef);
            }
            foreach (var (name, tier, text) in new[] { ("Syringe", ItemTier.Tier1, "Soldier's Syringe"), ("Hoof", ItemTier.Tier1, "Paul's Goat Hoof"), ("Missile", ItemTier.Tier2, "AtG Missile Mk. 1"), ("Feather", ItemTier.Tier2, "Hopoo Feather"), ("Behemoth", ItemTier.Tier3, "Brilliant Behemoth"), ("LunarDagger", ItemTier.Lunar, "Shaped Glass") })
            {
                var item = Def<ItemDef>(name);
                item.tier = tier;
                item.nameToken = Token(en, "ITEM_" + name.ToUpperInvariant() + "_NAME", text);
                ItemCatalog.Register(item);
            }
            RoR2Content.Items.BoostHp = Def<ItemDef>("BoostHp");
            RoR2Content.Items.BoostHp.hidden = true;
            ItemCatalog.Register(RoR2Content.Items.BoostHp);
            foreach (var (name, text) in new[] { ("Blackhole", "Primordial Cube"), ("Fruit", "Foreign Fruit") })
            {
                var equipment = Def<EquipmentDef>(name);
                equipment.nameToken = Token(en, "EQUIPMENT_" + name.ToUpperInvariant() + "_NAME", text);
                EquipmentCatalog.Register(equipment);
            }
            foreach (var (name, text) in new[] { ("Command", "Artifact of Command"), ("Sacrifice", "Artifact of Sacrifice"), ("Swarms", "Artifact of Swarms") })
            {
                var artifact = Def<ArtifactDef>(name);
                artifact.nameToken = Token(en, "ARTIFACT_" + name.ToUpperInvariant() + "_NAME", text);
                ArtifactCatalog.Register(artifact);
            }

            var commandoBody = Body("CommandoBody", Token(en, "COMMANDO_BODY_NAME", "Commando"), 110f);
            var locator = commandoBody.GetComponent<SkillLocator>();
            var skills = new List<GenericSkill>();
            foreach (var skillName in new[] { "FirePistol", "FireFMJ", "Roll", "Barrage" })
            {
                var skill = commandoBody.AddComponent<GenericSkill>();
                skill.skillName = skillName;
                skill.skillFamily = Def<SkillFamily>("Commando" + skillName + "Family");
                skill.skillFamily.variants = new[] { new SkillFamily.Variant { skillDef = Def<SkillDef>("Commando" + skillName) } };
                skill.skillFamily.variants[0].skillDef.skillName = skillName;
                skills.Add(skill);
            }
            locator.AllSkills = skills.ToArray();
            (locator.primary, locator.secondary, locator.utility, locator.special) = (skills[0], skills[1], skills[2], skills[3]);
            var commando = Def<SurvivorDef>("Commando");
            commando.bodyPrefab = commandoBody;
            commando.displayNameToken = "COMMANDO_BODY_NAME";
            SurvivorCatalog.Register(commando);
            var commandoMaster = Master("CommandoMaster", commandoBody, TeamIndex.Player);
            commandoMaster.AddComponent<PlayerCharacterMasterController>();
            LegacyResourcesAPI.Register("Prefabs/CharacterMasters/CommandoMaster", commandoMaster);

            foreach (var name in TrainingBodies)
            {
                var body = Body(name, Token(en, name.ToUpperInvariant() + "_NAME", name.Substring(0, name.Length - 4)), 300f);
                body.GetComponent<CharacterBody>().isFlying = name == "WispBody" || name == "VagrantBody";
                body.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
                body.AddComponent<DeathRewards>().expReward = 20;
                if (name == "BeetleBody") Master("BeetleMaster", body, TeamIndex.Monster).AddComponent<BaseAI>();
            }

            var rig = EngineLoop.CreatePrefab("Main Camera");
            var rigController = rig.AddComponent<CameraRigController>();
            rig.AddComponent<CameraRigControllerSpectateControls>();
            rigController.sceneCam = Child(rig, "Scene Camera").AddComponent<Camera>();
            rigController.sceneCam.gameObject.AddComponent<PostProcessLayer>();
            rigController.sceneCam.gameObject.AddComponent<DamageIndicator>();
            rigController.uiCam = Child(rig, "UI Camera").AddComponent<Camera>();
            rigController.skyboxCam = Child(rig, "Skybox Camera").AddComponent<Camera>();
            LegacyResourcesAPI.Register("Prefabs/Main Camera", rig);

            foreach (var name in new[] { "ShrineUseEffect", "CoinSlotUseVFX", "LevelUpEffect" })
                LegacyResourcesAPI.Register("Prefabs/Effects/" + name, EngineLoop.CreatePrefab(name));
            LegacyResourcesAPI.Register("Materials/matHuntressFlashBright", new Material(Shader.Find("Standard")) { name = "matHuntressFlashBright" });
            Addressables.Register("RoR2/DLC1/Elites/EliteVoid/matEliteVoidOverlay.mat", new Material(Shader.Find("Standard")) { name = "matEliteVoidOverlay" });

            var classicRunPrefab = EngineLoop.CreatePrefab("ClassicRun");
            foreach (var type in new[] { typeof(NetworkIdentity), typeof(NetworkRuleBook), typeof(Run), typeof(TeamManager), typeof(RunArtifactManager), typeof(GlobalEventManager) })
                classicRunPrefab.AddComponent(type);
            preGameControllerPrefab = EngineLoop.CreatePrefab("PreGameController");
            foreach (var type in new[] { typeof(NetworkIdentity), typeof(NetworkRuleBook), typeof(VoteController), typeof(PreGameController) })
                preGameControllerPrefab.AddComponent(type);
            var lobby = preGameControllerPrefab.GetComponent<PreGameController>();
            lobby.gameModePrefab = classicRunPrefab;
            lobby.lobbyBackground = Child(preGameControllerPrefab, "LobbyBackground");
        }

        static T Def<T>(string name) where T : ScriptableObject
        {
            var def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            return def;
        }

        static string Token(Language language, string token, string text)
        {
            language.SetStringByToken(token, text);
            return token;
        }

        static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        static GameObject Body(string name, string nameToken, float maxHealth)
        {
            var body = EngineLoop.CreatePrefab(name);
            body.AddComponent<NetworkIdentity>();
            var characterBody = body.AddComponent<CharacterBody>();
            characterBody.baseNameToken = nameToken;
            characterBody.baseMaxHealth = maxHealth;
            foreach (var type in new[] { typeof(HealthComponent), typeof(TeamComponent), typeof(KinematicCharacterController.KinematicCharacterMotor), typeof(CharacterMotor), typeof(InputBankTest), typeof(EquipmentSlot), typeof(SkillLocator), typeof(Interactor), typeof(CharacterDeathBehavior) })
                body.AddComponent(type);
            body.AddComponent<EntityStateMachine>().customName = "Body";
            BodyCatalog.Register(body);
            return body;
        }

        static GameObject Master(string name, GameObject bodyPrefab, TeamIndex team)
        {
            var master = EngineLoop.CreatePrefab(name);
            master.AddComponent<NetworkIdentity>();
            var characterMaster = master.AddComponent<CharacterMaster>();
            characterMaster.bodyPrefab = bodyPrefab;
            characterMaster.teamIndex = team;
            master.AddComponent<Inventory>();
            MasterCatalog.Register(master);
            return master;
        }
    }
}
