/*
 * Adds a custom difficulty and applies its effects through hooks that Register installs: a stat
 * hook, Harmony patches on the combat director, death rewards, teleporter boss spawns, holdout
 * zones and team levels, plus stage, update and run events. Each hook first checks Active. Active
 * is true only after Register has stored a valid index, while a run with this difficulty is
 * selected and Plugin.Active is false; otherwise the hooks do nothing. At stage start a violet fog
 * volume is added and sky materials are tinted, and a throttled update tick gives enemy bosses the
 * HubBossAura particles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;
using RecalculateStatsAPI = R2API.RecalculateStatsAPI;

namespace RiskHub
{
    // Albtraum: eine zusätzliche Schwierigkeit über dem Vanilla-Schwierigkeitsgrad
    // Monsun hinaus.
    // Client und Server.
    public static class HubNightmare
    {
        /// <summary>
        /// Stays −1 until DifficultyAPI returns the real index in Register; Active treats −1 as not
        /// registered.
        /// </summary>
        public static DifficultyIndex Index = (DifficultyIndex)(-1);
        public static DifficultyDef Def;
        /// <summary>
        /// Passed as the DifficultyDef scaling value in Register.
        /// </summary>
        public const float Scaling = 5f;
        public const float PlayerHealth = -0.25f;   // Spieler-Maximalleben ×0.75
        public const float MonsoonRegen = -0.4f;    // Spieler-Regeneration ×0.6
        public const float EnemyHealth = 1f;        // Gegnerleben x2
        public const float SpawnRate = 2f;          // Gegner/Bosse doppelt so schnell UND doppelt so viele
        public const float SpawnCredits = SpawnRate; // …doppeltes Spawn-Budget
        public const float GoldFactor = 0.7f;       // Gold von Gegnern ×0.7
        public const float TeleporterSpeed = 2f;    // Teleporter-Aufladung doppelt so schnell
        public const float BossHealthTotal = 5f;    // Gesamtleben der Teleporter-Bosse (5x)
        public const int MinPlayers = 4;            // Übergangsweise mind. 4-Spieler-Level

        /// <summary>
        /// Target colour for Tinted, also blended into the scene fog by TintSky.
        /// </summary>
        static readonly Color SkyTint = new Color(0.55f, 0.13f, 0.42f);

        public static bool Active
        {
            get
            {
                return (int)Index != -1 && Run.instance
                    && Run.instance.selectedDifficulty == Index && !Plugin.Active;
            }
        }

        // Lila-getöntes Duplikat eines Himmels-Materials (jedes float-Farbfeld)
        static Material Tinted(Material source)
        {
            // Only Color-typed shader properties change. Each moves 60% toward SkyTint scaled by
            // its brightest channel, with a floor of 0.35 so dark colours still turn violet; alpha
            // is kept. White (1,1,1) becomes about (0.73, 0.48, 0.65), and black becomes about
            // (0.12, 0.03, 0.09).
            var copy = new Material(source);
            copy.name = source.name + "_Albtraum";
            var shader = copy.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color)
                    continue;
                int id = shader.GetPropertyNameId(i);
                Color color = copy.GetColor(id);
                Color tinted = Color.Lerp(color, SkyTint * Mathf.Max(0.35f, color.maxColorComponent), 0.6f);
                tinted.a = color.a;
                copy.SetColor(id, tinted);
            }
            return copy;
        }

        // Lila-Himmel: die Skybox und alle Renderer mit "sky" im Namen werden
        // direkt eingefärbt, dazu der Nebel
        static void TintSky()
        {
            // Makes fresh material copies on every call. Any exception is logged as a warning, so
            // StageStart still finishes its setup.
            try
            {
                if (RenderSettings.skybox)
                    RenderSettings.skybox = Tinted(RenderSettings.skybox);
                RenderSettings.fogColor = Color.Lerp(RenderSettings.fogColor, SkyTint, 0.5f);
                foreach (var renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
                {
                    if (!renderer || renderer.name.IndexOf("sky", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    var mats = renderer.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                        if (mats[i]) mats[i] = Tinted(mats[i]);
                    // The edited array only takes effect once it is written back through the
                    // sharedMaterials setter.
                    renderer.sharedMaterials = mats;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Risk Hub] Albtraum-Himmel: " + ex.Message);
            }
        }

        static Material bossGlow;
        /// <summary>
        /// Bosses that already got an aura, so each is handled once; destroyed bodies are pruned on
        /// every scan.
        /// </summary>
        static readonly HashSet<CharacterBody> glowing = new HashSet<CharacterBody>();
        /// <summary>
        /// Next unscaled time at which BossGlowTick may scan again.
        /// </summary>
        static float bossScan;

        // Boss-Leuchtmaterial: Void-Overlay, sonst ein violett gefärbter Blitz
        static Material BossGlow()
        {
            if (bossGlow) return bossGlow;
            Material overlay = null;
            try { overlay = Addressables.LoadAssetAsync<Material>("RoR2/DLC1/Elites/EliteVoid/matEliteVoidOverlay.mat").WaitForCompletion(); }
            catch { /* kein DLC1 */ }
            if (overlay)
            {
                bossGlow = overlay;
                return bossGlow;
            }
            overlay = LegacyResourcesAPI.Load<Material>("Materials/matHuntressFlashBright");
            if (!overlay) return null;
            bossGlow = new Material(overlay);
            bossGlow.name = "RiskHubAlbtraumBossGlow";
            Color hot = new Color(0.35f, 0.08f, 0.6f, 0.6f);
            foreach (string prop in new[] { "_TintColor", "_Color", "_EmColor" })
                if (bossGlow.HasProperty(prop)) bossGlow.SetColor(prop, hot);
            return bossGlow;
        }

        // Jeder Boss, der nicht zum Spieler-Team gehört, bekommt im Albtraum
        // die weiche violette Partikel-Aura (HubBossAura)
        static void BossGlowTick()
        {
            // The tick runs on every application update, but the scan happens at most every 0.5 s
            // of unscaled time. Leaving Nightmare clears the record, so a later Nightmare run
            // starts fresh.
            if (Time.unscaledTime < bossScan) return;
            bossScan = Time.unscaledTime + 0.5f;
            if (!Active) { glowing.Clear(); return; }
            glowing.RemoveWhere(b => !b);
            foreach (var b in CharacterBody.readOnlyInstancesList)
            {
                if (!b || !b.isBoss || glowing.Contains(b)) continue;
                if (!b.teamComponent || b.teamComponent.teamIndex == TeamIndex.Player) continue;
                Transform model = b.modelLocator ? b.modelLocator.modelTransform : null;
                CharacterModel cm = model ? model.GetComponent<CharacterModel>() : null;
                // Bodies without a CharacterModel are not added to the set, so later scans retry
                // them.
                if (!cm) continue;
                try { HubBossAura.Attach(b); }
                catch (Exception ex) { Debug.LogWarning("[Risk Hub] Boss-Aura: " + ex.Message); }
                // Recorded even when Attach threw, so a failing boss is not retried every half
                // second.
                glowing.Add(b);
            }
        }

        // Schwierigkeits-Icon: PNG aus den Ressourcen
        static Sprite LoadIcon()
        {
            // Returns null if the embedded resource is missing. Stream.Read may deliver fewer
            // bytes than asked, so the loop reads until the buffer is full. LoadImage then
            // replaces the 2×2 placeholder with the PNG's real size, and the sprite spans the
            // whole texture with a centred pivot at 100 pixels per unit.
            using (var s = typeof(HubNightmare).Assembly.GetManifestResourceStream("RiskHub.Albtraum.png"))
            {
                if (s == null) return null;
                var data = new byte[s.Length];
                for (int read = 0; read < data.Length;)
                    read += s.Read(data, read, data.Length - read);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                tex.name = "RiskHubAlbtraum";
                tex.filterMode = FilterMode.Trilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.LoadImage(data);
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), 100f);
            }
        }

        public static void Register(Harmony harmony)
        {
            // Builds the definition, registers it to obtain Index, and installs every hook; no
            // Nightmare effect can appear before this runs. The icon path argument is null. When
            // the embedded PNG loads, reflection writes the sprite into the private iconSprite
            // field and sets foundIconSprite to true.
            Def = new DifficultyDef(HubNightmare.Scaling, "RISKHUB_ALBTRAUM_NAME", null,
                "RISKHUB_ALBTRAUM_DESC", new Color(0.58f, 0.27f, 1f), "ab", true);
            // Eigenes Schwierigkeits-Icon
            Sprite icon = LoadIcon();
            if (icon)
            {
                typeof(DifficultyDef).GetField("iconSprite",
                    BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Def, icon);
                typeof(DifficultyDef).GetField("foundIconSprite",
                    BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Def, true);
            }
            // Humorige Beschreibungen (mitgelieferte de/en-Tokens überschreiben den Default)
            LanguageAPI.Add("RISKHUB_ALBTRAUM_NAME", "Albtraum");
            LanguageAPI.Add("RISKHUB_ALBTRAUM_DESC",
                "Warum tust du dir das an?\n\n" +
                "<style=cStack>>Schwierigkeitsskalierung: <style=cIsHealth>+150%</style>\n" +
                ">Spieler-Lebensregeneration: <style=cIsHealth>-40%</style>\n" +
                ">Spieler-Maximalleben: <style=cIsHealth>-25%</style>\n" +
                ">Gegnerleben: <style=cIsHealth>+100%</style>\n" +
                ">Gegner und Teleporter-Bosse erscheinen <style=cIsHealth>doppelt so schnell und doppelt so zahlreich</style>\n" +
                ">Gold von Gegnern: <style=cIsHealth>-30%</style>\n" +
                ">Teleporter lädt <style=cIsUtility>doppelt so schnell</style>, Bosse haben <style=cIsHealth>5-faches Leben</style>\n" +
                ">Gegner skalieren wie mit <style=cIsHealth>mindestens 4 Spielern</style>\n" +
                ">Gegner-Levelgrenze: <style=cIsHealth>999</style>\n" +
                ">Violetter Sturmhimmel, Teleporter-Bosse leuchten violett</style>");
            LanguageAPI.Add("RISKHUB_ALBTRAUM_NAME", "Nightmare", "en");
            LanguageAPI.Add("RISKHUB_ALBTRAUM_DESC",
                "Why are you doing this to yourself?\n\n" +
                "<style=cStack>>Difficulty scaling: <style=cIsHealth>+150%</style>\n" +
                ">Player health regeneration: <style=cIsHealth>-40%</style>\n" +
                ">Player max health: <style=cIsHealth>-25%</style>\n" +
                ">Enemy health: <style=cIsHealth>+100%</style>\n" +
                ">Enemies and teleporter bosses spawn <style=cIsHealth>twice as fast and twice as many</style>\n" +
                ">Gold from enemies: <style=cIsHealth>-30%</style>\n" +
                ">Teleporter charges <style=cIsUtility>twice as fast</style>, bosses have <style=cIsHealth>5x health</style>\n" +
                ">Enemies scale as if <style=cIsHealth>at least 4 players</style> were present\n" +
                ">Enemy level cap: <style=cIsHealth>999</style>\n" +
                ">Violet storm sky, teleporter bosses burn violet</style>", "en");
            // de überschreibt ggf. en/Default (LanguageAPI: letztes Registrieren gewinnt)
            LanguageAPI.Add("RISKHUB_ALBTRAUM_NAME", "Albtraum", "de");
            // From here on Index is valid, so Active can become true.
            Index = DifficultyAPI.AddDifficulty(Def);
            RecalculateStatsAPI.GetStatCoefficients += Stats;
            // Director-Budget verdoppeln (doppelt so schnell UND doppelt so viele)
            harmony.Patch(AccessTools.Method(typeof(CombatDirector), "Awake"),
                postfix: new HarmonyMethod(typeof(HubNightmare), nameof(DirectorAwake)));
            // Gold von Gegnern ×0.7 (-30%)
            harmony.Patch(AccessTools.Method(typeof(DeathRewards), "OnKilledServer"),
                prefix: new HarmonyMethod(typeof(HubNightmare), nameof(GoldPrefix)));
            // Teleporter-Bosse mit 5-fachem Leben starten
            harmony.Patch(AccessTools.Method(typeof(TeleporterInteraction), "OnBossDirectorSpawnedMonsterServer"),
                postfix: new HarmonyMethod(typeof(HubNightmare), nameof(BossSpawned)));
            // Teleporter lädt doppelt so schnell (Monsun-Mechanik)
            harmony.Patch(AccessTools.Method(typeof(HoldoutZoneController), "OnEnable"),
                postfix: new HarmonyMethod(typeof(HubNightmare), nameof(ZoneEnabled)));
            Stage.onStageStartGlobal += StageStart;
            // Violette Boss-Aura
            RoR2Application.onUpdate += BossGlowTick;
            // Levelgrenze im Albtraum von 99 auf 999 anheben
            Run.onRunStartGlobal += _ => { SetLevelCap(Active ? 999 : 99); };
            Run.onRunDestroyGlobal += _ => SetLevelCap(99);
            // Gegner-Level nach jedem SetTeamLevel nachziehen
            harmony.Patch(AccessTools.Method(typeof(TeamManager), "SetTeamLevel"),
                postfix: new HarmonyMethod(typeof(HubNightmare), nameof(TeamLevelPostfix)));
        }

        /// <summary>
        /// All player-team bodies get −0.4 on the regen multiplier. Only player-controlled bodies,
        /// or those whose master has a PlayerCharacterMasterController, also get −0.25 on the
        /// health multiplier, so allies keep their health. Every other team gets +1 on the health
        /// multiplier.
        /// </summary>
        static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!Active || !body || !body.teamComponent) return;
            if (body.teamComponent.teamIndex == TeamIndex.Player)
            {
                if (body.isPlayerControlled || (body.master && body.master.playerCharacterMasterController))
                    args.healthMultAdd += PlayerHealth;
                args.regenMultAdd += MonsoonRegen;
            }
            else
                args.healthMultAdd += EnemyHealth;
        }

        /// <summary>
        /// Server only, once per director at Awake. Credits are doubled and all four interval
        /// bounds are halved, so a series interval range of 4–8 s becomes 2–4 s.
        /// </summary>
        static void DirectorAwake(CombatDirector __instance)
        {
            if (!Active || !NetworkServer.active) return;
            __instance.creditMultiplier *= SpawnCredits;
            __instance.minSeriesSpawnInterval /= SpawnRate;
            __instance.maxSeriesSpawnInterval /= SpawnRate;
            __instance.minRerollSpawnInterval /= SpawnRate;
            __instance.maxRerollSpawnInterval /= SpawnRate;
        }

        /// <summary>
        /// Rewrites goldReward before the kill is processed: 20 becomes 14, and the result is never
        /// below 1.
        /// </summary>
        static void GoldPrefix(DeathRewards __instance)
        {
            if (!Active || !__instance) return;
            __instance.goldReward = (uint)Mathf.Max(1, Mathf.RoundToInt(__instance.goldReward * GoldFactor));
        }

        /// <summary>
        /// Gives the spawned teleporter boss 30 BoostHp stacks through its master's inventory;
        /// masters without an inventory are skipped.
        /// </summary>
        static void BossSpawned(GameObject masterObject)
        {
            if (!Active || !masterObject) return;
            var master = masterObject.GetComponent<CharacterMaster>();
            if (!master || !master.inventory) return;
            master.inventory.GiveItem(RoR2Content.Items.BoostHp, 30);
        }

        /// <summary>
        /// Applies only to holdout zones whose object also has a TeleporterInteraction. Removing
        /// Faster before adding it keeps the zone from holding two copies of the handler when
        /// OnEnable runs again.
        /// </summary>
        static void ZoneEnabled(HoldoutZoneController __instance)
        {
            if (!Active || !__instance.GetComponent<TeleporterInteraction>()) return;
            __instance.calcChargeRate -= Faster;
            __instance.calcChargeRate += Faster;
        }

        /// <summary>
        /// Called by the zone's charge-rate calculation and doubles the rate it receives, so 0.01
        /// becomes 0.02.
        /// </summary>
        static void Faster(ref float rate)
        {
            rate *= TeleporterSpeed;
        }

        // Violetten Nebel per globalem Post-Process-Volume über jede Stage
        // legen und den Himmel einfärben
        static void StageStart(Stage stage)
        {
            // Creates a new global volume at every Nightmare stage start. It is placed on the
            // post-process layer so post-process layers pick it up, and priority 500 lets its fog
            // overrides win over lower-priority volumes.
            if (!Active) return;
            var go = new GameObject("RiskHubAlbtraumSky");
            go.layer = LayerIndex.postProcess.intVal;
            var volume = go.AddComponent<PostProcessVolume>();
            volume.isGlobal = true;
            volume.priority = 500f;
            // weicher Übergang
            volume.weight = 0.8f;
            var profile = ScriptableObject.CreateInstance<PostProcessProfile>();
            profile.name = "RiskHubAlbtraumSky";
            var fog = profile.AddSettings<RampFog>();
            fog.fogIntensity.Override(1f);
            fog.fogPower.Override(1.6f);
            fog.fogHeightIntensity.Override(0f);
            fog.skyboxStrength.Override(0.9f);
            // Violetter Farbverlauf über die Tiefe
            fog.fogColorStart.Override(new Color(0.42f, 0.12f, 0.36f, 0f));
            fog.fogColorMid.Override(new Color(0.38f, 0.08f, 0.3f, 0.3f));
            fog.fogColorEnd.Override(new Color(0.3f, 0.05f, 0.22f, 0.75f));
            fog.fogZero.Override(0.02f);
            fog.fogOne.Override(0.22f);
            // The sky is tinted before the profile is attached. Failures are caught inside
            // TintSky, so the volume always receives its profile.
            TintSky();
            volume.sharedProfile = profile;
        }

        /// <summary>
        /// Sets the static Run field ambientLevelCap through reflection, with a null target because
        /// the field is static. If the field cannot be found or set, only a warning is logged.
        /// </summary>
        static void SetLevelCap(int cap)
        {
            try
            {
                AccessTools.Field(typeof(Run), "ambientLevelCap").SetValue(null, cap);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Risk Hub] Level-Cap: " + ex.Message);
            }
        }

        /// <summary>
        /// Both are looked up on first use in TeamLevelPostfix and cached for later calls.
        /// </summary>
        static FieldInfo teamLevelsField;
        static MethodInfo levelChanged;

        // Nach jedem SetTeamLevel wird das Gegner-Level übernommen, falls es
        // gestiegen ist, und über CharacterBody.OnTeamLevelChanged angewandt
        static void TeamLevelPostfix(TeamManager __instance, TeamIndex teamIndex, uint newLevel)
        {
            // Acts only on the server and only for the monster team. If the stored level is
            // already at least newLevel, nothing changes. Otherwise, for example with 99 stored
            // and newLevel 120, the entry becomes 120 and every monster body is told to refresh.
            if (!Active || teamIndex != TeamIndex.Monster || !NetworkServer.active) return;
            if (teamLevelsField == null)
                teamLevelsField = AccessTools.Field(typeof(TeamManager), "teamLevels");
            var teamLevels = teamLevelsField.GetValue(__instance) as uint[];
            if (teamLevels == null || (int)teamIndex >= teamLevels.Length || teamLevels[(int)teamIndex] >= newLevel)
                return;
            teamLevels[(int)teamIndex] = newLevel;
            if (levelChanged == null)
                levelChanged = AccessTools.Method(typeof(CharacterBody), "OnTeamLevelChanged");
            // If the method cannot be resolved, the stored level stays raised but bodies are not
            // refreshed here.
            if (levelChanged == null) return;
            foreach (var member in TeamComponent.GetTeamMembers(teamIndex))
                if (member && member.body)
                    try { levelChanged.Invoke(member.body, null); }
                    catch { /* Methode nicht auflösbar → ohne */ }
        }
    }
}
