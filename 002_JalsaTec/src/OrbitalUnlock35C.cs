/*
 * Patches GameHistoryData.NotifyTechUnlock with a postfix that passes the history to
 * Plugin.MirrorOrbit35C when the unlocked tech ID is 1996.
 */
using HarmonyLib;
namespace JalsaTec
{
    internal static class OrbitalUnlock35C
    {
        internal static void Install(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(GameHistoryData), "NotifyTechUnlock"), postfix: new HarmonyMethod(typeof(OrbitalUnlock35C), nameof(Unlocked)));
        }
        private static void Unlocked(GameHistoryData __instance, int __0)
        {
            if (__0 == 1996) Plugin.MirrorOrbit35C(__instance);
        }
    }
}
