/*
 * Tests the plugin's support for the optional galaxy generator. Four child hosts each write their
 * own preferences file and run a fixed command list. They are held in static Lazy values, so each
 * host runs at most once per test run and several tests read the same output, whatever order the
 * tests run in. Each asserts on lines the host, the plugin or the mod prints. The last test uses
 * the shared game, which loads no GalacticScale, and checks that none of the mod's types or
 * patches appear.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace Astral.Tests
{
    /// <summary>The plugin's parts for the optional galaxy generator GalacticScale: with the mod (child
    /// hosts started with --with GalacticScale and its saved preferences, each run once and read by
    /// the tests that need it) and without it (the shared game).</summary>
    [Collection("game")]
    public class GalacticScaleTests
    {
        readonly GameFixture game;

        public GalacticScaleTests(GameFixture game) => this.game = game;

        /// <summary>Starts a host with the mod, its preferences file holding the given lines, runs the
        /// commands and returns the output.</summary>
        static Lazy<string> WithMod(string preferences, params string[] commands) => new Lazy<string>(() =>
        {
            // Spaces in the given string become line breaks, so each space-separated setting lands
            // on its own line. A value here therefore cannot contain a space.
            string run = GameFixture.NewRunDir("BepInEx/config/GalacticScale/Preferences.cfg", preferences.Replace(' ', '\n'));
            // quit is appended so the child host always exits after the given commands.
            string output = GameFixture.RunHostOk("--with GalacticScale --run \"" + run + "\"", commands.Append("quit").ToArray());
            // Any child host that fails to reach READY, or prints a failed command, fails
            // whichever test first reads it.
            Assert.Contains("ASTRAL READY", output);
            Assert.DoesNotContain("command failed", output);
            return output;
        });

        /// <summary>
        /// The mod's own generator with default preferences. F9 and the veins command give the
        /// plugin's vein report for the galaxy of seed 1234.
        /// </summary>
        static readonly Lazy<string> Gs2 = WithMod("", "galaxy 1234", "start", "key F9", "veins 601");
        /// <summary>
        /// Preferences switch to the vanilla generator, to compare how the target veins are placed.
        /// </summary>
        static readonly Lazy<string> Vanilla = WithMod("Generator=Vanilla", "galaxy 1234", "start");
        /// <summary>
        /// Seed 3 with 6 stars gives the galaxy that start refuses; the box commands answer its
        /// message box. Two vein labels are turned off in the saved preferences.
        /// </summary>
        static readonly Lazy<string> Labels = WithMod("veinTip22=false veinTip23=false", "galaxy 3 6", "start", "box", "box 2", "frames 3", "game");
        /// <summary>
        /// ForceRare is set in the preferences, and planet 102 and star 1 are shown in detail and
        /// surveyed.
        /// </summary>
        static readonly Lazy<string> ForceRare = WithMod("ForceRare=true", "galaxy 1234", "start", "key F9", "planet 102", "detail planet 102", "detail star 1", "survey 1");

        [Fact]
        public void GenerationAddsTheTargetVeinsToTheSettingsAndTheThemeArraysAndCapsZirconite()
        {
            string gs2 = Gs2.Value;
            Assert.Contains("ASTRAL29E GEO | configured planet=101 name=Star 1 1 vein=21 groups=1", gs2);
            Assert.Contains("ASTRAL29E GEO | configured planet=101 name=Star 1 1 vein=22 groups=1", gs2);
            Assert.Contains("ASTRAL29E GEO | generated planet=101 nodes 21:16 22:16", gs2);
            Assert.Matches("star 1 planet 101 Star 1 1 expected 21,22 \\| 21 nodes=50 \\| 22 nodes=50", gs2);
            // Planet 102 expects 21, 22 and 25 but has not been generated yet.
            Assert.Contains("star 1 planet 102 Star 1 2 expected 21,22,25 | physical data not loaded/generated", gs2);
            // Vein 26 is capped at six nodes in one group, 240000 in all, 40000 each.
            Assert.Contains("vein 26: 6 nodes, 1 groups, amount 240000 [40000]", gs2);
            // The vanilla generator places the theme arrays' groups: 21 and 22 only where the arrays grew.
            Assert.DoesNotContain("configured planet", Vanilla.Value);
            // Only checks that both target veins got at least one node.
            Assert.Matches("generated planet=101 nodes 21:[1-9]\\d* 22:[1-9]", Vanilla.Value);
        }

        [Fact]
        public void VeinLabelsAddEightOptionsOnceAndFollowTheSavedPreferences()
        {
            string output = Labels.Value;
            // Single requires the settings line to appear exactly once.
            string settings = output.Split('\n').Single(l => l.Contains("GalacticScale 2 | generator=GS2 | settings:"));
            foreach (string name in new[] { "Nebulite", "Aurite", "Horizonite", "Neutronite", "Germanite", "Zirconite", "Magma", "Mercury" })
                Assert.Single(Regex.Matches(settings, "Show " + name + " Vein Labels"));
            // Nebulite keeps its default True, while Aurite and Horizonite follow the saved false
            // values.
            Assert.Contains("Show Nebulite Vein Labels = True; Show Aurite Vein Labels = False; Show Horizonite Vein Labels = False; Show Neutronite", settings);
            string labels = output.Split('\n').Single(l => l.Contains("GS2 vein labels | planet=101"));
            Assert.Contains(", Nebulite", labels);
            Assert.DoesNotContain("Aurite", labels);
        }

        [Fact]
        public void TheModsStarAndPlanetDetailListVeinTypes25To28()
        {
            string output = ForceRare.Value;
            string star = output.Substring(output.IndexOf("star detail 1:"));
            // The planet slice starts at its own heading and is cut to the length of the star
            // slice.
            string planet = output.Substring(output.IndexOf("planet detail 102:"), star.Length);
            // The Zirconite rows show 240000, the cap the default run reports for vein 26.
            foreach (string row in new[] { "Germanite  ", "Zirconite  240000", "Magma  ", "Mercury  " })
            {
                Assert.Contains("resource-text: " + row, star);
                Assert.Contains("resource-text: " + row, planet);
            }
            // Collects resource names in the order they are listed, so the assert also checks
            // their order.
            string names = string.Join(",", Regex.Matches(planet, "resource-text: (\\w+)  ").Select(m => m.Groups[1].Value));
            Assert.Contains("Coal,Oil,Nebulite,Aurite,Horizonite,Neutronite,Germanite,Zirconite,Magma,Mercury", names);
        }

        [Fact]
        public void TheModsVeinTipsReach25To28()
        {
            string labels = ForceRare.Value.Split('\n').Single(l => l.Contains("GS2 vein labels | planet=102"));
            foreach (string name in new[] { "Germanite", "Zirconite", "Magma", "Mercury" })
                Assert.Contains(name, labels);
        }

        [Fact]
        public void AGalaxyWithoutABlackHoleOffersStartAnywayWhichStartsIt()
        {
            string output = Labels.Value;
            // Start is refused, and the box offers Back or Start anyway. Clicking the second
            // starts the game, which is at tick 3 after the three frames.
            Assert.Contains("start refused: Astral: Galactic Scale configuration", output);
            Assert.Contains("message box: Astral: Galactic Scale configuration [Back|Start anyway]", output);
            Assert.Contains("clicked Start anyway", output);
            Assert.Matches("game: seed=3 stars=6 .* tick=3 ", output);
        }

        [Fact]
        public void ForceRareComesFromTheSettingsAndBinaryCompanionsCountForStarTypes()
        {
            string output = ForceRare.Value;
            Assert.Contains("star 1 planet 102 Star 1 2 expected 21,22,23,24,25,26,27,28", output);
            // With ForceRare, planet 102 expects all eight target veins. Vein 26 again gets
            // exactly six nodes.
            Assert.Matches(@"planet 102 \(.*\): 21x\d+ 22x\d+ 23x\d+ 24x\d+ 25x\d+ 26x6 27x\d+ 28x\d+", output);
            // Star 64, a white dwarf, has a black-hole companion: its solid planets may hold Horizonite.
            Assert.Contains("GS2 binary | Star 64 (WhiteDwarf) + Star 64 B (BlackHole)", output);
            // At least one planet of star 64 expects 23 at the end of its list.
            Assert.Matches("star 64 planet 64\\d\\d Star 64 \\d expected [\\d,]*23", output);
        }

        [Fact]
        public void WithoutTheModTheGameIsLeftAsItIs()
        {
            // Without the mod, its type is not loaded and none of the patched methods belong to
            // its namespace.
            Assert.Null(AccessTools.TypeByName("GalacticScale.GS2"));
            Assert.Empty(Harmony.GetAllPatchedMethods().Where(m => m.DeclaringType.Namespace == "GalacticScale"));
            string shown = game.Run("galaxy 3 6", "start", "box 1", "galaxy 4242", "start");
            // The same galaxy of seed 3 with 6 stars gets the plain refusal text. Seed 4242 still
            // starts, and the plugin's geology lines never appear.
            Assert.Contains("Choose another seed before starting", shown);
            Assert.Contains("game: seed=4242", shown);
            Assert.DoesNotContain("ASTRAL29E GEO", shown);
        }
    }
}
