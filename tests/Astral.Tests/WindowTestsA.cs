/*
 * Drives the shared game host with window commands and checks the text trees, grids and logs it
 * prints. Most tests start a fast-start game through Run and then send more commands through the
 * fixture, which keeps the game between calls. Each later game.Run therefore acts on the windows
 * the previous call left open. The move test instead launches separate host runs on one run
 * directory, so a second start can read back the saved move.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Astral.Tests
{
    /// <summary>The game's windows as the plugin edits them: the replicator, its move mode, the
    /// pickers, the laboratory window and the item tip.</summary>
    [Collection("game")]
    public class WindowTestsA
    {
        readonly GameFixture game;

        public WindowTestsA(GameFixture game) => this.game = game;

        static readonly string[] NewGame = { "galaxy 4242", "faststart on", "start", "frames 1" };

        /// <summary>A new game (fast start) with the commands; the fast-start option goes back off.</summary>
        string Run(params string[] commands) => game.Run(NewGame.Concat(commands).Append("faststart off").ToArray());

        /// <summary>The tab buttons from left to right; they must stand 70 apart.</summary>
        static string[] Tabs(string tree)
        {
            // Each match pairs a name such as type1 or tab6 with the button's x position; sorting
            // by x gives left-to-right order whatever order the tree lists them in.
            var tabs = Regex.Matches(tree, @"\n *(type|tab)-button-(\d+) on pos=(-?\d+),").Select(m => (name: m.Groups[1].Value + m.Groups[2].Value, x: int.Parse(m.Groups[3].Value))).OrderBy(t => t.x).ToArray();
            // For the i-th button, x minus the first x minus 70·i must be zero: with the first at
            // 40, the third must sit at 180.
            Assert.All(tabs.Select((t, i) => t.x - tabs[0].x - 70 * i), d => Assert.Equal(0, d));
            return tabs.Select(t => t.name).ToArray();
        }

        [Fact]
        public void TheReplicatorHasEightRowsBadgesOrderedTabsVisibleUsesAndLogsTheAstralSlots()
        {
            // Slot coordinates step by 46 with 23 at the first slot's centre, so 69,69 clicks the
            // second column of the second row.
            string shown = Run("open replicator", "grid replicator", "tree replicator", "click replicator/recipe-bg 69 69");
            string uses = game.Run("tree replicator/used-in", "open replicator currentType=" + game.AstralTab, "close replicator");
            Assert.Contains("replicator: 8 rows of 17", shown);
            Assert.Contains("text=\"VIII\"", shown);
            Assert.DoesNotContain("text=\"IX\"", shown);
            Assert.Matches("JOSE variante on [^\n]* sprite=#63e3f8", shown);
            Assert.Equal(new[] { "type1", "tab" + game.AstralTab, "type2" }, Tabs(shown).Take(3));
            // Recipe 6 makes item 1106; of the recipes that use it, 714 is still locked.
            Assert.Equal(new[] { "30", "642", "9370" }, Regex.Matches(uses, @"recipe-(\d+)").Select(m => m.Groups[1].Value));
            Assert.Contains("JOSE UI | id=9258 | slot=0 | present=True", game.Log.ToString());
        }

        [Fact]
        public void MoveItemsSwapsTheSecondClickedSlotBlocksCraftingAndReplaysTheMoveAtTheNextStart()
        {
            // A dedicated run directory makes the config written by this run the one the second
            // host start reads.
            string run = GameFixture.NewRunDir(), open = "open replicator currentType=" + game.AstralTab;
            // Recipe 9258 (two 8254) sits in the first slot of the Astral tab; it moves to the sixth.
            var (_, first) = GameFixture.RunHost("--run " + run, NewGame.Concat(new[] { "sandbox on", "give 8254 10", open, "grid replicator",
                "click replicator/recipe-bg 23 23", "click replicator/JOSE mover", "tree replicator/JOSE mover", "click replicator/ok-button", "package",
                "click replicator/recipe-bg 23 23", "tree replicator/JOSE mover", "click replicator/recipe-bg 253 23", "grid replicator",
                "click replicator/JOSE mover", "click replicator/ok-button", "package" }).ToArray());
            Assert.Contains("text=\"Move: select source\"", first);
            Assert.Contains("text=\"Move: select destination\"", first);
            // The ten 8254 stay ten after the first ok-button click, made while move mode is on,
            // and drop to eight after the second, made once move mode is left.
            Assert.Matches(@"> package\npackage: [^\n]* 8254x10\n[\s\S]*> package\npackage: [^\n]* 8254x8\n", first);
            // The first match is the grid before the move and the second the grid after; the added
            // space lets a slot at the line's end match patterns that end in a space.
            string[] row1 = Regex.Matches(first, @"row 1: ([^\n]*)").Select(m => m.Groups[1].Value + " ").ToArray();
            // Records which recipe stood in slot 6 before the move; the result is empty when that
            // slot was free.
            string occupant = Regex.Match(row1[0], @"\b6:(\d+) ").Groups[1].Value;
            Assert.StartsWith("1:9258 ", row1[0]);
            Assert.Contains(" 6:9258 ", row1[1]);
            // A swap puts the former occupant of slot 6 into slot 1; with no occupant, slot 1 is
            // empty and the row starts at slot 2.
            Assert.StartsWith(occupant == "" ? "2:" : "1:" + occupant + " ", row1[1]);
            // The move is saved in the plugin's config as 9258 mapped to the Astral tab number
            // followed by 106.
            Assert.Matches(@"OrdenEntrePestanas29 = [^\n]*\b9258=" + game.AstralTab + "106\\b", File.ReadAllText(Path.Combine(run, "BepInEx", "config", "com.jose.modjose.genesistest.cfg")));
            // A second host start on the same directory, with no move, must put 9258 in slot 6
            // again from the saved config.
            var (_, second) = GameFixture.RunHost("--run " + run, NewGame.Concat(new[] { open, "grid replicator" }).ToArray());
            Assert.Contains(" 6:9258 ", Regex.Match(second, @"row 1: [^\n]*").Value + " ");
        }

        [Fact]
        public void ThePickerOpenedFromAnAssemblerHidesTheRecipesItMayNotRunAndSetsThePickedOne()
        {
            string tier1 = Run("place 2303 0", "place 2305 0", "open assemblerWindow assemblerId=1", "click assemblerWindow/select-recipe", "grid recipePicker", "tree recipePicker");
            string tier5 = game.Run("close recipePicker", "open assemblerWindow assemblerId=2", "click assemblerWindow/select-recipe", "grid recipePicker");
            // 391,69 lands on column 9 of row 2, where recipe 8 sits in both grids, so assembler 2
            // ends up running recipe 8.
            string picked = game.Run("click recipePicker/icons 391 69", "factory", "close assemblerWindow");
            // The trailing newline ensures the lower-tier picker shows nothing after recipe 8 in
            // that row, while assembler 2's picker adds 123 in column 13.
            Assert.Contains("row 2: 9:8\n", tier1);
            Assert.Contains("row 2: 9:8 13:123\n", tier5);
            Assert.Equal(new[] { "type1", "tab" + game.AstralTab, "type2" }, Tabs(tier1).Take(3));
            Assert.Contains("assembler 2: item=2305 recipe=8 ", picked);
        }

        [Fact]
        public void TheLabWindowTakesTheAstralLayoutAndRefusesTheProMatrixUntilResearchedAndWithAFullHand()
        {
            string tree = Run("lab 2901", "open labWindow labId=1", "tree labWindow");
            // The pro matrix is clicked before research 1989 is recorded, then with item 1101 in
            // hand, then with an empty hand, which opens production; the research mode is then
            // tried with and without a held item.
            string shown = game.Run("click labWindow/astral-white-pro", "history research 1989", "hand 1101", "click labWindow/astral-white-pro", "hand 0",
                "click labWindow/astral-white-pro", "frames 1", "tree labWindow/astral-activity-panel", "hand 1101", "click labWindow/astral-research", "hand 0",
                "click labWindow/astral-research", "frames 1", "tree labWindow/astral-lab-mode", "close labWindow");
            Assert.Contains("\nlabWindow on pos=0,0 size=860,620\n", tree);
            Assert.Equal(16, Regex.Matches(tree, "cnt-text").Count);
            foreach (string part in new[] { "astral-matrix-panel on pos=24,-110 size=430,420", "astral-activity-panel on pos=476,-110 size=360,420",
                         "astral-research on", "astral-cancel on", "astral-lab-mode on pos=180,-136 size=320,26 text=\"Choose a mode\"",
                         "astral-lab-tip on pos=262,-574 size=476,58 text=\"Select a matrix", "caption on pos=140,-17 size=268,32 text=\"Universe Matrix — Pro\"" })
                Assert.Contains(part, tree);
            foreach (string part in new[] { "[tip] Research Universal Synthesis — Pro to use this recipe.", "[tip] Empty your hand before selecting a recipe.",
                         "text=\"Matrix production\"", "[tip] Empty your hand before changing modes.", "astral-lab-mode on pos=180,-136 size=320,26 text=\"Matrix research\"" })
                Assert.Contains(part, shown);
        }

        [Fact]
        public void TheItemTipShowsTheNewRecipesPanelScrollingARowANotchTechNamesAndMachineRows()
        {
            // The 300-high screen makes the tip's scroll viewport shorter than its content; screen
            // 1080 later restores the size for later tests.
            string panel = Run("screen 300", "open itemPicker currentType=2", "hover itemPicker/icons 391 115", "tree itemTip");
            string scrolled = game.Run("scroll itemTip/viewport -1", "tree itemTip/content", "screen 1080");
            // 207,115 is column 5 of row 3 in tab 2; 437,23 is column 10 of the first row in the
            // Astral tab.
            string rows = game.Run("hover itemPicker/icons 207 115", "tree itemTip/made-in", "open itemPicker currentType=" + game.AstralTab,
                "hover itemPicker/icons 437 23", "tree itemTip", "close itemPicker");
            // Chemical plant 2309: 19 new recipes in 5 rows of 4, 4 rows visible in a 300-high screen.
            Assert.Contains("label on pos=7,-5 size=174,24 text=\"New recipes: 19\"", panel);
            Assert.Contains("viewport on pos=6,-32 size=176,176\n      content on pos=0,0 size=176,220", panel);
            // The row height is 220/5 = 44, so one notch moves the content from y 0 to 44; the
            // viewport's 176 is exactly 4·44.
            Assert.Contains("\ncontent on pos=0,44 size=176,220", scrolled);
            // Precision assembler 2305 has a main recipe and the made-in field: that row is blank.
            Assert.Contains("made-in on pos=10,-130 size=270,24 text=\"\"", rows);
            // Item 8366 (recipe 9404, tech 1981 tagged jose-tech-1981).
            Assert.Contains("made-in on pos=10,-130 size=270,24 text=\"Standard Furnace or higher\"", rows);
            Assert.Contains("pre-tech on pos=10,-160 size=270,24 text=\"Geothermal Metallurgy\"", rows);
        }
    }
}
