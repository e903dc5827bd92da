/*
 * Adds a lobby rule that lets the host pick a simulated player count, and makes the game's
 * difficulty and elite logic read that count instead of the real one. Register first adds the
 * localized tokens. It then patches RuleCatalog.Init so that RegisterRule runs there, and rewrites
 * three game methods so that every read of participatingPlayerCount calls EffectiveCount. The
 * static Rule field links registration to those reads; if registration fails it stays null, and
 * Chosen then reports 0, so real counts apply. Rule icons come from embedded PNGs and are cached
 * per value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;

namespace RiskHub
{
    public static class HubPartyScale
    {
        /// <summary>
        /// Each value becomes one rule choice whose extraData is that number; a separate "Actual"
        /// choice carries 0.
        /// </summary>
        private static readonly int[] Counts = { 1, 2, 3, 4, 6, 8, 12, 16 };
        private static readonly ManualLogSource logger = BepInEx.Logging.Logger.CreateLogSource("RiskHub.Gruppenskalierung");
        /// <summary>
        /// Keyed by count, so each embedded image is decoded into a texture at most once.
        /// </summary>
        private static readonly Dictionary<int, Sprite> icons = new Dictionary<int, Sprite>();
        /// <summary>
        /// Assigned only after RegisterRule has added the rule to the catalog without an exception.
        /// </summary>
        public static RuleDef Rule;

        private static void Log(string m) { logger.LogWarning(m); }

        public static void Register(Harmony harmony)
        {
            Tokens();
            harmony.Patch(AccessTools.Method(typeof(RuleCatalog), "Init"),
                transpiler: new HarmonyMethod(typeof(HubPartyScale), nameof(RulesTranspiler)));
            // One HarmonyMethod serves all three targets; __originalMethod lets the warning name
            // the target that had no count read.
            var count = new HarmonyMethod(typeof(HubPartyScale), nameof(CountTranspiler));
            harmony.Patch(AccessTools.Method(typeof(Run), "RecalculateDifficultyCoefficentInternal"), transpiler: count);
            harmony.Patch(AccessTools.Method(typeof(CombatDirector), "AreMonstersExclusivelyElite"), transpiler: count);
            harmony.Patch(AccessTools.Method(typeof(ShrineDeathBehavior), "InitializeCombatDirector"), transpiler: count);
        }

        public static int Chosen(Run run)
        {
            // Returns 0 when the rule was never registered, when there is no run, or when the run
            // has no rule book; 0 can never raise the count in EffectiveCount.
            if (Rule == null || !run || run.ruleBook == null) return 0;
            try
            {
                var choice = run.ruleBook.GetRuleChoice(Rule);
                // extraData holds the int passed to AddChoice; a missing choice or a non-int value
                // also gives 0, and any exception during the lookup falls back to 0.
                return choice != null && choice.extraData is int n ? n : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Stands in for the participatingPlayerCount getter: the Run instance already on the stack
        /// becomes the argument, so the stack shape is unchanged.
        /// </summary>
        public static int EffectiveCount(Run run)
        {
            if (!run) return 1;
            int real = run.participatingPlayerCount;
            // While Plugin.Active is true, the real count is returned and the chosen value is
            // ignored.
            if (Plugin.Active) return real;
            // 2 real players with 4 chosen gives 4; 6 real players with 4 chosen stays 6.
            int value = Math.Max(real, Chosen(run));
            // While HubNightmare.Active is true, the result is also raised to at least
            // HubNightmare.MinPlayers.
            if (HubNightmare.Active) value = Math.Max(value, HubNightmare.MinPlayers);
            return value;
        }

        private static IEnumerable<CodeInstruction> CountTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var getter = AccessTools.PropertyGetter(typeof(Run), nameof(Run.participatingPlayerCount));
            var replacement = AccessTools.Method(typeof(HubPartyScale), nameof(EffectiveCount));
            int hits = 0;
            foreach (var ins in instructions)
            {
                // Both call and callvirt to the getter are matched; each is replaced by a static
                // call.
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt) && ins.operand is MethodInfo m && m == getter)
                {
                    hits++;
                    var copy = new CodeInstruction(OpCodes.Call, replacement);
                    // The labels and exception blocks move to the copy, so branches and try
                    // regions that targeted the original instruction still reach the replacement.
                    copy.labels.AddRange(ins.labels);
                    copy.blocks.AddRange(ins.blocks);
                    yield return copy;
                }
                else yield return ins;
            }
            // This runs only after every instruction has been yielded; with no match the method
            // stays unchanged and only a warning is logged.
            if (hits == 0) Log("Gruppenskalierung: keine Spielerzahl-Referenz in " + __originalMethod.DeclaringType.Name + "." + __originalMethod.Name + " gefunden");
        }

        private static IEnumerable<CodeInstruction> RulesTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            var add = AccessTools.Method(typeof(RuleCatalog), "AddRule");
            int index = -1;
            // The loop keeps overwriting index, so it ends on the last AddRule call; only plain
            // call opcodes are matched.
            for (int i = 0; i < list.Count; i++) if (list[i].opcode == OpCodes.Call && list[i].operand is MethodInfo m && m == add) index = i;
            if (index < 0) { Log("Gruppenskalierung: RuleCatalog.Init hat kein AddRule, Regel nicht registriert"); return list; }
            // The inserted call takes no arguments and returns nothing, so it leaves the stack as
            // it was.
            list.Insert(index + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(HubPartyScale), nameof(RegisterRule))));
            return list;
        }

        private static void RegisterRule()
        {
            try
            {
                // AddCategory is the static overload with three parameters; if none exists, First
                // throws and the catch below logs it.
                var add = typeof(RuleCatalog).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .First(m => m.Name == "AddCategory" && m.GetParameters().Length == 3);
                add.Invoke(null, new object[] { "RISKHUB_SCALE_CATEGORY", "RISKHUB_SCALE_SUBTITLE", new Color(0.42f, 0.66f, 0.95f) });
                var rule = new RuleDef("RiskHub.SimulatedPlayers", "RISKHUB_SCALE_RULE");
                Choice(rule, "Actual", 0, "RISKHUB_SCALE_ACTUAL_NAME", "RISKHUB_SCALE_ACTUAL_DESC");
                // Choice order is Actual at index 0, then the Counts in array order. For example,
                // n = 4 gives the choice "Players4" with tokens RISKHUB_SCALE_4_NAME and
                // RISKHUB_SCALE_DESC_4.
                foreach (int n in Counts) Choice(rule, "Players" + n, n, "RISKHUB_SCALE_" + n + "_NAME", "RISKHUB_SCALE_DESC_" + n);
                // Index 0 is the Actual choice, so by default the real group size applies.
                rule.defaultChoiceIndex = 0;
                rule.forceLobbyDisplay = true;
                AccessTools.Method(typeof(RuleCatalog), "AddRule").Invoke(null, new object[] { rule });
                Rule = rule;
            }
            catch (Exception ex) { Log("Gruppenskalierung konnte nicht registriert werden: " + ex); }
        }

        private static void Choice(RuleDef rule, string name, int value, string nameToken, string bodyToken)
        {
            var choice = rule.AddChoice(name, value, false);
            choice.tooltipNameToken = nameToken;
            choice.tooltipBodyToken = bodyToken;
            // Actual is shown in grey; the simulated counts use the same blue as the category.
            choice.tooltipNameColor = value == 0 ? new Color(0.75f, 0.75f, 0.75f) : new Color(0.42f, 0.66f, 0.95f);
            choice.availableInSinglePlayer = true;
            choice.availableInMultiPlayer = true;
            choice.onlyShowInGameBrowserIfNonDefault = true;
            // Non-default choices get a server tag such as "hubscale4"; Actual gets none.
            choice.serverTag = value == 0 ? null : "hubscale" + value;
            choice.sprite = Icon(value);
        }

        private static Sprite Icon(int n)
        {
            if (icons.TryGetValue(n, out Sprite sprite)) return sprite;
            string resource = "RiskHub.Scale.Count" + n + ".png";
            using (Stream stream = typeof(HubPartyScale).Assembly.GetManifestResourceStream(resource))
            {
                // A missing resource gives a null sprite and is not cached, so the next call tries
                // again.
                if (stream == null) return null;
                byte[] bytes = new byte[stream.Length];
                int read = 0;
                while (read < bytes.Length) read += stream.Read(bytes, read, bytes.Length - read);
                // The 2x2 size is only a placeholder; LoadImage resizes the texture to the PNG's
                // dimensions.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "RiskHub_Scale_" + n,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                ImageConversion.LoadImage(texture, bytes);
                // The rectangle uses the loaded size, so the sprite covers the whole image, with a
                // centred pivot and 100 pixels per unit.
                sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = "RiskHub_Scale_" + n;
                icons[n] = sprite;
                return sprite;
            }
        }

        private static void Tokens()
        {
            LanguageAPI.Add("RISKHUB_SCALE_CATEGORY", "Gruppenskalierung", "de");
            LanguageAPI.Add("RISKHUB_SCALE_CATEGORY", "Group Scaling", "en");
            LanguageAPI.Add("RISKHUB_SCALE_SUBTITLE", "Schwierigkeit wie mit einer größeren Gruppe", "de");
            LanguageAPI.Add("RISKHUB_SCALE_SUBTITLE", "Difficulty as if playing with a larger group", "en");
            LanguageAPI.Add("RISKHUB_SCALE_RULE", "Simulierte Spielerzahl", "de");
            LanguageAPI.Add("RISKHUB_SCALE_RULE", "Simulated Player Count", "en");
            LanguageAPI.Add("RISKHUB_SCALE_ACTUAL_NAME", "Echte Spielerzahl", "de");
            LanguageAPI.Add("RISKHUB_SCALE_ACTUAL_NAME", "Actual Player Count", "en");
            LanguageAPI.Add("RISKHUB_SCALE_ACTUAL_DESC", "Verwendet die normale Gruppengröße.", "de");
            LanguageAPI.Add("RISKHUB_SCALE_ACTUAL_DESC", "Uses the normal group size.", "en");
            // The keys built here must match those in RegisterRule: "_NAME" follows the number,
            // while "DESC_" comes before it.
            foreach (int n in Counts)
            {
                LanguageAPI.Add("RISKHUB_SCALE_" + n + "_NAME", "Wie " + n + " Spieler", "de");
                // n = 1 takes the singular "Player"; every other count takes "Players".
                LanguageAPI.Add("RISKHUB_SCALE_" + n + "_NAME", "As " + n + (n == 1 ? " Player" : " Players"), "en");
                LanguageAPI.Add("RISKHUB_SCALE_DESC_" + n, "Die Schwierigkeit wird mindestens für <style=cIsUtility>" + n + " Spieler</style> berechnet. Größere echte Gruppen behalten ihre normale Skalierung. Die Anzahl echter Spieler und die Beuteplatzierung bleiben gleich.", "de");
                LanguageAPI.Add("RISKHUB_SCALE_DESC_" + n, "Difficulty is calculated for at least <style=cIsUtility>" + n + (n == 1 ? " player" : " players") + "</style>. Larger real groups keep their normal scaling. Real player slots and loot placement stay the same.", "en");
            }
        }
    }
}
