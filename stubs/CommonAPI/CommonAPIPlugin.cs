// Stand-in for the CommonAPI library's plugin entry (not the real CommonAPI): the library as a
// plugin under its GUID; its Awake installs the tab buttons' patch on the game's windows.
using BepInEx;
using HarmonyLib;

namespace CommonAPI
{
    [BepInPlugin("dsp.common-api.CommonAPI", "CommonAPI", "1.6.5")]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool")]
    public class CommonAPIPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            Patches.TabButtonPatch.Install(new Harmony("dsp.common-api.CommonAPI"));
        }
    }
}
