// Stand-in for the content mod GenesisBook (plugin org.LoShin.GenesisBook 3.2.3); not the real
// mod. It holds what the plugin in 002_JalsaTec reads of it: its tabs, its nine lab matrices, its
// Harmony patches and the ProjectGenesis members looked up by name. Its items, recipes and techs
// come from the base catalog (stubs/Game/data), not from here.
using BepInEx;
using CommonAPI.Systems;
using HarmonyLib;
using ProjectGenesis.Patches;

namespace ProjectGenesis
{
    [BepInPlugin(Guid, "GenesisBook", "3.2.3")]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool")]
    [BepInDependency("dsp.common-api.CommonAPI")]
    [BepInDependency("Gnimaerd.DSP.plugin.MoreMegaStructure", BepInDependency.DependencyFlags.SoftDependency)]
    public class GenesisBookPlugin : BaseUnityPlugin
    {
        public const string Guid = "org.LoShin.GenesisBook";

        public void Awake()
        {
            TabSystem.RegisterTab(Guid + ":" + Guid + "Tab2", new TabData("Chemical", "Icons/Tech/1121"));
            TabSystem.RegisterTab(Guid + ":" + Guid + "Tab3", new TabData("Defense", "Icons/Tech/1601"));
            ResearchLabPatches.SetMatrices();
            var harmony = new Harmony(Guid);
            ResearchLabPatches.Install(harmony);
            AddVeinPatches.Install(harmony);
            FastStartOptionPatches.Install(harmony);
            Compatibility.MoreMegaStructure.Install();
            xiaoye97.LDBTool.PostAddDataAction += PlanetFocusPatches.WorkOutCosts;
            Logger.LogInfo("GenesisBook 3.2.3 | tabs, 9 lab matrices and patches installed");
        }
    }
}
