// Stand-in for the optional mod AssemblerVerticalConstruction (plugin
// lltcggie.DSP.plugin.AssemblerVerticalConstruction); not the real mod. It holds what the plugin in
// 002_JalsaTec reads and writes of it: AssemblerPatches.ModelSettingDict, the stacking setting of
// each building by item ID, which the mod fills for the game's assemblers when it loads.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace AssemblerVerticalConstruction
{
    [BepInPlugin("lltcggie.DSP.plugin.AssemblerVerticalConstruction", "AssemblerVerticalConstruction", "1.0.0")]
    public class AssemblerVerticalConstructionPlugin : BaseUnityPlugin
    {
        public void Awake()
        {
            AssemblerPatches.AddGameAssemblers();
        }
    }

    /// <summary>How a building stacks: the buildings it stacks with, whether each is turned, the
    /// offset of one level over the one below, ports on upper levels and the height table.</summary>
    public class ModelSetting
    {
        public List<int> multiLevelAlternativeIds;
        public List<bool> multiLevelAlternativeYawTransposes;
        public Vector3 lapJoint;
        public bool multiLevelAllowPortsOrSlots;
        public int[] multiLevelMaxBuildCount;
    }

    public static class AssemblerPatches
    {
        public static readonly Dictionary<int, ModelSetting> ModelSettingDict = new Dictionary<int, ModelSetting>();

        /// <summary>The game's assembler families (assemblers, smelters, refinery, collider): each
        /// member stacks with the others of its family.</summary>
        public static void AddGameAssemblers()
        {
            foreach (int[] family in new[] { new[] { 2303, 2304, 2305 }, new[] { 2302, 2315 }, new[] { 2308 }, new[] { 2310 } })
            {
                foreach (int id in family)
                {
                    ModelSettingDict[id] = new ModelSetting
                    {
                        multiLevelAlternativeIds = new List<int>(family),
                        multiLevelAlternativeYawTransposes = new List<bool>(new bool[family.Length]),
                        lapJoint = new Vector3(0, 4, 0),
                        multiLevelAllowPortsOrSlots = false,
                        multiLevelMaxBuildCount = new[] { 2, 3, 4, 5, 6, 7, 8 }
                    };
                }
            }
        }
    }
}
