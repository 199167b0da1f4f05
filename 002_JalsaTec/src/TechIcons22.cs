/*
 * Replaces the icons of listed techs with PNG files from the plugin. Names maps tech IDs to file
 * names, several IDs sharing one file. Apply loads each sprite once, caches it by tech ID and
 * writes it into TechProto's private _iconSprite field; ApplyCatalog does this for every tech, and
 * postfixes on Preload and Preload2 repeat it as protos load.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;

namespace JalsaTec
{
    [HarmonyPatch]
    internal static class TechIcons22
    {
        internal static readonly Dictionary<int, string> Names = new Dictionary<int,string>{
        {1980,"tech-mineralogia.png"},{1981,"tech-industria.png"},{1982,"tech-equipamiento.png"},{1983,"tech-optica.png"},
        {1984,"tech-electronica.png"},{1985,"tech-ciencia.png"},{1986,"tech-materiales-eficientes.png"},{1987,"tech-precision.png"},
        {1976,"tech-mineralogia.png"},{1977,"tech-electronica.png"},{1978,"tech-masa-energia.png"},{1979,"tech-optica.png"},
        {1970,"tech-optica.png"},{1971,"tech-industria.png"},{1972,"tech-materiales-eficientes.png"},{1973,"tech-mineralogia.png"},
        {1974,"tech-electronica.png"},{1975,"tech-industria.png"},
        {1964,"tech-ciencia.png"},
        {1992,"tech-optica.png"},{1991,"tech-convergencia-multicolor.png"},{1993,"tech-materiales-eficientes.png"},
        {1994,"tech-materiales-estelares.png"},{1995,"tech-industria.png"},{1996,"tech-orbital.png"},
        {1997,"tech-mineralogia.png"},{1988,"tech-precision.png"},{1998,"tech-confinamiento.png"},{1999,"tech-equipamiento.png"},
        {1989,"tech-sintesis-universal.png"},{1965,"tech-electronica.png"},{1966,"tech-masa-energia.png"},
        {1967,"tech-megaestructuras.png"},{1968,"tech-optica.png"},{1969,"tech-confinamiento.png"},
        {2920,"tech-vida-velas-1.png"},{2921,"tech-vida-velas-2.png"}
        };

        /// <summary>
        /// Keyed by tech ID, so a file shared by several techs is loaded once per tech.
        /// </summary>
        private static readonly Dictionary<int, Sprite> Cache = new Dictionary<int, Sprite>();
        /// <summary>
        /// Tech IDs already warned about, so a failing icon logs once.
        /// </summary>
        private static readonly HashSet<int> Warned = new HashSet<int>();
        private static readonly System.Reflection.FieldInfo SpriteField = AccessTools.Field(typeof(TechProto), "_iconSprite");

        internal static void Apply(TechProto tech)
        {
            if (tech == null) return;
            string file;
            if (!Names.TryGetValue(tech.ID, out file)) return;
            try
            {
                Sprite sprite;
                // Only successful loads are cached, so a failed tech is retried on the next call.
                if (!Cache.TryGetValue(tech.ID, out sprite)) { sprite = Plugin.LoadIconPng(file); Cache.Add(tech.ID, sprite); }
                SpriteField.SetValue(tech, sprite);
            }
            catch (System.Exception ex) { if (Warned.Add(tech.ID)) Debug.LogWarning("JOSE22 icono de investigación " + tech.ID + ": " + ex.Message); }
        }

        internal static void ApplyCatalog()
        {
            foreach (TechProto tech in LDB.techs.dataArray) Apply(tech);
        }

        /// <summary>
        /// Lowest priority makes these postfixes run after other postfixes on the same method, so
        /// the icon set here is the one kept.
        /// </summary>
        [HarmonyPatch(typeof(TechProto), "Preload")] [HarmonyPostfix] [HarmonyPriority(Priority.Last)]
        private static void AfterPreload(TechProto __instance) { Apply(__instance); }
        [HarmonyPatch(typeof(TechProto), "Preload2")] [HarmonyPostfix] [HarmonyPriority(Priority.Last)]
        private static void AfterPreload2(TechProto __instance) { Apply(__instance); }
    }
}
