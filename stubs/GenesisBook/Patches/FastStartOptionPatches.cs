// Stand-in for GenesisBook's fast-start option (not the real mod): a new game in fast-start mode
// begins with the techs researched that need only the first matrix.
using System.Linq;
using HarmonyLib;

namespace ProjectGenesis.Patches
{
    public static class FastStartOptionPatches
    {
        public static void Install(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(GameData), "SetForNewGame"), postfix: new HarmonyMethod(typeof(FastStartOptionPatches), nameof(SetForNewGame)));
        }

        public static void SetForNewGame(GameData __instance)
        {
            if (!__instance.gameDesc.isFastStartMode)
                return;
            foreach (TechProto tech in LDB.techs.dataArray)
            {
                if (tech.Items != null && tech.Items.Length > 0 && tech.Items.All(id => id == 6001))
                    __instance.history.UnlockTech(tech.ID);
            }
        }
    }

    /// <summary>GenesisBook's planet focus: the power cost it has worked out per model.</summary>
    public static class PlanetFocusPatches
    {
        public static readonly System.Collections.Generic.Dictionary<int, long> ModelPowerCosts = new System.Collections.Generic.Dictionary<int, long>();

        /// <summary>After the data load: each model's work power, as GenesisBook's own figure for it.</summary>
        public static void WorkOutCosts()
        {
            foreach (ModelProto model in LDB.models.dataArray)
                if (model.prefabDesc != null && model.prefabDesc.workEnergyPerTick > 0)
                    ModelPowerCosts[model.ID] = model.prefabDesc.workEnergyPerTick;
        }
    }
}
