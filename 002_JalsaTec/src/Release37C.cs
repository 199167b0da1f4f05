/*
 * Gates recipes that Plugin.IsStellarRocket37C flags and StellarOriginals37C maps until tech 1967
 * and the mapped recipe are unlocked, in both RecipeUnlocked and assembler SetRecipe. It also runs
 * Plugin.SyncRelease37C after three specific tech unlocks. Nothing applies until Install is
 * called.
 */
using HarmonyLib;

namespace JalsaTec
{
    internal static class Release37C
    {
        /// <summary>
        /// Set while SyncRelease37C runs so that a NotifyTechUnlock raised during it does not start
        /// a nested sync; finally clears it even if the sync throws.
        /// </summary>
        private static bool mirroring;

        internal static void Install(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(GameHistoryData), nameof(GameHistoryData.NotifyTechUnlock)),
                postfix: new HarmonyMethod(typeof(Release37C), nameof(Unlocked)));
            h.Patch(AccessTools.Method(typeof(GameHistoryData), nameof(GameHistoryData.RecipeUnlocked)),
                postfix: new HarmonyMethod(typeof(Release37C), nameof(RocketAllowed)));
            h.Patch(AccessTools.Method(typeof(AssemblerComponent), nameof(AssemblerComponent.SetRecipe)),
                prefix: new HarmonyMethod(typeof(Release37C), nameof(BeforeSet)));
        }

        private static void Unlocked(GameHistoryData __instance, int __0)
        {
            if (!mirroring && (__0 == 1988 || __0 == 1203 || __0 == 1987))
            {
                try
                {
                    mirroring = true;
                    Plugin.SyncRelease37C(__instance);
                }
                finally
                {
                    mirroring = false;
                }
            }
        }

        /// <summary>
        /// Recipes with no StellarOriginals37C entry are always available; mapped ones need a
        /// history with tech 1967 and the mapped recipe unlocked.
        /// </summary>
        internal static bool RocketAvailable(GameHistoryData history, int id)
        {
            return !Plugin.StellarOriginals37C.TryGetValue(id, out int original)
                || (history != null && history.TechUnlocked(1967) && history.RecipeUnlocked(original));
        }

        /// <summary>
        /// Only narrows the result: false is never turned into true.
        /// </summary>
        private static void RocketAllowed(GameHistoryData __instance, int __0, ref bool __result)
        {
            if (__result && Plugin.IsStellarRocket37C(__0))
                __result = RocketAvailable(__instance, __0);
        }

        /// <summary>
        /// Returning false skips SetRecipe, so a gated recipe is not assigned.
        /// </summary>
        private static bool BeforeSet(int __0)
        {
            return !Plugin.IsStellarRocket37C(__0) || RocketAvailable(GameMain.history, __0);
        }
    }
}
