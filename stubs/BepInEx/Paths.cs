// Stand-in for the BepInEx mod loader's Paths class (not the real BepInEx): the folders of a
// mod-loader install, set by the host (stubs/GameHost) when it lays out its run folder.
namespace BepInEx
{
    public static class Paths
    {
        public static string PluginPath { get; set; }

        /// <summary>BepInEx/config: where each plugin's GUID.cfg lives.</summary>
        public static string ConfigPath { get; set; }
    }
}
