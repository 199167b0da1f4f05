// Stand-in for GenesisBook's compatibility with the MoreMegaStructure mod (not the real mod):
// with that mod loaded, FastAssembleItems maps each item to the recipe that makes it from the
// single input 9500, filled once the game's data is loaded.
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace ProjectGenesis.Compatibility
{
    public static class MoreMegaStructure
    {
        public static readonly Dictionary<int, int> FastAssembleItems = new Dictionary<int, int>();

        public static void Install()
        {
            if (!Chainloader.PluginInfos.ContainsKey("Gnimaerd.DSP.plugin.MoreMegaStructure"))
                return;
            new Harmony("ProjectGenesis.Compatibility.Gnimaerd.DSP.plugin.MoreMegaStructure").Patch(AccessTools.Method(typeof(VFPreload), "InvokeOnLoadWorkEnded"), postfix: new HarmonyMethod(typeof(MoreMegaStructure), nameof(Fill)));
        }

        private static void Fill()
        {
            foreach (RecipeProto recipe in LDB.recipes.dataArray)
            {
                if (recipe.Items != null && recipe.Items.Length == 1 && recipe.Items[0] == 9500 && recipe.Results != null && recipe.Results.Length == 1)
                    FastAssembleItems[recipe.Results[0]] = recipe.ID;
            }
        }
    }
}
