/*
 * Raises energy costs of stellar stations that are not collectors by a quarter, adds fuel lines to
 * two item descriptions, and patches two techs to page 0. Install attaches a postfix to trip cost,
 * a transpiler to the local tick, and a prefix to the tech page getter. The transpiler routes
 * specific energy constants through LocalEnergy and IdleEnergy, which take the station as a second
 * argument.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace JalsaTec
{
    internal static class Release42
    {
        internal static long IncreasedCost(long value)
        {
            // Adds a quarter with integer division: 1000 becomes 1250, 3 stays 3. Zero and
            // negative values pass unchanged, and overflow throws instead of wrapping.
            return value <= 0L ? value : checked(value + value / 4L);
        }

        private static void Trip(StationComponent __instance, ref long __result)
        {
            if (__instance.isStellar && !__instance.isCollector) __result = IncreasedCost(__result);
        }

        private static double LocalEnergy(double value, StationComponent station)
        {
            return station.isStellar && !station.isCollector ? value * 1.25d : value;
        }

        private static long IdleEnergy(long value, StationComponent station)
        {
            return station.isStellar && !station.isCollector ? IncreasedCost(value) : value;
        }

        /// <summary>
        /// After each 20000.0 or 800000.0 constant, pushes the station and calls LocalEnergy, which
        /// replaces the constant with its scaled value. For a 1000 constant followed by conv.i8 and
        /// sub, the call is placed after the conversion so the long passes through IdleEnergy
        /// before subtraction. The index skips the inserted instructions so they are not matched
        /// again.
        /// </summary>
        internal static IEnumerable<CodeInstruction> LocalCost(IEnumerable<CodeInstruction> input)
        {
            var code = input.ToList();
            int energy = 0, idle = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].opcode == OpCodes.Ldc_R8 && ((double)code[i].operand == 20000d || (double)code[i].operand == 800000d))
                { code.InsertRange(i + 1, new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Release42), "LocalEnergy")) }); energy++; i += 2; }
                else if (code[i].LoadsConstant(1000L) && i + 2 < code.Count && code[i + 1].opcode == OpCodes.Conv_I8 && code[i + 2].opcode == OpCodes.Sub)
                { code.InsertRange(i + 2, new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Release42), "IdleEnergy")) }); idle++; i += 3; }
            }
            // Exactly four energy sites and one idle site are expected; any other count throws so
            // the method is not left partly patched.
            if (energy != 4 || idle != 1) throw new System.InvalidOperationException("Astral ILS: unexpected local energy layout " + energy + "/" + idle);
            return code;
        }

        internal static void FuelDescriptions()
        {
            int[] fuels = { Plugin.Magma29B, Plugin.PetroCrystal29 };
            foreach (int id in fuels)
            {
                ItemProto item = LDB.items.Select(id); if (item == null) continue;
                string sentence = id == Plugin.Magma29B ? "Thermal fuel: 4.5 MJ. Cannot fuel Icarus." : "Combustible petroleum crystal: 4.5 MJ.";
                // The sentence is appended only once, and the combined text is registered with the
                // same string for every language.
                if (!(item.Description ?? "").Contains(sentence)) item.Description = RegisterLocalizedFuel(item.Description + "\n" + sentence);
                item.RefreshTranslation();
                // Adds fields 2 and 3 to the description fields without duplicating existing ones.
                item.DescFields = (item.DescFields ?? new int[0]).Concat(new[] { 2, 3 }).Distinct().ToArray();
            }
        }
        private static string RegisterLocalizedFuel(string text)
        {
            AstralLocalization.Register(text, text, text, text);
            return text;
        }

        internal static void Install(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(StationComponent), "CalcTripEnergyCost"),
                postfix: new HarmonyMethod(typeof(Release42), "Trip"));
            h.Patch(AccessTools.Method(typeof(StationComponent), "InternalTickLocal"),
                transpiler: new HarmonyMethod(typeof(Release42), "LocalCost"));
            MachineRecipeTip42.Install(h);
            MatrixVisuals42.Install(h);
            h.Patch(AccessTools.PropertyGetter(typeof(TechProto), "page"),
                prefix: new HarmonyMethod(typeof(ReplicatorPage424), "Page"));
        }
    }

    internal static class ReplicatorPage424
    {
        internal static bool Page(TechProto __instance, ref int __result)
        {
            // Only techs 2930 and 2931 are forced to page 0 with the original getter skipped;
            // every other tech runs it normally.
            if (__instance.ID != 2930 && __instance.ID != 2931) return true;
            __result = 0; return false;
        }
    }
}
