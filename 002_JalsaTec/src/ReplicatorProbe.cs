using X = System.Exception;
using HarmonyLib;
namespace JalsaTec
{
    [HarmonyPatch(typeof(UIReplicatorWindow), "RefreshRecipeIcons")]
    internal static class ReplicatorProbe
    {
        [HarmonyPostfix]
        private static void Postfix(UIReplicatorWindow __instance)
        {
            // Errors go to the plugin's failure report instead of breaking the window's icon
            // refresh.
            try { if (Plugin.Instance != null) Plugin.Instance.Probe(__instance); }
            catch (X ex) { Plugin.Instance.Fail("UI", ex); }
        }
    }
}
