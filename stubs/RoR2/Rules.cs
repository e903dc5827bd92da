// Stand-in for the game's run rules: rule and choice definitions, the rule catalog, rule books and choice masks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class RuleCategoryDef
    {
        public string displayToken;
        public string subtitleToken;
        public Color color;
        public readonly List<RuleDef> children = new List<RuleDef>();
    }

    public class RuleDef
    {
        public readonly string globalName;
        public readonly string displayToken;
        public int globalIndex = -1;
        public RuleCategoryDef category;
        public readonly List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
        public int defaultChoiceIndex;
        public bool forceLobbyDisplay;
        public bool hideLobbyDisplay;

        public RuleDef(string globalName, string displayToken)
        {
            this.globalName = globalName;
            this.displayToken = displayToken;
        }

        public RuleChoiceDef AddChoice(string choiceName, object extraData = null, bool excludeByDefault = false)
        {
            var choice = new RuleChoiceDef
            {
                ruleDef = this,
                localName = choiceName,
                globalName = globalName + "." + choiceName,
                localIndex = choices.Count,
                extraData = extraData,
                excludeByDefault = excludeByDefault
            };
            choices.Add(choice);
            return choice;
        }
    }

    public class RuleChoiceDef
    {
        public RuleDef ruleDef;
        public string localName;
        public string globalName;
        public int localIndex;
        public int globalIndex = -1;
        public object extraData;
        public bool excludeByDefault;
        public bool availableInSinglePlayer = true;
        public bool availableInMultiPlayer = true;
        public bool onlyShowInGameBrowserIfNonDefault;
        public string serverTag;
        public string tooltipNameToken;
        public string tooltipBodyToken;
        public Color tooltipNameColor = Color.white;
        public Sprite sprite;
        public UnityEngine.AddressableAssets.AssetReferenceT<Sprite> spriteReference;
        public ArtifactIndex artifactIndex = ArtifactIndex.None;
        public DifficultyIndex difficultyIndex = DifficultyIndex.Invalid;
        public UnlockableDef requiredUnlockable;
    }

    public static class RuleCatalog
    {
        private static readonly List<RuleDef> allRuleDefs = new List<RuleDef>();
        private static readonly List<RuleChoiceDef> allChoicesDefs = new List<RuleChoiceDef>();
        private static readonly List<RuleCategoryDef> allCategoryDefs = new List<RuleCategoryDef>();
        private static readonly Dictionary<string, RuleDef> ruleDefsByGlobalName = new Dictionary<string, RuleDef>();
        private static bool initialized;

        public static int ruleCount => allRuleDefs.Count;
        public static int choiceCount => allChoicesDefs.Count;

        public static RuleDef GetRuleDef(int ruleDefIndex) => ruleDefIndex >= 0 && ruleDefIndex < allRuleDefs.Count ? allRuleDefs[ruleDefIndex] : null;
        public static RuleChoiceDef GetChoiceDef(int ruleChoiceDefIndex) => ruleChoiceDefIndex >= 0 && ruleChoiceDefIndex < allChoicesDefs.Count ? allChoicesDefs[ruleChoiceDefIndex] : null;
        public static RuleDef FindRuleDef(string ruleDefGlobalName) => ruleDefGlobalName != null && ruleDefsByGlobalName.TryGetValue(ruleDefGlobalName, out var rule) ? rule : null;

        private static RuleCategoryDef AddCategory(string displayToken, string subtitleToken, Color color)
        {
            var category = new RuleCategoryDef { displayToken = displayToken, subtitleToken = subtitleToken, color = color };
            allCategoryDefs.Add(category);
            return category;
        }

        private static void AddRule(RuleDef ruleDef)
        {
            if (ruleDefsByGlobalName.ContainsKey(ruleDef.globalName)) throw new ArgumentException("Rule already registered: " + ruleDef.globalName);
            if (allCategoryDefs.Count == 0) AddCategory("RULE_HEADER_MISC", null, Color.white);
            ruleDef.globalIndex = allRuleDefs.Count;
            ruleDef.category = allCategoryDefs[allCategoryDefs.Count - 1];
            ruleDef.category.children.Add(ruleDef);
            allRuleDefs.Add(ruleDef);
            ruleDefsByGlobalName[ruleDef.globalName] = ruleDef;
            foreach (var choice in ruleDef.choices)
            {
                choice.globalIndex = allChoicesDefs.Count;
                allChoicesDefs.Add(choice);
            }
        }

        // Runs once while the game loads. The last AddRule must stay outside any loop: a plug-in transpiler adds its own rule right after it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            if (initialized) return;
            AddCategory("RULE_HEADER_DIFFICULTY", null, new Color(0.9f, 0.3f, 0.3f));
            AddRule(DifficultyRule());
            AddCategory("RULE_HEADER_EXPANSIONS", null, new Color(0.4f, 0.7f, 0.9f));
            foreach (var expansion in Expansions()) AddRule(ExpansionRule(expansion));
            AddCategory("RULE_HEADER_ARTIFACTS", null, new Color(0.6f, 0.3f, 0.9f));
            for (int i = 0; i < ArtifactCatalog.artifactCount; i++) AddRule(ArtifactRule(ArtifactCatalog.GetArtifactDef((ArtifactIndex)i)));
            AddCategory("RULE_HEADER_MISC", null, new Color(0.6f, 0.6f, 0.6f));
            AddRule(KarmaRule());
            initialized = true;
        }

        private static RuleDef DifficultyRule()
        {
            var rule = new RuleDef("Difficulty", "RULE_NAME_DIFFICULTY");
            var defs = DifficultyCatalog.difficultyDefs;
            for (int i = 0; i < defs.Length; i++)
            {
                var def = defs[i];
                if (def == null) continue;
                var index = (DifficultyIndex)i;
                var choice = rule.AddChoice(index < DifficultyIndex.Count ? index.ToString() : def.nameToken, index);
                choice.difficultyIndex = index;
                choice.tooltipNameToken = def.nameToken;
                choice.tooltipBodyToken = def.descriptionToken;
                choice.tooltipNameColor = def.color;
                choice.sprite = def.GetIconSprite();
                choice.serverTag = def.serverTag;
                if (index == DifficultyIndex.Normal) rule.defaultChoiceIndex = choice.localIndex;
            }
            rule.forceLobbyDisplay = true;
            return rule;
        }

        private static List<ExpansionManagement.ExpansionDef> Expansions()
        {
            var expansions = new List<ExpansionManagement.ExpansionDef>();
            foreach (var survivor in SurvivorCatalog.orderedSurvivorDefs)
            {
                var expansion = survivor ? survivor.GetRequiredExpansion() : null;
                if (expansion && !expansions.Contains(expansion)) expansions.Add(expansion);
            }
            return expansions;
        }

        private static RuleDef ExpansionRule(ExpansionManagement.ExpansionDef expansion)
        {
            var rule = new RuleDef("Expansions." + expansion.name, expansion.nameToken);
            var on = rule.AddChoice("On", expansion);
            on.tooltipNameToken = expansion.nameToken;
            var off = rule.AddChoice("Off", expansion);
            off.tooltipNameToken = expansion.nameToken;
            expansion.enabledChoice = on;
            rule.defaultChoiceIndex = on.localIndex;
            return rule;
        }

        private static RuleDef ArtifactRule(ArtifactDef artifact)
        {
            var rule = new RuleDef("Artifacts." + artifact.cachedName, artifact.nameToken);
            var on = rule.AddChoice("On", artifact);
            on.artifactIndex = artifact.artifactIndex;
            on.tooltipNameToken = artifact.nameToken;
            on.tooltipBodyToken = artifact.descriptionToken;
            on.requiredUnlockable = artifact.unlockableDef;
            var off = rule.AddChoice("Off", artifact);
            off.tooltipNameToken = artifact.nameToken;
            off.tooltipBodyToken = artifact.descriptionToken;
            rule.defaultChoiceIndex = off.localIndex;
            return rule;
        }

        private static RuleDef KarmaRule()
        {
            var rule = new RuleDef("Karma.InitialLevel", "RULE_NAME_KARMA_INITIAL_LEVEL");
            var disabled = rule.AddChoice("KarmaDisabled", 0);
            disabled.tooltipNameToken = "RULE_KARMA_DISABLED_NAME";
            for (int level = 1; level <= 3; level++) rule.AddChoice("Karma" + level, level).tooltipNameToken = "RULE_KARMA_LEVEL_" + level + "_NAME";
            rule.defaultChoiceIndex = disabled.localIndex;
            return rule;
        }
    }

    // One choice per rule, kept as local choice indices and sized to the catalog on use.
    public class RuleBook
    {
        private readonly List<int> ruleValues = new List<int>();

        private void Fit()
        {
            while (ruleValues.Count < RuleCatalog.ruleCount) ruleValues.Add(RuleCatalog.GetRuleDef(ruleValues.Count).defaultChoiceIndex);
        }

        public RuleChoiceDef GetRuleChoice(int ruleIndex)
        {
            Fit();
            var rule = RuleCatalog.GetRuleDef(ruleIndex);
            return rule != null && ruleValues[ruleIndex] < rule.choices.Count ? rule.choices[ruleValues[ruleIndex]] : null;
        }

        public RuleChoiceDef GetRuleChoice(RuleDef ruleDef) => GetRuleChoice(ruleDef.globalIndex);

        public bool IsChoiceActive(RuleChoiceDef choiceDef) => choiceDef != null && GetRuleChoice(choiceDef.ruleDef) == choiceDef;

        public void ApplyChoice(RuleChoiceDef choiceDef)
        {
            Fit();
            ruleValues[choiceDef.ruleDef.globalIndex] = choiceDef.localIndex;
        }

        public void Copy(RuleBook src)
        {
            ruleValues.Clear();
            ruleValues.AddRange(src.ruleValues);
            Fit();
        }

        public DifficultyIndex FindDifficulty()
        {
            var rule = RuleCatalog.FindRuleDef("Difficulty");
            var choice = rule != null ? GetRuleChoice(rule) : null;
            return choice != null ? choice.difficultyIndex : DifficultyIndex.Invalid;
        }

        // No rule here turns single items or equipment off, so every catalog entry is in.
        public void GenerateItemMask(ItemMask dest)
        {
            // Unlike the game, which also leaves out items whose required expansion is switched
            // off in the rule book, this stub adds every non-null item definition whatever the
            // expansion rules say.
            dest.Clear();
            foreach (var item in ItemCatalog.allItemDefs)
                if (item) dest.Add(item.itemIndex);
        }

        public void GenerateEquipmentMask(EquipmentMask dest)
        {
            // As with items, the expansion rules are ignored here: every non-null equipment
            // definition goes in, while the game leaves out equipment whose expansion is disabled.
            dest.Clear();
            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
                if (EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i)) dest.Add((EquipmentIndex)i);
        }
    }

    // One flag per rule choice, by the choice's global index.
    public class RuleChoiceMask
    {
        private readonly List<bool> bits = new List<bool>();

        /// <summary>
        /// In this stub an index past the end reads as false and a write grows the list, unlike the
        /// game's mask, which is a bit array whose fixed length comes from the catalog's choice
        /// count.
        /// </summary>
        public bool this[int choiceIndex]
        {
            get => choiceIndex >= 0 && choiceIndex < bits.Count && bits[choiceIndex];
            set
            {
                while (bits.Count <= choiceIndex) bits.Add(false);
                bits[choiceIndex] = value;
            }
        }
    }
}
