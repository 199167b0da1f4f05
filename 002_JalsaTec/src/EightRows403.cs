/*
 * Enlarges the replicator's recipe grid to 8 rows of 17 columns and moves catalog entries that lie
 * past row eight into free cells of the same category. A transpiler on _OnCreate resizes the
 * window's three recipe arrays. Postfixes on _OnInit and _OnOpen hide the "IX" label.
 * NormalizeCatalog builds a move plan with Plan and then writes the new GridIndex values into both
 * recipes and items.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace JalsaTec
{
    internal static class EightRows403
    {
        /// <summary>
        /// Together these give 136 slots, which replaces the window's array length of 120.
        /// </summary>
        internal const int Rows = 8, Columns = 17;
        internal static void Install(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(UIReplicatorWindow), "_OnCreate"), transpiler: new HarmonyMethod(typeof(EightRows403).GetMethod("Capacity", BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.Last });
            foreach (var method in new[] { "_OnInit", "_OnOpen" }) h.Patch(AccessTools.Method(typeof(UIReplicatorWindow), method), postfix: new HarmonyMethod(typeof(EightRows403).GetMethod("Layout", BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.Last });
        }
        internal static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Capacity(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> source)
        {
            var code = source.ToList(); int patched = 0;
            // This matches a load of 120, then newarr, then a store into one of the three named
            // recipe-array fields of UIReplicatorWindow.
            for (int i = 0; i + 2 < code.Count; i++)
                if (code[i].LoadsConstant(120) && code[i+1].opcode == OpCodes.Newarr && code[i+2].opcode == OpCodes.Stfld && code[i+2].operand is FieldInfo f && f.DeclaringType == typeof(UIReplicatorWindow) && new[] { "recipeIndexArray", "recipeStateArray", "recipeProtoArray" }.Contains(f.Name)) { code[i].opcode = OpCodes.Ldc_I4; code[i].operand = Rows * Columns; patched++; }
            // The patch fails loudly unless exactly three allocations are rewritten. A partial
            // resize would leave the arrays with different lengths.
            if (patched != 3) throw new InvalidOperationException("Astral replicator: expected three recipe-array allocations, found " + patched);
            return code;
        }
        private static void Layout(UIReplicatorWindow __instance)
        {
            foreach (var text in __instance.recipeGroup.GetComponentsInChildren<Text>(true))
                if (text.text.Trim() == "IX") text.gameObject.SetActive(false);
        }

        internal static System.Collections.Generic.Dictionary<int, int> Plan(System.Collections.Generic.IEnumerable<int> source)
        {
            // A grid index encodes category*1000 + row*100 + column, so 2905 is category 2, row 9,
            // column 5. Distinct gives a shared index one move.
            var grids = source.Where(Plugin.CatalogGrid21a).Distinct().ToArray();
            // The first eight row-major cells of each category remain bit-for-bit stable.
            var occupied = new System.Collections.Generic.HashSet<int>(grids.Where(g => ((g % 1000) / 100) <= 8));
            var result = new System.Collections.Generic.Dictionary<int, int>();
            // Cells past row eight are processed in ascending order, so the same catalog always
            // yields the same plan.
            foreach (int grid in grids.Where(g => ((g % 1000) / 100) > 8).OrderBy(g => g))
            {
                int category = grid / 1000;
                // This scans the category row by row. For 2905, it picks the first free cell from
                // 2101 to 2817. It yields 0 when all 136 cells are taken.
                int replacement = (from row in Enumerable.Range(1, Rows) from col in Enumerable.Range(1, Columns) select category * 1000 + row * 100 + col).FirstOrDefault(g => !occupied.Contains(g));
                // Plan only builds a map, so throwing here leaves every GridIndex unchanged.
                if (replacement == 0) throw new InvalidOperationException("Astral: category " + category + " does not fit eight rows; no entries were moved or hidden");
                result[grid] = replacement; occupied.Add(replacement);
            }
            return result;
        }
        internal static void NormalizeCatalog()
        {
            var recipes = LDB.recipes.dataArray.Where(r => !Plugin.RetiredRecipes.Contains(r.ID)).ToArray();
            var items = LDB.items.dataArray.Where(i => !Plugin.RetiredItems.Contains(i.ID)).ToArray();
            var plan = Plan(recipes.Select(r => r.GridIndex).Concat(items.Select(i => i.GridIndex)));
            // A recipe and an item that share one old index are moved to the same new cell.
            foreach (var recipe in recipes) if (plan.TryGetValue(recipe.GridIndex, out int g)) recipe.GridIndex = g;
            foreach (var item in items) if (plan.TryGetValue(item.GridIndex, out int g)) item.GridIndex = g;
            if (plan.Count > 0) UnityEngine.Debug.Log("ASTRAL403 CATALOG | relocated ninth-row cells=" + plan.Count + " into eight rows");
        }
    }
}
