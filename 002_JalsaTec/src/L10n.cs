using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MellatiaLocalization
{
    /// <summary>
    /// The mod's texts are written in English. L10n shows them in the player's language from
    /// tables keyed by the English text, filled from GenesisBook's JSON translations, and adds
    /// Spanish to the game's translation. A text with no entry is shown as it is written.
    /// </summary>
    internal static class L10n
    {
        internal const int ChineseLCID = 2052;
        internal const int SpanishLCID = 3082;
        private const string GenesisGuid = "org.LoShin.GenesisBook";

        /// <summary>
        /// Translation key to English text, for keys that are not English themselves.
        /// </summary>
        private static readonly Dictionary<string, string> english = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> chinese = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> spanish = new Dictionary<string, string>();
        private static bool genesisInstalled;

        /// <summary>
        /// English text in the current language; null stays null.
        /// </summary>
        internal static string Text(string text)
        {
            int language = Localization.CurrentLanguageLCID;
            Dictionary<string, string> table = language == ChineseLCID ? chinese : language == SpanishLCID ? spanish : null;
            return text != null && table != null && table.TryGetValue(text, out string translated) ? translated : text;
        }

        /// <summary>
        /// The English text of a translation key. The mod's own keys are English already, so an
        /// unknown key is returned as it is.
        /// </summary>
        internal static string English(string key)
        {
            TryInstallGenesisJson();
            return key != null && english.TryGetValue(key, out string text) ? text : key;
        }

        /// <summary>
        /// The Chinese text for English text, or the English text when there is none. It reads the
        /// translation files first, so it works from the first line of Awake.
        /// </summary>
        internal static string Chinese(string en)
        {
            TryInstallGenesisJson();
            return en != null && chinese.TryGetValue(en, out string text) ? text : en;
        }

        /// <summary>
        /// Called every frame. Once GenesisBook is loaded, every .json file in its plugin folder is
        /// read once: an array of entries, each a translation key with its texts ("en", "zh",
        /// "es"). A key with no "en" text is English itself.
        /// </summary>
        internal static void TryInstallGenesisJson()
        {
            if (genesisInstalled) return;
            if (!Chainloader.PluginInfos.TryGetValue(GenesisGuid, out BepInEx.PluginInfo genesis) || genesis.Instance == null) return;
            genesisInstalled = true;
            string folder = Path.GetDirectoryName(genesis.Instance.GetType().Assembly.Location);
            foreach (string path in Directory.GetFiles(folder, "*.json"))
            {
                Entry[] entries;
                using (var stream = File.OpenRead(path)) entries = (Entry[])new DataContractJsonSerializer(typeof(Entry[])).ReadObject(stream);
                foreach (Entry entry in entries)
                {
                    string en = entry.en ?? entry.key;
                    if (entry.en != null) english[entry.key] = entry.en;
                    if (entry.zh != null) chinese[en] = entry.zh;
                    if (entry.es != null) spanish[en] = entry.es;
                }
            }
        }

        [DataContract] private sealed class Entry { [DataMember] public string key; [DataMember] public string en; [DataMember] public string zh; [DataMember] public string es; }

        /// <summary>
        /// While the language is Spanish, the game's Translate gives the Spanish text of a key when
        /// there is one. The patch is made with the plugin's Harmony, so UnpatchSelf removes it.
        /// </summary>
        internal static void InstallSpanish(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Localization), "Translate", new[] { typeof(string) }),
                postfix: new HarmonyMethod(typeof(L10n), nameof(SpanishTranslation)));
        }

        private static void SpanishTranslation(string __0, ref string __result)
        {
            if (Localization.CurrentLanguageLCID == SpanishLCID && __0 != null && spanish.TryGetValue(English(__0), out string text)) __result = text;
        }

        /// <summary>
        /// Gives a main-menu text the menu's current font at the given size, so it follows a change
        /// of language before its text is set.
        /// </summary>
        internal static void ConfigureMenuText(Text text, Font font, int size)
        {
            text.font = font;
            text.fontSize = size;
        }
    }
}
