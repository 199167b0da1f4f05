/*
 * Edits catalog data in place: one recipe gains an ingredient, two get fixed ingredient lists, one
 * item is renamed, and the solar sail lifetime techs are rebudgeted. ApplyCatalog then calls
 * rebuild and invalidate on other classes. SailLifetime43 spreads the upgrades so a capped
 * starting life plus all of them reaches 900 seconds, and Sync adjusts an existing save once to
 * match.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace JalsaTec
{
    internal static class Release43
    {
        internal static void ApplyCatalog()
        {
            RecipeProto processor = LDB.recipes.Select(9298);
            if (processor != null)
            {
                List<int> items = processor.Items.ToList();
                List<int> counts = processor.ItemCounts.ToList();
                // Checked first so repeated calls do not append Plugin.GeCircuit31 twice.
                if (!items.Contains(Plugin.GeCircuit31))
                {
                    items.Add(Plugin.GeCircuit31);
                    counts.Add(1);
                }
                processor.Items = items.ToArray();
                processor.ItemCounts = counts.ToArray();
            }
            RecipeProto advancedTitanium = LDB.recipes.Select(9370);
            if (advancedTitanium != null)
            {
                advancedTitanium.Items = new[] { 1106, 1116, 8352 };
                advancedTitanium.ItemCounts = new[] { 2, 2, 2 };
            }
            RecipeProto ray = LDB.recipes.Select(794);
            if (ray != null)
            {
                ray.Items = new[] { 8353, 1402 };
                ray.ItemCounts = new[] { 2, 1 };
            }
            ItemProto ceramic = LDB.items.Select(8351);
            if (ceramic != null)
            {
                AstralLocalization.Register("Nebulite Ceramic", "Nebulite Ceramic",
                    "Nebulite Ceramic", "Nebulite Ceramic");
                ceramic.Name = "Nebulite Ceramic";
                ceramic.RefreshTranslation();
            }
            SailLifetime43.Configure();
            RecipeUses11e.Rebuild();
            StatisticsRelations40.Invalidate();
            MachineRecipeTip42.Invalidate();
        }
    }
    internal static class SailLifetime43
    {
        /// <summary>
        /// Feature key written into a save after Sync adjusts it, so the adjustment happens at most
        /// once per save.
        /// </summary>
        private const int Migration = 1948430001;
        /// <summary>
        /// Tech ID to original and new unlock value, filled on the first Configure that finds
        /// freeMode.
        /// </summary>
        private static readonly Dictionary<int, double[]> Changes =
            new Dictionary<int, double[]>();
        /// <summary>
        /// Splits 900 minus baseline, never below zero, across weights in proportion, flooring each
        /// share and giving the remainder to the last. Baseline 200 with weights 1,1,1 gives 233,
        /// 233, 234. With zero total weight the last share takes everything.
        /// </summary>
        internal static double[] Budget(double baseline, double[] weights)
        {
            double available = System.Math.Max(0, 900 - baseline);
            double sum = weights.Sum();
            double[] result = weights.Select(w =>
                sum > 0 ? System.Math.Floor(available * w / sum) : 0).ToArray();
            if (result.Length > 0)
                result[result.Length - 1] += available - result.Sum();
            return result;
        }
        internal static void Configure()
        {
            if (Configs.freeMode == null)
                return;
            // Computed only once because the loop below overwrites UnlockValues, and a later pass
            // would read the new values as weights.
            if (Changes.Count == 0)
            {
                // Techs 2920 and 2921 plus up to three others with unlock function 12, lowest
                // level first and then lowest ID; missing techs are dropped.
                IEnumerable<TechProto> additional = LDB.techs
                    .dataArray.Where(t => t.ID != 2920 && t.ID != 2921
                        && (t.UnlockFunctions ?? new int[0]).Contains(12))
                    .OrderBy(t => t.Level).ThenBy(t => t.ID).Take(3);
                TechProto[] techs = new[] {
                    LDB.techs.Select(2920), LDB.techs.Select(2921)
                }.Concat(additional).Where(t => t != null).ToArray();
                double[] baseline = techs.Select(t =>
                    t.UnlockValues[System.Array.IndexOf(t.UnlockFunctions, 12)]).ToArray();
                // The base lifetime is capped at 300 before budgeting, so these upgrades bring the
                // total to 900 seconds.
                double[] totals = Budget(System.Math.Min(300, Configs.freeMode.solarSailLife), baseline);
                for (int i = 0; i < techs.Length; i++)
                    Changes[techs[i].ID] = new[] { baseline[i], totals[i] };
            }
            foreach (KeyValuePair<int, double[]> entry in Changes)
            {
                TechProto tech = LDB.techs.Select(entry.Key);
                if (tech == null)
                    continue;
                int index = System.Array.IndexOf(tech.UnlockFunctions, 12);
                tech.UnlockValues[index] = entry.Value[1];
                string text = "Increase Solar Sail lifetime by " + entry.Value[1].ToString(
                    "0", System.Globalization.CultureInfo.InvariantCulture)
                    + " seconds. Early upgrades target 15 minutes total; later upgrades remain available.";
                AstralLocalization.Register(text, text, text, text);
                tech.Desc = tech.Conclusion = text;
                tech.RefreshTranslation();
            }
        }
        internal static void Sync(GameHistoryData h)
        {
            // Skipped on clients and for saves already carrying the migration key.
            if (h == null || DifficultyNetwork29B.IsClient || h.HasFeatureKey(Migration))
                return;
            // Extra lifetime owed for upgrades already researched: new minus original value for
            // each unlocked tech.
            double added = Changes.Where(p => h.TechUnlocked(p.Key))
                .Sum(p => p.Value[1] - p.Value[0]);
            // Swaps the uncapped base for the capped one, adds the owed extra, and never drops
            // below the capped base. Base 180 and stored 240 with one tech raised from 60 to 150
            // gives 240 - 180 + 180 + 90 = 330.
            h.solarSailLife = (float)System.Math.Max(
                System.Math.Min(300, Configs.freeMode.solarSailLife),
                h.solarSailLife - Configs.freeMode.solarSailLife
                    + System.Math.Min(300, Configs.freeMode.solarSailLife) + added);
            h.RegFeatureKey(Migration);
        }
    }
}
