// Stand-in for the game's own content, registered once while the game loads: Commando and its master, a few more survivors with their skills and skins, the camera rig, the training enemies, a few items, equipment and artifacts (with the artifact portal's dialer), the difficulties' names, the lobby, the game mode, its survivor pod and command cube, the run's loss ending.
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
        internal static GameObject preGameControllerPrefab, survivorPodPrefab, commandCubePrefab, teleporterPrefab;
        internal static Material stageSkybox, skyDomeMaterial;
        internal static MusicTrackDef lobbyMusic;
        internal static GameEndingDef standardLoss;
        // The artifact codes a run or test chooses before the game loads: artifact name -> 9 compound values in button order. The dialer keeps only their hashes.
        public static readonly Dictionary<string, byte[]> ArtifactCodes = new Dictionary<string, byte[]>();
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
            foreach (var (name, tier, text, description) in new[] { ("Syringe", ItemTier.Tier1, "Soldier's Syringe", "Increases attack speed."), ("Hoof", ItemTier.Tier1, "Paul's Goat Hoof", "Increases movement speed."), ("Missile", ItemTier.Tier2, "AtG Missile Mk. 1", "Chance to fire a missile."), ("Feather", ItemTier.Tier2, "Hopoo Feather", "Gain an extra jump."), ("Behemoth", ItemTier.Tier3, "Brilliant Behemoth", "All your attacks explode."), ("LunarDagger", ItemTier.Lunar, "Shaped Glass", "Double your damage, halve your health.") })
            {
                var item = Def<ItemDef>(name);
                item.tier = tier;
                item.nameToken = Token(en, "ITEM_" + name.ToUpperInvariant() + "_NAME", text);
                item.descriptionToken = Token(en, "ITEM_" + name.ToUpperInvariant() + "_DESC", description);
                // Each item icon here is a blank 64×64 texture wrapped in a sprite, unlike the
                // game, whose pickups show drawn artwork.
                item.pickupIconSprite = Sprite.Create(new Texture2D(64, 64) { name = "tex" + name }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
                ItemCatalog.Register(item);
            }
            RoR2Content.Items.BoostHp = Def<ItemDef>("BoostHp");
            RoR2Content.Items.BoostHp.hidden = true;
            ItemCatalog.Register(RoR2Content.Items.BoostHp);
            // A void item, and a used-up one that has no tier.
            foreach (var (name, tier, text) in new[] { ("BearVoid", ItemTier.VoidTier1, "Safer Spaces"), ("ExtraLifeConsumed", ItemTier.NoTier, "Dio's Best Friend (Consumed)") })
            {
                var item = Def<ItemDef>(name);
                (item.tier, item.pickupIconSprite) = (tier, Icon(name));
                item.nameToken = Token(en, "ITEM_" + name.ToUpperInvariant() + "_NAME", text);
                ItemCatalog.Register(item);
            }
            // Droppable equipment, an elite aspect, the volatile battery and a trophy that can't be dropped.
            foreach (var (name, text) in new[] { ("Blackhole", "Primordial Cube"), ("Fruit", "Foreign Fruit"), ("AffixRed", "Ifrit's Distinction"), ("QuestVolatileBattery", "Fuel Array"), ("BossHunterConsumed", "Ahoy!") })
            {
                var equipment = Def<EquipmentDef>(name);
                equipment.nameToken = Token(en, "EQUIPMENT_" + name.ToUpperInvariant() + "_NAME", text);
                equipment.pickupIconSprite = Icon(name);
                equipment.canDrop = name == "Blackhole" || name == "Fruit";
                if (name == "AffixRed") (equipment.passiveBuffDef = Def<BuffDef>("bdEliteFire")).isElite = true;
                EquipmentCatalog.Register(equipment);
            }
            foreach (var (name, text) in new[] { ("Command", "Artifact of Command"), ("Sacrifice", "Artifact of Sacrifice"), ("Swarms", "Artifact of Swarms") })
            {
                var artifact = Def<ArtifactDef>(name);
                artifact.nameToken = Token(en, "ARTIFACT_" + name.ToUpperInvariant() + "_NAME", text);
                ArtifactCatalog.Register(artifact);
            }
            foreach (var (token, text) in new[] { ("DIFFICULTY_EASY_NAME", "Drizzle"), ("DIFFICULTY_NORMAL_NAME", "Rainstorm"), ("DIFFICULTY_HARD_NAME", "Monsoon") }) Token(en, token, text);
            Token(en, "PAUSE_RESUME", "Resume");
            Token(en, "PAUSE_QUIT_TO_MENU", "Quit to Menu");
            for (int level = 1; level <= 8; level++) Token(en, "ECLIPSE_" + level + "_NAME", "Eclipse (" + level + ")");
            PortalDialer();

            // Survivors in catalog order: Commando, a second one, one locked behind an unlockable, one needing a DLC.
            var commandoBody = Body("CommandoBody", Token(en, "COMMANDO_BODY_NAME", "Commando"), 110f, Skin(en, "CommandoDefault", "Default"), Skin(en, "CommandoHornet", "Hornet"));
            Skills(en, commandoBody, new[] { "FirePistol" }, new[] { "FireFMJ", "ThrowGrenade" }, new[] { "Roll", "Slide" }, new[] { "Barrage" });
            commandoBody.GetComponent<SkillLocator>().utility.skillFamily.variants[1].unlockableDef = Unlockable(en, "Skills.Commando.Slide", "Sprint 1000 metres in one run.");
            Survivor(en, "Commando", commandoBody, "A soldier for every task.");
            var huntressBody = Body("HuntressBody", Token(en, "HUNTRESS_BODY_NAME", "Huntress"), 90f, Skin(en, "HuntressDefault", "Default"));
            Skills(en, huntressBody, new[] { "HuntressStrafe", "HuntressFlurry" }, new[] { "Glaive" }, new[] { "Blink" }, new[] { "ArrowRain" });
            Survivor(en, "Huntress", huntressBody, "A fast archer who shoots while moving.");
            var engiBody = Body("EngiBody", Token(en, "ENGI_BODY_NAME", "Engineer"), 130f, Skin(en, "EngiDefault", "Default"));
            Skills(en, engiBody, new[] { "FireGrenades" }, new[] { "PlaceMine" }, new[] { "PlaceBubbleShield" }, new[] { "PlaceTurret" });
            Survivor(en, "Engi", engiBody, "An engineer who builds turrets.").unlockableDef = Unlockable(en, "Characters.Engineer", "Complete 30 stages in total.");
            var railgunnerBody = Body("RailgunnerBody", Token(en, "RAILGUNNER_BODY_NAME", "Railgunner"), 110f, Skin(en, "RailgunnerDefault", "Default"));
            Skills(en, railgunnerBody, new[] { "FireSmartRounds" }, new[] { "FireMine" }, new[] { "Backpack" }, new[] { "FireSupercharge" });
            var dlc1 = Def<ExpansionManagement.ExpansionDef>("DLC1");
            dlc1.nameToken = Token(en, "DLC1_NAME", "Survivors of the Void");
            Survivor(en, "Railgunner", railgunnerBody, "A sniper who charges her rail gun.").requiredExpansion = dlc1;
            var commandoMaster = Master("CommandoMaster", commandoBody, TeamIndex.Player);
            commandoMaster.AddComponent<PlayerCharacterMasterController>();
            LegacyResourcesAPI.Register("Prefabs/CharacterMasters/CommandoMaster", commandoMaster);

            foreach (var name in TrainingBodies)
            {
                // Every training enemy gets 300 base health, and its shown name is its body name
                // without the trailing "Body". In the game, enemies differ: the Beetle, for one,
                // has 80.
                var body = Body(name, Token(en, name.ToUpperInvariant() + "_NAME", name.Substring(0, name.Length - 4)), 300f);
                body.GetComponent<CharacterBody>().isFlying = name == "WispBody" || name == "VagrantBody";
                body.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
                var rewards = body.AddComponent<DeathRewards>();
                (rewards.expReward, rewards.goldReward) = (20, 10);
                if (name == "BeetleBody") Master("BeetleMaster", body, TeamIndex.Monster).AddComponent<BaseAI>();
            }
            Stage(BodyCatalog.FindBodyPrefab("TitanBody"));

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

            standardLoss = Def<GameEndingDef>("StandardLoss");
            var classicRunPrefab = EngineLoop.CreatePrefab("ClassicRun");
            foreach (var type in new[] { typeof(NetworkIdentity), typeof(NetworkRuleBook), typeof(Run), typeof(TeamManager), typeof(RunArtifactManager), typeof(GlobalEventManager), typeof(RunCameraManager) })
                classicRunPrefab.AddComponent(type);
            classicRunPrefab.GetComponent<Run>().startingScene = "stage1";
            var events = classicRunPrefab.GetComponent<GlobalEventManager>();
            (events.safeFallSpeed, events.fallDamagePerSpeed) = (38f, 0.05f);
            survivorPodPrefab = EngineLoop.CreatePrefab("SurvivorPod");
            survivorPodPrefab.AddComponent<NetworkIdentity>();
            survivorPodPrefab.AddComponent<VehicleSeat>().isSurvivorPod = true;
            // What an item drop becomes under the Artifact of Command: a picker offering a choice of items.
            commandCubePrefab = EngineLoop.CreatePrefab("CommandCube");
            foreach (var type in new[] { typeof(NetworkIdentity), typeof(NetworkUIPromptController), typeof(PickupPickerController) })
                commandCubePrefab.AddComponent(type);
            preGameControllerPrefab = EngineLoop.CreatePrefab("PreGameController");
            foreach (var type in new[] { typeof(NetworkIdentity), typeof(NetworkRuleBook), typeof(VoteController), typeof(PreGameController) })
                preGameControllerPrefab.AddComponent(type);
            var lobby = preGameControllerPrefab.GetComponent<PreGameController>();
            lobby.gameModePrefab = classicRunPrefab;
            lobby.lobbyBackground = Child(preGameControllerPrefab, "LobbyBackground");
            lobbyMusic = Def<MusicTrackDef>("muLobby");
            // The character select's ready vote is cast once: neither withdrawn nor changed.
            var readyVote = preGameControllerPrefab.GetComponent<VoteController>();
            (readyVote.canRevokeVote, readyVote.canChangeVote) = (false, false);
        }

        // What a stage holds: its look (a procedural skybox, a sky dome, the fog colour set in GameFlow) and its teleporter, a holdout
        // zone that charges once a player starts it and a boss director that brings in a Stone Titan (a model of 5×8×3 units).
        static void Stage(GameObject titanBody)
        {
            stageSkybox = new Material(Shader.Find("Skybox/Procedural")) { name = "matSkybox1" };
            stageSkybox.SetColor("_SkyTint", new Color(0.5f, 0.55f, 0.6f));
            stageSkybox.SetColor("_GroundColor", new Color(0.37f, 0.35f, 0.34f));
            skyDomeMaterial = new Material(Shader.Find("Standard")) { name = "matSkyDome", color = new Color(0.55f, 0.7f, 0.9f) };
            var model = Child(titanBody, "mdlTitan");
            model.AddComponent<CharacterModel>();
            // The Titan's mesh carries only bounds, 5×8×3 centred 4 units up, and no vertices or
            // triangles. The game's Stone Titan has a full modelled mesh.
            Child(model, "TitanMesh").AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = "TitanMesh", bounds = new Bounds(new Vector3(0f, 4f, 0f), new Vector3(5f, 8f, 3f)) };
            titanBody.AddComponent<ModelLocator>().modelTransform = model.transform;
            teleporterPrefab = EngineLoop.CreatePrefab("Teleporter1");
            teleporterPrefab.AddComponent<NetworkIdentity>();
            var teleporter = teleporterPrefab.AddComponent<TeleporterInteraction>();
            teleporter.holdoutZoneController = teleporterPrefab.AddComponent<HoldoutZoneController>();
            teleporter.holdoutZoneController.enabled = false;
            teleporter.bossDirector = teleporterPrefab.AddComponent<CombatDirector>();
            teleporter.bossDirector.spawnMasterPrefab = Master("TitanMaster", titanBody, TeamIndex.Monster);
        }

        // The artifact portal's dialer: 3×3 buttons in front of its console, button i in row i/3 counted from the console and
        // column i%3 from the left, each cycling Empty, Circle, Triangle, Diamond, Square; one action a chosen code opening its artifact's portal.
        static void PortalDialer()
        {
            var prefab = EngineLoop.CreatePrefab("PortalDialerEvent");
            var dialer = Child(prefab, "PortalDialer").AddComponent<PortalDialerController>();
            var compounds = new ArtifactCompoundDef[5];
            for (int i = 0; i < compounds.Length; i++) (compounds[i] = Def<ArtifactCompoundDef>("cpd" + new[] { "Empty", "Circle", "Triangle", "Diamond", "Square" }[i])).value = i;
            var grid = Child(dialer.gameObject, "Buttons");
            grid.transform.localPosition = new Vector3(0f, 0f, 3f);
            dialer.buttons = new PortalDialerButtonController[9];
            for (int i = 0; i < 9; i++)
            {
                dialer.buttons[i] = Child(grid, "Button" + i).AddComponent<PortalDialerButtonController>();
                dialer.buttons[i].transform.localPosition = new Vector3(i % 3 - 1, 0f, i / 3 - 1);
                dialer.buttons[i].digitDefs = compounds;
            }
            var actions = new List<PortalDialerController.DialedAction>();
            using (var sha = System.Security.Cryptography.SHA256.Create())
                foreach (var code in ArtifactCodes)
                {
                    var hash = Def<Sha256HashAsset>(code.Key + "CodeHash");
                    hash.value = Sha256Hash.FromBytes(sha.ComputeHash(code.Value), 0);
                    var action = new UnityEngine.Events.UnityEvent();
                    action.AddPersistentListener<ArtifactDef>(dialer.OpenArtifactPortalServer, ArtifactCatalog.FindArtifactDef(code.Key));
                    actions.Add(new PortalDialerController.DialedAction { hashAsset = hash, action = action });
                }
            dialer.actions = actions.ToArray();
            Addressables.Register("RoR2/Base/artifactworld/PortalDialerEvent.prefab", prefab);
        }

        static T Def<T>(string name) where T : ScriptableObject
        {
            var def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            return def;
        }

        /// <summary>
        /// Like the item icons, these are blank 64×64 textures standing in for the game's drawn
        /// equipment and item art.
        /// </summary>
        static Sprite Icon(string name) => Sprite.Create(new Texture2D(64, 64) { name = "tex" + name }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));

        static string Token(Language language, string token, string text)
        {
            // Strings are written straight into the English language from code here, where the
            // game reads its text from language files.
            language.SetStringByToken(token, text);
            return token;
        }

        static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        static GameObject Body(string name, string nameToken, float maxHealth, params SkinDef[] skins)
        {
            var body = EngineLoop.CreatePrefab(name);
            body.AddComponent<NetworkIdentity>();
            var characterBody = body.AddComponent<CharacterBody>();
            characterBody.baseNameToken = nameToken;
            characterBody.baseMaxHealth = maxHealth;
            foreach (var type in new[] { typeof(HealthComponent), typeof(TeamComponent), typeof(KinematicCharacterController.KinematicCharacterMotor), typeof(CharacterMotor), typeof(InputBankTest), typeof(EquipmentSlot), typeof(SkillLocator), typeof(Interactor), typeof(CharacterDeathBehavior) })
                body.AddComponent(type);
            body.AddComponent<EntityStateMachine>().customName = "Body";
            BodyCatalog.Register(body, skins);
            return body;
        }

        static SkinDef Skin(Language language, string name, string text)
        {
            var skin = Def<SkinDef>(name);
            skin.nameToken = Token(language, "SKIN_" + name.ToUpperInvariant() + "_NAME", text);
            return skin;
        }

        // One skill family a slot (primary, secondary, utility, special), one variant per name.
        static void Skills(Language language, GameObject body, params string[][] families)
        {
            var locator = body.GetComponent<SkillLocator>();
            var skills = new List<GenericSkill>();
            foreach (var names in families)
            {
                var skill = body.AddComponent<GenericSkill>();
                skill.skillName = names[0];
                skill.skillFamily = Def<SkillFamily>(body.name + names[0] + "Family");
                skill.skillFamily.variants = new SkillFamily.Variant[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    var def = skill.skillFamily.variants[i].skillDef = Def<SkillDef>(names[i]);
                    def.skillName = names[i];
                    // The shown skill name is the bare name passed in, such as "FirePistol", and
                    // the description is always "Skill <name>.". The game shows its own names,
                    // such as Double Tap for Commando's primary, with real descriptions.
                    def.skillNameToken = Token(language, "SKILL_" + names[i].ToUpperInvariant() + "_NAME", names[i]);
                    def.skillDescriptionToken = Token(language, "SKILL_" + names[i].ToUpperInvariant() + "_DESCRIPTION", "Skill " + names[i] + ".");
                }
                skills.Add(skill);
            }
            locator.AllSkills = skills.ToArray();
            (locator.primary, locator.secondary, locator.utility, locator.special) = (skills[0], skills[1], skills[2], skills[3]);
        }

        static SurvivorDef Survivor(Language language, string name, GameObject body, string description)
        {
            var survivor = Def<SurvivorDef>(name);
            survivor.bodyPrefab = body;
            survivor.displayNameToken = body.GetComponent<CharacterBody>().baseNameToken;
            survivor.descriptionToken = Token(language, name.ToUpperInvariant() + "_DESCRIPTION", description);
            SurvivorCatalog.Register(survivor);
            return survivor;
        }

        static UnlockableDef Unlockable(Language language, string name, string howToUnlock)
        {
            var unlockable = Def<UnlockableDef>(name);
            string token = Token(language, name.ToUpperInvariant().Replace('.', '_') + "_HOW_TO_UNLOCK", howToUnlock);
            unlockable.getHowToUnlockString = () => Language.GetString(token);
            UnlockableCatalog.Register(unlockable);
            return unlockable;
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
