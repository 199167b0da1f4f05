using System;

namespace Astral.GenesisBridge
{
    /// <summary>
    /// The runtime bridge that the patcher (Loader.Finish) loads from BepInEx/plugins before the
    /// plugins start. The plugin's Awake requires Active to read true when GenesisBook 3.2.3 is
    /// loaded, and WorldResources29B then patches this assembly's AddVeinPatches instead of
    /// GenesisBook's.
    /// </summary>
    public static class BridgeBootstrap
    {
        /// <summary>Read by name (GetField) from the plugin; true once Finish has run.</summary>
        public static bool Active;

        public static void Finish()
        {
            Active = true;
            Console.WriteLine("[Info   :Astral Bridge] Astral 36A: runtime Genesis bridge active");
        }
    }
}
