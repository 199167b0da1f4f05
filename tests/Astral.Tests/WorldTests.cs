/*
 * Checks world generation and resources by running commands such as galaxy, start, veins and
 * miners on the shared host and reading the printed lines. It cross-checks the plugin's own
 * placement rules by calling them through GameFixture.Call. Only the old-save test starts separate
 * runs: first without patchers, then with them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace Astral.Tests
{
    /// <summary>World generation and resources: vein types 25-28, generated planets, physical veins,
    /// fluid deposits, vein colours, the detail windows, mining and the Dyson sphere.</summary>
    [Collection("game")]
    public class WorldTests
    {
        readonly GameFixture game;

        public WorldTests(GameFixture game) => this.game = game;

        /// <summary>
        /// Returns the first output line whose trimmed text starts with the prefix; First throws
        /// when none matches, which fails the test.
        /// </summary>
        static string Row(string shown, string start) => shown.Split('\n').First(l => l.TrimStart().StartsWith(start));

        [Fact]
        public void VeinTypes25To28AreRegisteredAndTheGamesVeinTablesHoldThem()
        {
            string shown = game.Run("galaxy 4242", "start", "veintypes");
            Assert.Contains("vein 25 Germanite: item 8360, icon astral-vein-25 (sprite), models 101x3", shown);
            Assert.Contains("vein 26 Zirconite: item 8361, icon astral-vein-26 (sprite), models 101x3", shown);
            Assert.Contains("vein 27 Magma: item 8368, icon astral-vein-27 (sprite), models 119x1", shown);
            Assert.Contains("vein 28 Mercury: item 8367, icon astral-vein-28 (sprite), models 119x1", shown);
            Assert.Matches("vein tables: 29 entries;.* 25: item 8360 models 101x3; 26: item 8361 models 101x3; 27: item 8368 models 119x1; 28: item 8367 models 119x1", shown);
        }

        [Fact]
        public void GeneratedPlanetsGetTheirDepositsOnThePickedPlanetsTheSameForOneSeed()
        {
            string first = game.Run("galaxy 4242", "start", "survey", "veins 401", "veins 203");
            // Reads the live galaxy left by the run above; only planets with loaded data are
            // compared.
            var galaxy = GameMain.galaxy;
            var planets = galaxy.stars.SelectMany(s => s.planets).Where(p => p.data != null).ToArray();
            // Collects the ids of planets whose survey line holds a token such as 25x6; the word
            // boundaries keep 25x6 from matching 125x6 or 25x60.
            int[] with(string vein) => Regex.Matches(first, @"planet (\d+) \(.*: .*\b" + vein + @"\b").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            // The plugin's theme check, called by reflection, must pick exactly the planets the
            // survey lists with six Germanite nodes.
            Assert.Equal(planets.Where(p => (bool)GameFixture.Call("JalsaTec.Germanium403", "FromTheme", p)).Select(p => p.id), with("25x6"));
            Assert.Equal((int[])GameFixture.Call("JalsaTec.Zirconite441", "Targets", galaxy), with("26x6"));
            Assert.DoesNotContain(with("26x6"), id => galaxy.PlanetById(id).star.id == 1);
            Assert.Equal(planets.Where(p => p.type == EPlanetType.Vocano).Select(p => p.id), with("27x1").Where(id => galaxy.PlanetById(id).type == EPlanetType.Vocano));
            // Each fluid vein, type 27 or above, on planet 203 must hold exactly the amount the
            // plugin computes from the planet seed, vein type and vein id.
            foreach (VeinData fluid in galaxy.PlanetById(203).data.veinPool.Where(v => (int)v.type >= 27))
                Assert.Equal(GameFixture.Call("JalsaTec.WorldChecks37D", "FluidAmount", galaxy.PlanetById(203).seed, (int)fluid.type, fluid.id), fluid.amount);
            foreach (string shownPlanet in new[] { first, game.Run("veins 502") })
                Assert.True(float.Parse(Regex.Match(Row(shownPlanet, "vein 25:"), "nearest other type ([0-9.]+)").Groups[1].Value) >= 2f);
            // Six Zirconite nodes of 40000 each give the 240000 total in one group.
            Assert.Contains("vein 26: 6 nodes, 1 groups, amount 240000 [40000]", Row(first, "vein 26:"));
            string second = game.Run("galaxy 4242", "start", "survey", "veins 401", "veins 203");
            // The same seed started again must print identical output from the game seed line
            // onward, so placement repeats exactly.
            Assert.Equal(first.Substring(first.IndexOf("game: seed")), second.Substring(second.IndexOf("game: seed")));
        }

        [Fact]
        public void PhysicalVeinsGetTheirItemAndModelsOnTheSurfaceAndAnEmptyFactoryGetsItsMissingDeposits()
        {
            string shown = game.Run("galaxy 4242", "start", "planet 102", "veins 102", "planet 102", "veins 102");
            Assert.Contains("ASTRAL29F GEO physical | planet=102 nodes=8 factory=False", shown);
            Assert.Matches(@"vein 25: 6 nodes, 3 groups, .* item 8360, models 101-103, .* off surface 0,", shown);
            Assert.Matches(@"vein 27: 1 nodes, .* item 8368, models 119-119, .* off surface 0,", shown);
            Assert.Contains("ASTRAL29G GEO repaired empty factory | planet=102 type=21 nodes=8", shown);
            // Eight nodes of 60000 each make the 480000 the repair gives vein 21; visiting planet
            // 102 twice checks it repairs once.
            Assert.Matches(@"vein 21: 8 nodes, 1 groups, amount 480000 \[60000\], item 8250, models 101-103, .* off surface 0,", shown);
            Assert.Single(Regex.Matches(shown, "repaired empty factory \\| planet=102 type=21 "));
        }

        [Fact]
        public void VeinColoursComeFromTheBridgesAddVeinPatches()
        {
            string shown = game.Run("galaxy 4242", "start", "veins 102", "veins 101");
            Assert.Contains("state 0xFFAD57F0", Row(shown, "vein 25:"));
            Assert.Contains("state 0x7,", Row(shown, "vein 27:"));
            Assert.Contains("state 0x7,", Row(shown, "vein 28:"));
            Assert.Contains("state 0x15,", Row(shown, "vein 21:"));
            // The bridge's copy of the colour method must carry the ColorRef prefix, while
            // GetPatchInfo returning null shows the dependency's own method is not patched at all.
            MethodInfo bridge = AccessTools.Method(AccessTools.TypeByName("Astral.GenesisBridge.AddVeinPatches"), "RefVeinDataToAnimDataState");
            MethodInfo genesis = AccessTools.Method(AccessTools.TypeByName("ProjectGenesis.Patches.AddVeinPatches"), "RefVeinDataToAnimDataState");
            Assert.Contains(Harmony.GetPatchInfo(bridge).Prefixes, p => p.PatchMethod.Name == "ColorRef");
            Assert.Null(Harmony.GetPatchInfo(genesis));
        }

        [Fact]
        public void DetailWindowsListTheNewDepositsFluidsAsRatesAndTheGeologyCaption()
        {
            string shown = game.Run("galaxy 4242", "start", "detail planet 102", "detail star 1");
            Assert.Contains("astral-geology: Germanite · Magma · Mercury", shown);
            Assert.Contains("astral-geology: Germanite · Magma\n", game.Run("detail planet 304"));
            Assert.Matches(@"resource-text: Germanite  \d+\n", shown);
            Assert.Matches(@"resource-text: Magma  6\.0000/s", shown);
            Assert.Matches(@"resource-text: Mercury  6\.0000/s", shown);
            // Germanite appears once in the planet view and once in the star view.
            Assert.Equal(2, Regex.Matches(shown, "resource-text: Germanite").Count);
        }

        [Fact]
        public void PlacedVeinMinersRunAtTheShorterPeriodAndTheBuildCheckTakesMagmaAsOil()
        {
            string shown = game.Run("galaxy 4242", "start", "miner 2301", "miner 2307", "frames 120", "miners");
            // Over 120 frames the 2301 miner, at period 400000, mines 3 units, while 2307 keeps
            // period 600000 and mines 2.
            Assert.Contains("miner 1 (item 2301): period 400000, veins 5, mined 3 of item 1001", shown);
            Assert.Contains("miner 2 (item 2307): period 600000, veins 1, mined 2 of item 1007", shown);
            // On planet 102 a 2301 miner over Magma is refused for lacking a resource, while 2307
            // is placed on it as on oil.
            shown = game.Run("planet 102", "miner 2301 27", "miner 2307 27");
            Assert.Contains("miner refused: NeedResource", shown);
            Assert.Matches(@"placed 2307 on planet 102: .* \(type 27\)", shown);
        }

        [Fact]
        public void MinersOfASaveFromBeforeTheModTakeTheShorterPeriodWhenLoaded()
        {
            string run = GameFixture.NewRunDir();
            // The bare run without patchers writes a save whose miner still has period 600000 and
            // has mined nothing.
            var (_, before) = GameFixture.RunHost("--bare --no-patchers --run \"" + run + "\"", "galaxy 4242", "start", "miner 2301", "miners", "save old");
            Assert.Contains("miner 1 (item 2301): period 600000, veins 5, mined 0", before);
            // Loading with the plugin active turns the period into 400000, two thirds of 600000,
            // so the miner matches a newly built one.
            var (_, after) = GameFixture.RunHost("--run \"" + run + "\"", "load old", "frames 120", "miners");
            Assert.Contains("miner 1 (item 2301): period 400000, veins 5, mined 3 of item 1001", after);
        }

        [Fact]
        public void TheDysonSphereGeneratesTwiceTheBase()
        {
            // 72000 is twice the printed base sail of 36000, and the shell figure is ten times the
            // sail.
            Assert.Contains("dyson sphere of star 1: sail 72000 per tick, shell 720000 per tick (game base sail 36000)", game.Run("galaxy 4242", "start", "dyson 1"));
        }
    }
}
