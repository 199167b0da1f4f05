// Stand-in for the BepInEx mod loader's Chainloader and PluginInfo (not the real BepInEx): the
// table of loaded plugins by GUID. The host's plugin loader fills it.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }
}
