/*
 * Checks the catalog Finish leaves. It reads the shared host's show and inspect output, and the
 * game's static tables such as LDB, LabComponent and StorageComponent. It also reaches the
 * plugin's own types by reflection through GameFixture. Several tests run a plugin step again and
 * assert it does not write its lines or multiply its values twice. Tests that change shared protos
 * put back the texts they touched, so later tests in the collection still see the loaded catalog.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace Astral.Tests
{
    /// <summary>What Finish leaves in the catalog, seen through the host's show and inspect commands
    /// and the started plugin's own steps.</summary>
    [Collection("game")]
    public class FinishTests
    {
        readonly GameFixture game;

        public FinishTests(GameFixture game) => this.game = game;

        /// <summary>
        /// Counts the literal occurrences of part. Escaping makes characters such as '.' or '('
        /// match only themselves.
        /// </summary>
        static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void TheTechTreeHasNoCycleAndEveryDrawnParentLeftOfItsChild()
        {
            string shown = game.Run("inspect tree", "show tech 1986", "show tech 1991", "show tech 2909");
            Assert.Contains("cycles: none | parents not left of child: none", shown);
            // Tech 1986 has no explicit prerequisites, only the implicit 1985.
            Assert.Contains("  PreTechs = []\n  PreTechsImplicit = [1985]\n", shown);
            Assert.Contains("  preTechArray = [1992]\n", shown);
            // Tech 2909 is shown with a MaxLevel of 10000.
            Assert.Contains("  MaxLevel = 10000\n", shown);
            Assert.Contains("JOSE13 TREE READY", game.Log.ToString());
        }

        [Fact]
        public void ResearchCostsBecomeTotalsTimesTheMultiplierOnce()
        {
            TechProto tech = LDB.techs.Select(1964);
            // The step appends to these texts, so they are saved here and restored at the end of
            // the test.
            string desc = tech.Desc, conclusion = tech.Conclusion;
            GameFixture.Call("JalsaTec.Plugin", "ApplyResearchBalance34B");
            Assert.Equal(36000L, tech.HashNeeded);
            Assert.Equal(new[] { 100 }, tech.PropertyItemCounts);
            // Before the step: 3600 hashes at 20 points of 6001 alone, so 20 × 5.
            ((IDictionary)GameFixture.Static("JalsaTec.ResearchBalance34B", "Baselines")).Remove(1964);
            // This re-creates the state before the step: 3600 hashes and 20 points. The step
            // should turn them into 36000 hashes and 100 items.
            tech.HashNeeded = 3600;
            tech.ItemPoints = new[] { 20 };
            GameFixture.Call("JalsaTec.Plugin", "ApplyResearchBalance34B");
            // The second call runs on a tech that already has a baseline. It must change neither
            // the numbers nor the description.
            GameFixture.Call("JalsaTec.Plugin", "ApplyResearchBalance34B");
            Assert.Equal(36000L, tech.HashNeeded);
            Assert.Equal(new[] { 100 }, tech.PropertyItemCounts);
            // The cost line appears once, even after two runs.
            Assert.Equal(1, Count(tech.Desc, " Coste total: 100 "));
            Assert.EndsWith(". Investigación: 36000 hashes.", tech.Desc);
            tech.Desc = desc;
            tech.Conclusion = conclusion;
        }

        [Fact]
        public void RecipeTimesFollowTheMatrixStageAndAreNeverShortened()
        {
            // Maps recipe id to an object with the non-public fields OldTicks and NewTicks, the
            // time before and after the stage rules.
            var changes = (IDictionary)GameFixture.Static("JalsaTec.TrialTiming35", "Changes");
            // Reads a non-public instance int field by name through reflection. A missing field
            // ends the test with an exception.
            static int Ticks(object change, string field) => (int)change.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(change);
            foreach (DictionaryEntry e in changes)
            {
                // Release45 gives 9301 the time of recipe 70 afterwards.
                if ((int)e.Key != 9301)
                    Assert.True(Ticks(e.Value, "NewTicks") >= Ticks(e.Value, "OldTicks"), "recipe " + e.Key);
            }
            // Recipe 9261 ends with a TimeSpend of 180.
            Assert.Contains("  TimeSpend = 180\n", game.Run("show recipe 9261"));
            // The titanium route (27, 720 ticks) is slowed 1.5 times before the stages.
            Assert.Equal(1080, Ticks(changes[27], "OldTicks"));
        }

        [Fact]
        public void TierAccessTurnsHandcraftOffAndWritesTheTierLinesOnce()
        {
            string shown = game.Run("show recipe 9402", "show item 8364");
            Assert.Contains("  Handcraft = False\n", shown);
            Assert.Equal(2, Count(shown, "\nRequires a tier 3 assembler or higher."));
            Assert.Equal(2, Count(shown, "\nNormal-route industrial tier: 3. Available recipe tiers: 3."));
            // Saves every recipe and item description, keyed by the proto object. The second
            // Configure run below rewrites them, and they must be restored afterwards.
            var recipes = LDB.recipes.dataArray.ToDictionary(r => r, r => r.Description);
            var items = LDB.items.dataArray.ToDictionary(i => i, i => i.Description);
            GameFixture.Call("JalsaTec.TierAccess35B", "Configure");
            GameFixture.Call("JalsaTec.TierAccess35B", "Configure");
            // After two more runs, each tier line appears exactly once.
            Assert.Equal(1, Count(LDB.recipes.Select(9402).Description, "Astral: requires assembler tier 3 or higher."));
            Assert.Equal(1, Count(LDB.items.Select(8364).Description, "Astral: minimum industrial tier for the normal route: 3."));
            // Puts the shared descriptions back for the other tests.
            foreach (var r in recipes) r.Key.Description = r.Value;
            foreach (var i in items) i.Key.Description = i.Value;
        }

        [Fact]
        public void TheCatalogReplaysASavedMoveAndLeavesNoSharedCellNorRowNine()
        {
            // The config replays a saved move of recipe 9261 to grid index 6203 in a separate
            // child host.
            string run = GameFixture.NewRunDir("BepInEx/config/com.jose.modjose.genesistest.cfg", "[Catalogo]\nOrdenEntrePestanas29 = 9261=6203\n");
            var (_, output) = GameFixture.RunHost("--run \"" + run + "\"", "show recipe 9261", "inspect grid");
            Assert.Contains("  GridIndex = 6203\n", output);
            Assert.Contains("| shared cells: none |", output);
            Assert.Contains("| row 9: none", output);
            // The shared game, without the saved move, also has no shared cell.
            string grid = game.Run("inspect grid");
            Assert.Contains("| shared cells: none |", grid);
            Assert.DoesNotContain("recipe 9330@", grid);
            // Recipe 9330 keeps GridIndex 1713, yet the grid listing prints no entry for it.
            Assert.Equal(1713, LDB.recipes.Select(9330).GridIndex);
        }

        /// <summary>Entering a game runs the text steps again (Sync).</summary>
        [Fact]
        public void NamesAndTextsAreTheAstralOnesAndASecondRunKeepsThem()
        {
            // Joins every item, recipe and tech name and description into one string. Any text the
            // game's start rewrites differently shows up as an inequality.
            string Texts() => string.Join("\n", LDB.items.dataArray.Select(i => i.Name + i.Description).Concat(LDB.recipes.dataArray.Select(r => r.Name + r.Description))
                .Concat(LDB.techs.dataArray.Select(t => t.Name + t.Desc)));
            string before = Texts();
            // Starting a game runs the text steps again. An equal string means the rerun writes
            // exactly the same texts.
            game.Run("galaxy 4242", "start", "frames 1");
            Assert.Equal(before, Texts());
            string shown = game.Run("show item 8250", "show recipe 9255", "show tech 1991", "show vein 21", "show recipe 9309");
            Assert.Contains("  Name = Nebulite\n", shown);
            Assert.Contains("  Name = Advanced Oil Extractor\n", shown);
            Assert.Contains("  Name = Iron Smelting — Advanced\n", shown);
            Assert.Contains("  Name = Prismatic Convergence\n", shown);
            Assert.Contains("  Description = Nebulite deposit\n", shown);
            // No item or recipe name may keep either spelling checked here.
            Assert.DoesNotContain(LDB.items.dataArray.Select(i => i.Name).Concat(LDB.recipes.dataArray.Select(r => r.Name)), n => n.Contains("José") || n.Contains("JOSE"));
        }

        [Fact]
        public void IconsComeFromThePngsTheTintsAndTheBaseRecipes()
        {
            // The log is read before the inspect commands run, so it holds the start-up icon
            // lines.
            string log = game.Log.ToString(), shown = game.Run("inspect icon item 8269", "inspect icon tech 1991");
            Assert.Contains("JOSE ICON | item=8250 | PNG=IconMineral.png | format=RGBA32", log);
            Assert.Contains("JOSE 10f ICONOS", log);
            Assert.Contains("texture 'JOSE icon 8269' 80x80", shown);
            Assert.Contains("icon tech 1991: sprite '' | texture '' 80x80 RGBA32", shown);
            // Vein 21 uses the very same sprite object as item 8250, and recipe 9290 uses recipe
            // 60's sprite.
            Assert.Same(LDB.items.Select(8250).iconSprite, LDB.veins.Select(21).iconSprite);
            Assert.Same(LDB.recipes.Select(60).iconSprite, LDB.recipes.Select(9290).iconSprite);
            // VariantLabel gives a one-letter badge: P for 9290 and A for 61.
            Assert.Equal("P", GameFixture.Call("JalsaTec.RecipeBadges", "VariantLabel", 9290));
            Assert.Equal("A", GameFixture.Call("JalsaTec.RecipeBadges", "VariantLabel", 61));
        }

        [Fact]
        public void MachinesTakeTheirTiersSpeedsAndShapes()
        {
            string shown = game.Run("show item 8270", "inspect prefab 8270", "inspect prefab 8253", "inspect prefab 2301");
            Assert.Contains("  Grade = 4\n", shown);
            // Item 8270 is grade 4 and sits fourth in its upgrade chain.
            Assert.Contains("  Upgrades = [2303,8269,2304,8270,2305]\n", shown);
            Assert.Contains("  assemblerSpeed = 70000\n", shown);
            Assert.Contains("  lodMeshes = [y 0..5]\n", shown);
            Assert.Contains("  minerPeriod = 400000\n", shown);
            PrefabDesc Desc(int id) => LDB.items.Select(id).prefabDesc;
            // Belts 8273 and 8274 continue the 2, 5 and 10 of 2001 to 2003 with 15 and 20.
            Assert.Equal(new[] { 2, 5, 10, 15, 20 }, new[] { 2001, 2002, 2003, 8273, 8274 }.Select(id => Desc(id).beltSpeed));
            // Inserter STT halves across 2011 to 2013, and 8275 drops to 5000.
            Assert.Equal(new[] { 75000, 37500, 18750, 5000 }, new[] { 2011, 2012, 2013, 8275 }.Select(id => Desc(id).inserterSTT));
            Assert.Equal((ERecipeType)41, Desc(8372).assemblerRecipeType);
            Assert.Equal((ERecipeType)42, Desc(8373).assemblerRecipeType);
            Assert.Equal(60000, Desc(8284).assemblerSpeed);
            Assert.Equal(300000, Desc(8283).minerPeriod);
            // The speed line is written into 6257's description only once.
            Assert.Equal(1, Count(LDB.items.Select(6257).Description, "Production speed: 30x."));
        }

        [Fact]
        public void PowerBalanceClearsGenesisCostsAndWritesItsReport()
        {
            // GenesisBook works out its costs when the data load ends, before Finish clears them.
            Assert.Empty((IDictionary)GameFixture.Static("ProjectGenesis.Patches.PlanetFocusPatches", "ModelPowerCosts"));
            // 116667 per tick at 60 ticks a second is 7000020 W. That is the 7.00002 MW the report
            // lists for 8270.
            Assert.Equal(116667L, LDB.items.Select(8270).prefabDesc.workEnergyPerTick);
            // The report file is read only after a game has started.
            game.Run("galaxy 4242", "start", "frames 1");
            Assert.Contains("8270 Nebulite Assembler | Genesis=variante Jose | JOSE21=7.00002 MW", game.Run("inspect config JOSE_Energia_21.txt"));
        }

        [Fact]
        public void StacksFuelsAndTheReleaseRecipeEditsHold()
        {
            Assert.Equal(300, LDB.items.Select(8273).StackSize);
            // The item's stack size and the storage table agree at 300.
            Assert.Equal(300, StorageComponent.itemStackCount[8273]);
            // Run again so the asserts show the fuel lines are not duplicated.
            GameFixture.Call("JalsaTec.Release42", "FuelDescriptions");
            foreach (int id in new[] { 8368, 8301 })
            {
                // Both fuels carry 4500000 J, matching the 4.5 MJ in their descriptions.
                Assert.Equal(4500000L, LDB.items.Select(id).HeatValue);
                Assert.Equal(1, Count(LDB.items.Select(id).Description, "4.5 MJ."));
            }
            string shown = game.Run("show recipe 92", "show recipe 46", "show recipe 9371", "show tech 1142", "show tech 1988", "show recipe 9290");
            Assert.Contains("  TimeSpend = 600\n", shown);
            Assert.Contains("  Items = [8269,1302,8301,8351]\n", shown);
            Assert.Contains("  PreTechs = [1133,1303]\n", shown);
            Assert.Contains("  PropertyItemCounts = [560,560,560]\n", shown);
            Assert.Contains("  Items = [1012,8276]\n", shown);
            // A GridIndex of 0 keeps recipe 9371 off the grid.
            Assert.Equal(0, LDB.recipes.Select(9371).GridIndex);
            // A tech with no UnlockRecipes counts as unlocking nothing. Neither 9371 nor 9368 may
            // be unlocked by any tech.
            Assert.DoesNotContain(LDB.techs.dataArray, t => (t.UnlockRecipes ?? new int[0]).Contains(9371) || (t.UnlockRecipes ?? new int[0]).Contains(9368));
        }

        [Fact]
        public void EachExtraMatrixHasOneFirstProductionMilestone()
        {
            // Running Register again must not add entries: there are still exactly 16 milestones.
            GameFixture.Call("JalsaTec.MatrixMilestones410", "Register");
            string shown = game.Run("inspect milestones");
            Assert.Equal(16, Count(shown, "milestone "));
            Assert.Contains("milestone 10 | First Photonic Matrix | MST_ItemFirstProduction [8267,0,1] | journal 68267", shown);
        }

        [Fact]
        public void LabsTakeTheExtraMatricesAfterGenesisNine()
        {
            int[] extra = (int[])GameFixture.Static("JalsaTec.Plugin", "ExtendedMatrices");
            // The labs accept the nine base matrices first, followed by the plugin's extra ones in
            // their own order.
            Assert.Equal(new[] { 6001, 6002, 6003, 6004, 6005, 6006, 6278, 6279, 6280 }.Concat(extra), LabComponent.matrixIds);
            // The points array must match the ids one to one, so that every accepted matrix has a
            // point value.
            Assert.Equal(LabComponent.matrixIds.Length, LabComponent.matrixPoints.Length);
        }

        [Fact]
        public void TheBuildMenuShowsTheCatalogsBuildingsInBuildIndexOrder()
        {
            // Build slot 12 lists six catalog buildings in build-index order.
            Assert.Contains("build 12: 1=6257 2=6258 3=6259 4=6260 5=6264 6=6265\n", game.Run("inspect buildmenu"));
        }
    }
}
