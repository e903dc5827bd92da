// Stand-in for Risk of Options: the mod settings registry (per-mod option collections with categories) and its language table.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.Containers;
using RiskOfOptions.Lib;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        // OptLoc reaches this field, its indexers and Category.NameToken by reflection.
        public static readonly ModIndexedOptionCollection OptionCollection = new ModIndexedOptionCollection();

        public static void SetModIcon(UnityEngine.Sprite iconSprite, string modGuid, string modName) => OptionCollection.GetOrAdd(modGuid, modName).Icon = iconSprite;

        public static void SetModDescriptionToken(string descriptionToken, string modGuid, string modName) => OptionCollection.GetOrAdd(modGuid, modName).DescriptionToken = descriptionToken;

        /// <summary>
        /// This stub only has the overloads that are given the mod's GUID and name. Risk of Options
        /// also has overloads that work these out from the calling assembly.
        /// </summary>
        public static void AddOption(BaseOption option, string modGuid, string modName)
        {
            option.SetOwner(modGuid, modName);
            Category category = OptionCollection.GetOrAdd(modGuid, modName).GetOrAdd(option.Category);
            category.Options.Add(option);
            LanguageApi.AddDefault(category.NameToken, category.Name);
            LanguageApi.AddDefault(option.GetNameToken(), option.Name);
            LanguageApi.AddDefault(option.GetDescriptionToken(), option.Description);
        }

        internal static string Token(params string[] parts) => string.Join(".", parts).ToUpperInvariant().Replace(' ', '_');
    }
}

namespace RiskOfOptions.Containers
{
    public class ModIndexedOptionCollection
    {
        private readonly Dictionary<string, OptionCollection> mods = new Dictionary<string, OptionCollection>();

        public OptionCollection this[string modGuid] => mods[modGuid];

        internal OptionCollection GetOrAdd(string modGuid, string modName)
        {
            if (!mods.TryGetValue(modGuid, out var mod)) mods[modGuid] = mod = new OptionCollection(modGuid, modName);
            return mod;
        }
    }

    public class OptionCollection
    {
        private readonly Dictionary<string, Category> categories = new Dictionary<string, Category>();

        public OptionCollection(string modGuid, string modName) { ModGuid = modGuid; ModName = modName; }
        public string ModGuid { get; }
        public string ModName { get; }
        public string DescriptionToken { get; set; }
        public UnityEngine.Sprite Icon { get; set; }
        public Category this[string categoryName] => categories[categoryName];
        public IEnumerable<Category> Categories => categories.Values;

        internal Category GetOrAdd(string categoryName)
        {
            if (!categories.TryGetValue(categoryName, out var category))
                categories[categoryName] = category = new Category(categoryName, ModSettingsManager.Token(ModGuid, categoryName, "CATEGORY_NAME"));
            return category;
        }
    }

    public class Category
    {
        public Category(string name, string nameToken) { Name = name; NameToken = nameToken; }
        public string Name { get; }
        public string NameToken { get; }
        public List<BaseOption> Options { get; } = new List<BaseOption>();
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public string ModGuid { get; private set; }
        public string ModName { get; private set; }
        public abstract string Category { get; }
        public abstract string Name { get; }
        public abstract string Description { get; }
        protected abstract string OptionTypeName { get; }

        internal void SetOwner(string modGuid, string modName) { ModGuid = modGuid; ModName = modName; }
        public string GetNameToken() => ModSettingsManager.Token(ModGuid, Category, Name, OptionTypeName, "NAME");
        public string GetDescriptionToken() => ModSettingsManager.Token(ModGuid, Category, Name, OptionTypeName, "DESCRIPTION");
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) { ConfigEntry = configEntry; }
        public ConfigEntry<bool> ConfigEntry { get; }
        public bool Value { get => ConfigEntry.Value; set => ConfigEntry.Value = value; }
        public override string Category => ConfigEntry.Definition.Section;
        public override string Name => ConfigEntry.Definition.Key;
        public override string Description => ConfigEntry.Description.Description;
        protected override string OptionTypeName => "CHECKBOX";
    }
}

namespace RiskOfOptions.Lib
{
    public static class LanguageApi
    {
        // Token → text shown in the settings menu; OptLoc writes into it by reflection.
        public static readonly Dictionary<string, string> LanguageEntries = new Dictionary<string, string>();

        internal static void AddDefault(string token, string text)
        {
            if (!LanguageEntries.ContainsKey(token)) LanguageEntries[token] = text ?? "";
        }
    }
}
