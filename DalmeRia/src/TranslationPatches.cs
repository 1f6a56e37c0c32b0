/*
 * Harmony patches that feed this mod's translation strings into the game's Localization.
 * GetTranslations loads the English dictionary from BrivovelTranslator and swaps in the requested
 * language's dictionary when one exists. AddTranslations then adds each pair as a word. This
 * happens after the start screen GUI is set up and before Localization.SetupLanguage and LoadCSV
 * run.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace DalmeRia
{
    [HarmonyPatch]
    internal static class TranslationPatches
    {
        /// <summary>
        /// Language names are compared ignoring case. Null is returned when the English dictionary
        /// is null and no dictionary for another requested language was found.
        /// </summary>
        private static Dictionary<string, string> GetTranslations(string language)
        {
            Dictionary<string, string> translations = BrivovelTranslator.getLanguage("English");
            if (!string.Equals(language, "English", System.StringComparison.OrdinalIgnoreCase))
            {
                Dictionary<string, string> dictionary = BrivovelTranslator.getLanguage(language);
                if (dictionary != null)
                    translations = dictionary;
                else
                    Debug.Log($"LorviRia: Did not find translation file for '{language}', loading English");
            }
            return translations;
        }

        /// <summary>
        /// Adds to the given instance when one is passed, otherwise to the global
        /// Localization.instance. A null dictionary only logs a warning.
        /// </summary>
        private static void AddTranslations(Dictionary<string, string> translations, Localization localizationInstance = null)
        {
            if (translations == null)
            {
                Debug.LogWarning("LorviRia: No translation file found!");
                return;
            }
            if (localizationInstance != null)
            {
                foreach (KeyValuePair<string, string> pair in translations)
                    localizationInstance.AddWord(pair.Key, pair.Value);
                return;
            }
            foreach (KeyValuePair<string, string> pair in translations)
                Localization.instance.AddWord(pair.Key, pair.Value);
        }

        [HarmonyPatch(typeof(FejdStartup), "SetupGui")]
        private class FejdStartup_SetupGUI
        {
            /// <summary>
            /// Uses the global instance and its currently selected language.
            /// </summary>
            private static void Postfix()
            {
                string selectedLanguage = Localization.instance.GetSelectedLanguage();
                Dictionary<string, string> translations = GetTranslations(selectedLanguage);
                AddTranslations(translations, null);
            }
        }

        /// <summary>
        /// Priority 800 is Harmony's VeryHigh, so this prefix runs ahead of lower-priority prefixes
        /// on the same method. The words are added before the original method body runs.
        /// </summary>
        [HarmonyPriority(800)]
        [HarmonyPatch(typeof(Localization), "SetupLanguage")]
        private class Translation_SetupLanguage
        {
            private static void Prefix(Localization __instance, string language)
            {
                Dictionary<string, string> translations = GetTranslations(language);
                AddTranslations(translations, __instance);
            }
        }

        [HarmonyPriority(800)]
        [HarmonyPatch(typeof(Localization), "LoadCSV")]
        private class Translation_LoadCSV
        {
            private static void Prefix(Localization __instance, string language)
            {
                Dictionary<string, string> translations = GetTranslations(language);
                AddTranslations(translations, __instance);
            }
        }
    }
}
