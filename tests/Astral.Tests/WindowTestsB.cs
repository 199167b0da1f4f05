/*
 * Checks how the plugin reshapes more game windows by sending commands to the shared host and
 * matching the printed trees, logs and config files. Run starts an ordinary game on galaxy 4242,
 * without fast start, before the given commands. The difficulty test alone launches its own host
 * run with a fresh directory, so it can place a translation file and read back the saved setting.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Astral.Tests
{
    /// <summary>The tech tree, build menu, milestone panel, version line, production statistics, tab
    /// icons, belts as drawn and the galaxy-select screen's difficulty button, as the plugin edits them.</summary>
    [Collection("game")]
    public class WindowTestsB
    {
        readonly GameFixture game;

        public WindowTestsB(GameFixture game) => this.game = game;

        string Run(params string[] commands) => game.Run(new[] { "galaxy 4242", "start" }.Concat(commands).ToArray());

        [Fact]
        public void TechTreeHidesRetiredNodesMountsReplicatorTechsAndDrawsArrowsToVisibleChildren()
        {
            // The trees print in the order requested, so the matches below can rely on tech-2930,
            // tech-1, tech-1001 and page-3-button appearing in that order.
            string shown = Run("open techTree", "frames 1", "tree techTree/graph-group-0/tech-2930", "tree techTree/graph-group-0/tech-1",
                "tree techTree/graph-group-0/tech-1001", "tree techTree/page-3-button", "close techTree");
            // 2930 on the first page, its costs read before the node is set, its arrow at the compact spacing.
            Assert.Matches("tech-2930 on pos=2100,-2400 [^\n]*\n[^>]*cost on [^\n]*text=\"8252x60 8370x60\"[^>]*arrow\\(Clone\\) on pos=195,0 size=137.5,0\n", shown);
            // Of tech 1's seven children, 1001 is hidden with its connections and gets no arrow.
            Assert.Equal(6, Regex.Matches(shown.Split("tech-1001")[0].Split("tech-1 on")[1], "arrow\\(Clone\\) on").Count);
            // [^>] stops at the next command prompt, so the off connection group must lie within
            // tech-1001's own tree output.
            Assert.Matches("tech-1001 off[^>]*conn-group off[^\n]*\npage-3-button off", shown);
        }

        [Fact]
        public void BuildMenuPagesThroughACategoryWithMoreBuildingsThanSlots()
        {
            // Clicking the pager twice goes to page 2 and back to page 1; switching to category 2
            // must then hide it.
            string shown = Run("open buildMenu", "click buildMenu/category-5", "tree buildMenu/astral-build-pages",
                "click buildMenu/astral-build-pages", "tree buildMenu/child-group/slot-1", "tree buildMenu/child-group/slot-2",
                "click buildMenu/astral-build-pages", "tree buildMenu/child-group/slot-1", "click buildMenu/category-2", "tree buildMenu/astral-build-pages", "close buildMenu");
            // Nine usable child slots mean a tenth building in one category needs a second page.
            Assert.Contains("ASTRAL403 BUILD MENU | usable child slots=1,2,3,4,5,6,7,8,9", game.Log.ToString());
            Assert.Contains("astral-build-pages on pos=0,75 size=210,26\n  caption on pos=0,0 size=0,0 text=\"More buildings  1 / 2  ›\"", shown);
            // Page 2 holds the tenth building (past the row's nine slots), then the pages wrap.
            Assert.Matches("slot-1 on [^\n]*\n  icon [^\n]*hadron-collider[\\s\\S]*slot-2 off[\\s\\S]*slot-1 on [^\n]*\n  icon [^\n]*sprite=Icons/ItemRecipe/smelter\n", shown);
            Assert.Matches("astral-build-pages off[^\n]*\n[^\n]*\nclosed", shown);
        }

        [Fact]
        public void NewMilestonesFitThePanelAndTheirLinesStayHidden()
        {
            string shown = Run("open milestonePanel", "tree milestonePanel", "close milestonePanel");
            // The content reaches the last new column (820) plus 160.
            Assert.Contains("content on pos=0,0 size=980,700", shown);
            Assert.Contains("milestone-16 on pos=820,-240", shown);
            // Counting nodes indented four spaces picks up the line nodes at that depth, and all
            // ten cloned lines for the new milestones must print as off.
            Assert.Equal(6, Regex.Matches(shown, "    line-").Count);
            Assert.Equal(10, Regex.Matches(shown, "milestone-line\\(Clone\\) off").Count);
        }

        [Fact]
        public void VersionLineGetsTheAstralLineOnce()
        {
            // Asking twice checks that the second request does not append the Astral line again;
            // EndsWith reads only the last answer.
            Assert.EndsWith("\nVersion 0.10.30\\nAstral · 1.0.0\n", game.Run("version", "version"));
        }

        [Fact]
        public void StatisticsLeaveOutRetiredRecipes()
        {
            // Only the retired 9253 and 9255 make 1101 from 1001.
            Assert.Contains("list on pos=0,0 size=400,30 text=\"1101 1106 1202 2106 8257\"",
                Run("open productEntryList filterItemId=1101", "tree productEntryList", "close productEntryList"));
        }

        [Fact]
        public void MatricesAndFuelsTabsGetTheirIcons()
        {
            // Tabs 3 and 4 are GenesisBook's; the plugin's are Fuels (5), its own (6) and Matrices (7).
            string shown = Run("tree recipePicker");
            // Tabs 5 and 7 must carry a sprite, while tab 6's icon is only checked for a size.
            Assert.Matches("tab-button-5 on[^\n]*\n +icon [^\n]*sprite=[\\s\\S]*tab-button-6 on[^\n]*\n +icon [^\n]*size=[0-9,]*\n  tab-button-7 on[^\n]*\n +icon [^\n]*sprite=", shown);
        }

        [Fact]
        public void EachBeltIsDrawnInItsSpeedsBatchWithTheTintsOfSpeedsFiveAndTen()
        {
            string shown = Run("beltdraw 1 5 10 15 20");
            // Speeds 1, 5, 10, 15 and 20 map to batches 0, 4, 8, 12 and 16 of 20; speeds 5 and 10
            // get their own tints, while 1 and 15 keep the grey 0.6 tint.
            Assert.Contains("belt batches: 20, path batches: 10, drawn: 20\nbelt 1 speed 1: batch 0 (0.6,0.6,0.6)\nbelt 2 speed 5: batch 4 (0.38,0.21,0.54)\n"
                + "belt 3 speed 10: batch 8 (0.16,0.34,0.6)\nbelt 4 speed 15: batch 12 (0.6,0.6,0.6)\nbelt 5 speed 20: batch 16", shown);
            // The path for the speed-20 belt uses end batch 9 of 10 with the grey tint.
            Assert.Contains("path 5 speed 20: end batches 9 (0.6,0.6,0.6)", shown);
        }

        [Fact]
        public void DifficultyButtonBesideFastStartCyclesIsSavedShowsItsTipAndFollowsTheLanguage()
        {
            // Its own plugins folder lets the test drop a Spanish string file before the host
            // starts.
            string run = GameFixture.NewRunDir(), plugins = Path.Combine(run, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            File.WriteAllText(Path.Combine(plugins, "astral-es.json"), "[{\"key\": \"Astral difficulty: Hard\", \"es\": \"Dificultad Astral: Difícil\"}]");
            // The difficulty commands cycle through Hard, Easy and Normal and then set Hard by
            // name, so the tooltip and the Spanish caption both reflect Hard.
            var (_, shown) = GameFixture.RunHost("--run " + run, "galaxy", "tree galaxySelect/fast-start-mode", "tree galaxySelect/astral-difficulty",
                "difficulty", "difficulty", "difficulty", "difficulty Hard", "hover galaxySelect/astral-difficulty", "tree galaxySelect/astral-difficulty/tooltip",
                "language es", "frames 1", "tree galaxySelect/astral-difficulty/caption");
            // Right of the fast-start row (240) by 24, 56 above its centre.
            Assert.Contains("fast-start-mode on pos=40,100 size=200,30", shown);
            Assert.Contains("astral-difficulty on pos=264,156 size=280,44\n  caption on pos=0,0 size=275,44 text=\"Astral difficulty: Normal\"", shown);
            Assert.Contains("Hard\n> difficulty\nAstral difficulty: Easy\n> difficulty\nAstral difficulty: Normal\n> difficulty Hard\nAstral difficulty: Hard", shown);
            // After Hard is chosen, the next-game mode is saved as 2 in the plugin's config.
            Assert.Contains("ModoSiguientePartida = 2", File.ReadAllText(Path.Combine(run, "BepInEx", "config", "com.jose.modjose.genesistest.cfg")));
            Assert.Contains("/tooltip\ntooltip on pos=100,70", shown);
            Assert.Contains("text=\"Dificultad Astral: Difícil\"", shown);
            Assert.DoesNotContain("Exception", shown);
        }
    }
}
