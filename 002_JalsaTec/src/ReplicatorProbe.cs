/*
 * After each replicator icon refresh, passes the window to Plugin's probe. An exception is
 * reported through Plugin.Fail under "UI" rather than being thrown.
 */
using System;
using HarmonyLib;
namespace JalsaTec
{
    [HarmonyPatch(typeof(UIReplicatorWindow), "RefreshRecipeIcons")]
    internal static class ReplicatorProbe
    {
        [HarmonyPostfix]
        private static void Postfix(UIReplicatorWindow __instance)
        {
            try { if (Plugin.Instance != null) Plugin.Instance.Probe(__instance); }
            catch (Exception ex) { Plugin.Instance.Fail("UI", ex); }
        }
    }
}
