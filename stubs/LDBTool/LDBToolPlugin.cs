// Stand-in for the LDBTool library's plugin entry (not the real LDBTool): it makes the library a
// plugin under its GUID, as in a player's install, so that the plugins that depend on it load.
using BepInEx;

namespace xiaoye97
{
    [BepInPlugin("me.xiaoye97.plugin.Dyson.LDBTool", "LDBTool", "3.0.1")]
    public class LDBToolPlugin : BaseUnityPlugin
    {
    }
}
