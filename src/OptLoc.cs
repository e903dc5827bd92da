/*
 * Switches the texts of Risk of Options settings between German and English by writing into that
 * library's language table through reflection. Token, Add and Category collect German and English
 * text per language token, and the first collected token subscribes Apply to language changes.
 * Apply picks English for any non-empty language name not starting with "de" and copies each
 * entry's chosen text into the table in list order, so a later entry for the same token wins.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace RiskHub
{
    /// <summary>
    /// Die Einstellungen im Risk of Options-Menü auf englisch, wenn das Spiel
    /// nicht auf deutsch läuft.
    /// </summary>
    internal static class OptLoc
    {
        private struct Entry { public string Token, De, En; }
        private static readonly List<Entry> entries = new List<Entry>();
        private static bool hooked;

        public static bool English
        {
            get
            {
                string lang = RoR2.Language.currentLanguageName;
                // A null or empty language name counts as German.
                return !string.IsNullOrEmpty(lang) && !lang.StartsWith("de", StringComparison.OrdinalIgnoreCase);
            }
        }

        private static string Call(object target, string method)
        {
            // Looks up a parameterless instance method, public or not; a missing method or a
            // non-string result gives null.
            MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            return m == null ? null : m.Invoke(target, null) as string;
        }

        public static void Token(string token, string de, string en)
        {
            // Options whose token could not be read are dropped here.
            if (string.IsNullOrEmpty(token))
                return;
            entries.Add(new Entry { Token = token, De = de, En = en });
            Hook();
        }

        public static void Add(object option, string nameDe, string nameEn, string descDe, string descEn)
        {
            try
            {
                Token(Call(option, "GetNameToken"), nameDe, nameEn);
                // If reading the name token throws, the description token is not read either; the
                // exception is logged.
                Token(Call(option, "GetDescriptionToken"), descDe, descEn);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[OptLoc] " + e.Message);
            }
        }

        public static void Category(string guid, string category, string de, string en)
        {
            try
            {
                Type msm = Type.GetType("RiskOfOptions.ModSettingsManager, RiskOfOptions");
                FieldInfo optionCollection = msm.GetField("OptionCollection", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                object collection = optionCollection.GetValue(null);
                // Walks OptionCollection[guid][category] through the indexers, then reads the
                // category's name token; any step that fails ends in an exception that is logged.
                object modCollection = collection.GetType().GetMethod("get_Item", new Type[] { typeof(string) }).Invoke(collection, new object[] { guid });
                object cat = modCollection.GetType().GetMethod("get_Item", new Type[] { typeof(string) }).Invoke(modCollection, new object[] { category });
                string token = Call(cat, "get_NameToken");
                Token(token, de, en);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[OptLoc] category " + category + ": " + e.Message);
            }
        }

        private static void Hook()
        {
            if (!hooked)
            {
                hooked = true;
                RoR2.Language.onCurrentLanguageChanged += Apply;
            }
        }

        /// <summary>
        /// Runs on each language change; entries added since then take effect only when Apply is
        /// called directly or the language changes again.
        /// </summary>
        public static void Apply()
        {
            try
            {
                Type api = Type.GetType("RiskOfOptions.Lib.LanguageApi, RiskOfOptions");
                // Without Risk of Options loaded, Apply does nothing.
                if (api == null)
                    return;
                FieldInfo entriesField = api.GetField("LanguageEntries", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                System.Collections.IDictionary dict = entriesField != null ? entriesField.GetValue(null) as System.Collections.IDictionary : null;
                if (dict == null)
                    return;
                bool en = English;
                foreach (Entry e in entries)
                {
                    string text = en ? e.En : e.De;
                    // A null text leaves any existing table value for that token untouched.
                    if (text != null)
                        dict[e.Token] = text;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[OptLoc] " + e.Message);
            }
        }
    }
}
