using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace Astral.Tests
{
    /// <summary>The plugin's parts for the optional galaxy generator GalacticScale: with the mod (child
    /// hosts started with --with GalacticScale and its preferences file) and without it (the shared
    /// game).</summary>
    [Collection("game")]
    public class GalacticScaleTests
    {
        readonly GameFixture game;

        public GalacticScaleTests(GameFixture game) => this.game = game;

        /// <summary>Starts a host with the mod, its saved preferences holding the given lines, runs the
        /// commands and returns the output.</summary>
        static string WithMod(string preferences, params string[] commands)
        {
            string run = GameFixture.NewRunDir(), dir = Path.Combine(run, "BepInEx", "config", "GalacticScale");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Preferences.cfg"), preferences.Replace(' ', '\n'));
            var (code, output) = GameFixture.RunHost("--with GalacticScale --run \"" + run + "\"", commands.Append("quit").ToArray());
            Assert.Equal(0, code);
            Assert.Contains("ASTRAL READY", output);
            Assert.DoesNotContain("command failed", output);
            return output;
        }

        [Fact]
        public void GenerationAddsTheTargetVeinsToTheSettingsAndToTheThemeArrays()
        {
            string gs2 = WithMod("", "galaxy 1234", "start", "key F9");
            Assert.Contains("ASTRAL29E GEO | configured planet=101 name=Star 1 1 vein=21 groups=1", gs2);
            Assert.Contains("ASTRAL29E GEO | configured planet=101 name=Star 1 1 vein=22 groups=1", gs2);
            Assert.Contains("ASTRAL29E GEO | generated planet=101 nodes 21:16 22:16", gs2);
            Assert.Matches("star 1 planet 101 Star 1 1 expected 21,22 \\| 21 nodes=50 \\| 22 nodes=50", gs2);
            Assert.Contains("star 1 planet 102 Star 1 2 expected 21,22,25 | physical data not loaded/generated", gs2);
            // The vanilla generator places the theme arrays' groups: 21 and 22 only where the arrays grew.
            string vanilla = WithMod("Generator=Vanilla", "galaxy 1234", "start");
            Assert.DoesNotContain("configured planet", vanilla);
            Assert.Matches("generated planet=101 nodes 21:[1-9]\\d* 22:[1-9]", vanilla);
        }

        [Fact]
        public void VeinLabelsAddEightOptionsOnceAndFollowTheSavedPreferences()
        {
            string output = WithMod("veinTip22=false veinTip23=false", "galaxy 1234", "start");
            string settings = output.Split('\n').Single(l => l.Contains("GalacticScale 2 | generator=GS2 | settings:"));
            foreach (string name in new[] { "Nebulite", "Aurite", "Horizonite", "Neutronite", "Germanite", "Zirconite", "Magma", "Mercury" })
                Assert.Single(Regex.Matches(settings, "Show " + name + " Vein Labels"));
            Assert.Contains("Show Nebulite Vein Labels = True; Show Aurite Vein Labels = False; Show Horizonite Vein Labels = False; Show Neutronite", settings);
            string labels = output.Split('\n').Single(l => l.Contains("GS2 vein labels | planet=101"));
            Assert.Contains(", Nebulite", labels);
            Assert.DoesNotContain("Aurite", labels);
        }

        [Fact]
        public void TheVanillaGeneratorWithoutGalacticScaleStarsGeneratesSpecialVeinsSafely()
        {
            string output = WithMod("Generator=Vanilla", "galaxy 1234", "start");
            Assert.DoesNotContain("GS2 binary", output);
            Assert.Contains("game: seed=1234", output);
        }

        [Fact]
        public void AGalaxyWithoutABlackHoleOffersStartAnywayWhichStartsIt()
        {
            string output = WithMod("", "galaxy 3 6", "start", "box", "box 2", "game");
            Assert.Contains("start refused: Astral: Galactic Scale configuration", output);
            Assert.Contains("message box: Astral: Galactic Scale configuration [Back|Start anyway]", output);
            Assert.Contains("clicked Start anyway", output);
            Assert.Contains("game: seed=3 stars=6", output);
        }

        [Fact]
        public void ForceRareComesFromTheSettingsAndBinaryCompanionsCountForStarTypes()
        {
            string output = WithMod("ForceRare=true", "galaxy 1234", "start", "key F9");
            Assert.Contains("star 1 planet 102 Star 1 2 expected 21,22,23,24,25,26,27,28", output);
            // Star 64, a white dwarf, has a black-hole companion: its solid planets may hold Horizonite.
            Assert.Contains("GS2 binary | Star 64 (WhiteDwarf) + Star 64 B (BlackHole)", output);
            Assert.Matches("star 64 planet 64\\d\\d Star 64 \\d expected [\\d,]*23", output);
        }

        [Fact]
        public void WithoutTheModTheGameIsLeftAsItIs()
        {
            Assert.Null(AccessTools.TypeByName("GalacticScale.GS2"));
            Assert.Empty(Harmony.GetAllPatchedMethods().Where(m => m.DeclaringType.Namespace == "GalacticScale"));
            string shown = game.Run("galaxy 3 6", "start", "box 1", "galaxy 4242", "start");
            Assert.Contains("Choose another seed before starting", shown);
            Assert.Contains("game: seed=4242", shown);
            Assert.DoesNotContain("ASTRAL29E GEO", shown);
        }
    }
}
