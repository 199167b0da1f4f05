/*
 * Stops the milestone UI from drawing or refreshing connector lines for milestones listed in
 * MatrixMilestones410.Owned, and hides those line objects. Lines for other milestones run the
 * game's own code unchanged.
 */
using HarmonyLib;
using UnityEngine;
namespace JalsaTec
{
    internal static class MatrixMilestoneLines4512
    {
        internal static bool IsAstralLine(int id) { return MatrixMilestones410.Owned.ContainsKey(id); }
        internal static void Install(Harmony h)
        {
            // The baked connector set owns finite Icarus/Dyson id ranges. Unknown
            // custom lines return false before DSP can instantiate a fixed slot.
            h.Patch(AccessTools.Method(typeof(UIMilestoneLine), "SetLine"), prefix: new HarmonyMethod(typeof(MatrixMilestoneLines4512), "BeforeSetLine"));
            h.Patch(AccessTools.Method(typeof(UIMilestoneLine), "Refresh"), prefix: new HarmonyMethod(typeof(MatrixMilestoneLines4512), "BeforeRefresh"));
        }
        private static bool BeforeSetLine(UIMilestoneLine __instance, int __0, ref int ___milestoneId)
        {
            // Ids not in the owned set go on to the original SetLine.
            if (!IsAstralLine(__0)) return true;
            // The id is stored so that BeforeRefresh will recognise this line later.
            ___milestoneId = __0;
            __instance.gameObject.SetActive(false);
            Plugin.UiInfo4512("ASTRAL milestone line: omitted native decoration for custom milestone " + __0 + " (no baked line sprite); item, tooltip and unlock remain native.");
            return false;
        }
        /// <summary>
        /// Returning false skips the original Refresh for owned milestones.
        /// </summary>
        private static bool BeforeRefresh(int ___milestoneId) { return !IsAstralLine(___milestoneId); }
    }
}
