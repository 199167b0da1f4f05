// Stand-in for the galaxy-generator mod GalacticScale (plugin dsp.galactic-scale.2); not the real
// mod. Written from what the plugin in 002_JalsaTec looks up by name: its settings, its stars and
// planets, its vein generation and its planet and star detail panels. Its own Harmony patches put
// it into the game stand-in's new-game chain and detail panels.
using System.Linq;
using BepInEx;
using HarmonyLib;

namespace GalacticScale
{
    [BepInPlugin(Guid, "GalacticScale", "2.0.0")]
    public class GalacticScalePlugin : BaseUnityPlugin
    {
        public const string Guid = "dsp.galactic-scale.2";
        internal static BepInEx.Logging.ManualLogSource Log;

        public void Awake()
        {
            Log = Logger;
            GS2.Config = new GS2MainSettings(System.IO.Path.Combine(Paths.ConfigPath, "GalacticScale", "Preferences.cfg"));
            GS2.Config.Init();
            var harmony = new Harmony(Guid);
            harmony.Patch(AccessTools.Method(typeof(UniverseGen), "CreateGalaxy"), postfix: new HarmonyMethod(typeof(GS2), nameof(GS2.GalaxyCreated)));
            // The game's vein generators give way to GalacticScale's (each PlanetAlgorithm that declares
            // GenerateVeins).
            foreach (var type in typeof(PlanetAlgorithm).Assembly.GetTypes().Where(t => typeof(PlanetAlgorithm).IsAssignableFrom(t)))
            {
                var generate = AccessTools.DeclaredMethod(type, "GenerateVeins");
                if (generate != null)
                    harmony.Patch(generate, prefix: new HarmonyMethod(typeof(VeinAlgorithms), nameof(VeinAlgorithms.GenerateVeins)));
            }
            harmony.Patch(AccessTools.Method(typeof(PlanetModelingManager), "LoadingPlanetFactoryMain"), postfix: new HarmonyMethod(typeof(GS2), nameof(GS2.PlanetLoaded)));
            harmony.Patch(AccessTools.Method(typeof(UIPlanetDetail), "OnPlanetDataSet"), prefix: new HarmonyMethod(typeof(PatchOnUIPlanetDetail), nameof(PatchOnUIPlanetDetail.OnPlanetDataSet7Prefix)));
            harmony.Patch(AccessTools.Method(typeof(UIStarDetail), "OnStarDataSet"), prefix: new HarmonyMethod(typeof(PatchOnUIStarDetail), nameof(PatchOnUIStarDetail.OnStarDataSet2)));
            Logger.LogInfo("GalacticScale 2 | generator=" + GS2.Config.Generator + " | settings: " + string.Join("; ", GS2.Config.Page()));
        }
    }
}
