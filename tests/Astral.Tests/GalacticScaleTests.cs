using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace Astral.Tests
{
    /// <summary>The plugin's parts for the optional galaxy generator GalacticScale: with the mod (child
    /// hosts started with --with GalacticScale) and without it (the shared game).</summary>
    [Collection("game")]
    public class GalacticScaleTests
    {
        readonly GameFixture game;

        public GalacticScaleTests(GameFixture game) => this.game = game;

        /// <summary>Starts a host with the mod, its preferences file holding the given lines.</summary>
        static string StartWithMod(string[] preferences, params string[] commands)
        {
            string run = GameFixture.NewRunDir();
            Directory.CreateDirectory(Path.Combine(run, "BepInEx", "config", "GalacticScale"));
            File.WriteAllLines(Path.Combine(run, "BepInEx", "config", "GalacticScale", "Preferences.cfg"), preferences);
            var (code, output) = GameFixture.RunHost("--with GalacticScale --run \"" + run + "\"", commands.Append("quit").ToArray());
            Assert.Equal(0, code);
            Assert.Contains("patches installed", output);
            return output;
        }

        [Fact]
        public void VeinLabelsAddEightOptionsOnceNextToTheModsOwn()
        {
            string output = StartWithMod(new[] { "veinTip23=false" });
            string settings = output.Split('\n').Single(l => l.Contains("GalacticScale 2 | generator=GS2 | settings:"));
            foreach (string name in new[] { "Nebulite", "Aurite", "Horizonite", "Neutronite", "Germanite", "Zirconite", "Magma", "Mercury" })
                Assert.Single(Regex.Matches(settings, "Show " + name + " Vein Labels"));
            Assert.Contains("Show Oil Vein Labels = True; Show Nebulite Vein Labels = True; Show Aurite Vein Labels = True; Show Horizonite Vein Labels = False", settings);
        }

        [Fact]
        public void WithoutTheModNothingOfItIsPatched()
        {
            Assert.Null(AccessTools.TypeByName("GalacticScale.GS2"));
            Assert.DoesNotContain("ASTRAL29E GEO | installed", game.Log.ToString());
            var owners = Harmony.GetAllPatchedMethods().Where(m => m.DeclaringType.Namespace == "GalacticScale");
            Assert.Empty(owners);
        }
    }
}
