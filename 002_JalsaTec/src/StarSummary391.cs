/*
 * Patches an external star-detail method with a transpiler that sets one loop bound to 29, and
 * adds a postfix that reorders the replicator window's tabs once it has initialised. Install looks
 * the target up by name and throws if it is absent, so a missing dependency fails loudly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;

namespace JalsaTec
{
    internal static class StarSummary391
    {
        internal static void Install(Harmony harmony)
        {
            var type = AccessTools.TypeByName("GalacticScale.PatchOnUIStarDetail");
            var method = type == null ? null : AccessTools.Method(type, "OnStarDataSet2");
            if (method == null) throw new InvalidOperationException("Astral 0.39.1: Galactic Scale star summary API unavailable");
            // The after list orders this transpiler behind patches registered under those Harmony
            // IDs.
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(StarSummary391), nameof(Widen)) { priority = Priority.Last, after = new[] { "ProjectGenesis.Compatibility.dsp.galactic-scale.2", "org.LoShin.GenesisBook" } });
        }
        internal static IEnumerable<CodeInstruction> Widen(IEnumerable<CodeInstruction> source)
        {
            var code = source.ToList();
            int patched = 0;
            // Matches a local load, then one of the constants 15, 21, 25 or 29, then clt, the
            // shape of an i < N loop test. The match is rewritten as a plain ldc.i4 with an int
            // operand, so the opcode and operand type agree whatever short form was matched.
            for (int i = 1; i + 1 < code.Count; i++)
                if ((code[i].LoadsConstant(15) || code[i].LoadsConstant(21) || code[i].LoadsConstant(25) || code[i].LoadsConstant(29)) && code[i - 1].IsLdloc() && code[i + 1].opcode == OpCodes.Clt) { code[i].opcode = OpCodes.Ldc_I4; code[i].operand = 29; patched++; }
            // Exactly one match is required; zero or several throw, so patching fails rather than
            // changing the wrong comparison.
            if (patched != 1) throw new InvalidOperationException("Astral star summary: expected one vein loop, found " + patched);
            return code;
        }
    }
    [HarmonyPatch(typeof(UIReplicatorWindow), "_OnInit")]
    internal static class ReplicatorOrder29
    {
        private static readonly System.Reflection.FieldInfo Index = AccessTools.Field(typeof(CommonAPI.Systems.UITabButton), "tabIndex");
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Sort(UIReplicatorWindow __instance) { Comfort34C.SortTabs(__instance, __instance.typeButton1, __instance.typeButton2); }
    }
}
