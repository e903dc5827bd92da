// Stand-in for R2API: network-compatibility attribute, custom difficulties, language tokens and the stat-coefficient hook.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace R2API.Utils
{
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion) { CompatibilityLevel = compatibility; VersionStrictness = versionStrictness; }
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
    }
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }
}

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public class StatHookEventArgs
        {
            // Added to the multipliers: 0.5 makes ×1.5, -0.25 makes ×0.75.
            public float healthMultAdd;
            public float regenMultAdd;
        }

        private static readonly ManualLogSource log = Logger.CreateLogSource("R2API.RecalculateStats");
        private static StatHookEventHandler handlers;
        private static bool hooked;

        // The first subscriber hooks the game's stat calculation, as R2API does.
        public static event StatHookEventHandler GetStatCoefficients
        {
            add
            {
                if (!hooked)
                {
                    hooked = true;
                    new Harmony("com.bepis.r2api.recalculatestats").Patch(AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)),
                        postfix: new HarmonyMethod(typeof(RecalculateStatsAPI), nameof(AfterRecalculateStats)));
                }
                handlers += value;
            }
            remove => handlers -= value;
        }

        private static void AfterRecalculateStats(CharacterBody __instance)
        {
            if (handlers == null) return;
            var args = new StatHookEventArgs();
            foreach (StatHookEventHandler handler in handlers.GetInvocationList())
            {
                try { handler(__instance, args); }
                catch (Exception e) { log.LogError(e); }
            }
            // The summed coefficients scale the finished maxHealth and regen here, after the
            // game's whole calculation has run; R2API builds them into RecalculateStats itself, so
            // in R2API they take effect before the later steps of the game's formula.
            __instance.maxHealth *= 1f + args.healthMultAdd;
            __instance.regen *= 1f + args.regenMultAdd;
        }
    }

    public static class DifficultyAPI
    {
        public static readonly Dictionary<DifficultyIndex, DifficultyDef> difficultyDefinitions = new Dictionary<DifficultyIndex, DifficultyDef>();

        // Appended to the game's catalog, so GetDifficultyDef and the Difficulty rule find it.
        public static DifficultyIndex AddDifficulty(DifficultyDef difficultyDef)
        {
            var defs = DifficultyCatalog.difficultyDefs;
            var index = (DifficultyIndex)defs.Length;
            Array.Resize(ref defs, defs.Length + 1);
            defs[(int)index] = difficultyDef;
            DifficultyCatalog.difficultyDefs = defs;
            difficultyDefinitions[index] = difficultyDef;
            return index;
        }
    }

    public static class LanguageAPI
    {
        // Texts for every language; a language's own texts win over them.
        private static readonly Dictionary<string, string> generic = new Dictionary<string, string>();
        private static readonly Dictionary<string, Dictionary<string, string>> byLanguage = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static bool hooked;

        public static void Add(string key, string value)
        {
            Hook();
            generic[key] = value;
        }

        public static void Add(string key, string value, string language)
        {
            Hook();
            if (!byLanguage.TryGetValue(language, out var table)) byLanguage[language] = table = new Dictionary<string, string>();
            table[key] = value;
        }

        // R2API's texts win over the game's own for the tokens it knows.
        private static void Hook()
        {
            if (hooked) return;
            hooked = true;
            new Harmony("com.bepis.r2api.language").Patch(AccessTools.Method(typeof(Language), nameof(Language.GetLocalizedStringByToken)),
                postfix: new HarmonyMethod(typeof(LanguageAPI), nameof(AfterLookup)));
        }

        private static void AfterLookup(Language __instance, string __0, ref string __result)
        {
            if (__0 == null) return;
            if (byLanguage.TryGetValue(__instance.name, out var table) && table.TryGetValue(__0, out string text)) __result = text;
            else if (generic.TryGetValue(__0, out text)) __result = text;
        }
    }
}
