/*
 * Drives the shared host through a new game and console commands that place, feed, damage, upgrade
 * and inspect buildings, stations, belts and labs, then asserts on the printed text. Entities are
 * numbered from 1 in the order they are placed, so each test's command order decides which entity
 * number its asserts read. Tests that need another config or an extra mod start their own child
 * host. That host gets a fresh run directory holding the config files and its own command list
 * ending in quit.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Astral.Tests
{
    /// <summary>The running game's factories, labs and flight: buildings placed on a new game's
    /// birth planet (entities numbered from 1), then frames.</summary>
    [Collection("game")]
    public class FactoryTests
    {
        readonly GameFixture game;

        public FactoryTests(GameFixture game) => this.game = game;

        /// <summary>
        /// Every call starts a fresh game on seed 4242 and steps one frame first. This makes the
        /// first building a test places entity 1, whatever earlier tests did.
        /// </summary>
        string Play(params string[] commands) => game.Run(new[] { "galaxy 4242", "start", "frames 1" }.Concat(commands).ToArray());

        [Fact]
        public void AnAssemblerKeepsItsRecipeAgainstOneAboveItsTierOrOfAnotherTypeAndStopsOnAForbiddenOne()
        {
            // Entity 1 is a 2303 on recipe 8 that is then asked to switch to 51 and to 1. Entity 2
            // is placed as a 2305 on recipe 51, then moved down to 2303 and fed for 30 frames.
            // Finally 2309s are placed with recipes 751 and 8.
            string shown = Play("place 2303 8", "recipe 1 51", "recipe 1 1", "craft 51 1", "craft 51 1 iterate",
                "place 2305 51", "frames 1", "upgrade 2 2303", "insert 2 1301 10", "insert 2 1302 10", "frames 30", "buildings", "place 2309 751", "place 2309 8");
            // Splitting into four parts means the line for entity 1 still on recipe 8 appears
            // exactly three times. The recipe changes never replaced it.
            Assert.Equal(4, shown.Split("entity 1: item=2303 hp=1000/1000 power=8333 recipe=8 ").Length);
            // Both the plain and the iterating craft of recipe 51 are refused.
            Assert.Equal(2, shown.Split("craft 51: refused").Length - 1);
            // Searching only after the last entity 1 line reads the final buildings listing.
            // There, entity 2, after its move down to 2303, still holds recipe 51 but has produced
            // nothing.
            Assert.Contains("entity 2: item=2303 hp=1000/1000 power=8333 recipe=51 speed=15000 replicating=False produced=0\n", shown.Substring(shown.LastIndexOf("entity 1:")));
            Assert.Contains("assembler 3: item=2309 recipe=751 ", shown);
            // The 2309 accepts recipe 751. Placed with recipe 8, it ends with recipe 0.
            Assert.Contains("assembler 4: item=2309 recipe=0 ", shown);
        }

        [Fact]
        public void AnOverFullGridTakesNothingMoreAndGridsStackAsTheirItemsReferences()
        {
            // Makes four grids and puts 250 of 8284 in grid 0. It then adds 10 more, reloads, adds
            // 5 of 8273 and sets a filter on grid 3.
            string shown = game.Run("storage new 4", "storage put 0 8284 250", "storage add 8284 10", "storage reload", "storage add 8273 5", "storage filter 3 8269");
            // Before the reload, grid 0 holds 250 against a stack of 50, and the extra 10 go to
            // grid 1. After the reload, grid 0 reports a stack of 250.
            Assert.Contains("added 10\ngrid 0: 8284x250 stack=50\ngrid 1: 8284x10 stack=50\ngrid 0: 8284x250 stack=250\n", shown);
            // 8273 stacks to 300, the same value FinishTests reads from its item and the storage
            // table.
            Assert.Contains("grid 2: 8273x5 stack=300\ngrid 3: 0x0 stack=50 filter=8269\n", shown);
        }

        [Fact]
        public void SailingAcceleratesTwoAndAHalfTimesAtTheGamesCostCruisesAtMost5000AndBrakes1Point2TimesHarder()
        {
            // One frame of forward thrust from rest, then ten boosted frames from 4995 with the
            // max set to 8000. The last step is one braking frame from 1000.
            string shown = Play("sail forward 1", "frames 1", "sail", "sail max 8000 speed 4995 forward 1 boost", "frames 10", "sail",
                "sail speed 1000 brake", "frames 1", "sail idle");
            // A single frame from rest reaches 0.05 and takes 5 from the core energy, leaving
            // 999995.
            Assert.Contains("sail: speed=0.05 side=0 max=1000 core energy=999995\n", shown);
            // Ten boosted frames from 4995 stop at 5000, although the set max is 8000.
            Assert.Contains("sail: speed=5000 side=0 max=8000 ", shown);
            // One braking frame from 1000 leaves 990.4, a drop of 9.6.
            Assert.Contains("sail: speed=990.4 side=0 ", shown);
        }

        [Fact]
        public void AnInterstellarStationPaysAQuarterMoreForTripsDronesAndIdlingAndAPlanetaryOneAsBefore()
        {
            string shown = Play("station stellar 0", "station planetary 0.25", "frames 60", "stations", "station 1 trip 1000000", "station 2 trip 1000000");
            // After 60 frames the two stations differ in stored energy: 9650000 for the stellar
            // one and 9720000 for the planetary one.
            Assert.Contains("station 1: stellar energy=9650000 drones idle=9 working=1\nstation 2: planetary energy=9720000 drones idle=9 working=1\n", shown);
            // For the same trip of 1000000, the stellar station pays 12562500. That is exactly
            // 1.25 times the planetary station's 10050000.
            Assert.Contains("station 1: trip energy=12562500\nstation 2: trip energy=10050000\n", shown);
        }

        [Fact]
        public void ABeltOfNativeSpeed2MovesCargoThreeCellsATickUpToThePathsEndAndItsTipReads15PerSecond()
        {
            // The first path is a belt of speed 2 and length 20 with cargo at cells 0 and 18. The
            // second is a belt of speed 1 and length 10 with cargo at 0.
            string shown = Play("belt 2 20 0 18", "belt 1 10 0", "frames 1", "belts", "tip 2001");
            // In one tick, the cargo from 0 moves to 3. The cargo from 18 stops at 19, the last
            // cell of a path of 20. On the speed 1 belt, the cargo moves one cell.
            Assert.Contains("path 1: cargo at 3,19 head speed=3 rear speed=3\npath 2: cargo at 1 head speed=1 rear speed=1\n", shown);
            Assert.Contains("tip 2001: 15=15/s ", shown);
        }

        [Fact]
        public void LabsResearchWithAndMakeTheExtraMatricesAndTheDiagnosticCountersCountThem()
        {
            // The run directory holds a config turning the per-lab counters on, and a tree-change
            // file. That file redefines tech 1991 with 3600 hashes, one point of 8252, and the
            // unlocks 9312 and 9254.
            string run = GameFixture.NewRunDir("BepInEx/config/com.jose.modjose.genesistest.cfg", "[Diagnostico]\nContadoresPorLaboratorio = true\n", "BepInEx/config/JOSE_Arbol/cambios.json", "{\"schema\":1,\"technologies\":[{\"id\":1991,\"name\":\"Convergencia multicolor\",\"description\":\"\","
                + "\"x\":27,\"y\":-64,\"parents\":[1992,1311,1132],\"items\":[8252],\"points\":[1],\"hashes\":3600,\"unlocks\":[9312,9254]}]}");
            // Lab 1 researches 1991 on 25 of 8252. Lab 2 makes recipe 9254 from 5 each of its
            // three inputs. F9 prints the diagnostic counters after 320 frames.
            string shown = GameFixture.RunHostOk("--run \"" + run + "\"", "galaxy 4242", "start", "frames 1", "laboratory research 1991", "insert 1 8252 25",
                "laboratory produce 9254", "insert 2 8267 5", "insert 2 8268 5", "insert 2 8287 5", "frames 320", "buildings", "key F9", "quit");
            Assert.Contains("entity 1: item=2901 hp=0/0 power=0 research=1991 served=8252x5 matrices=16\n", shown);
            Assert.Contains("entity 2: item=2901 hp=0/0 power=0 recipe=9254 produced=1 ", shown);
            // The session counters record the one matrix lab 2 made and the points lab 1 used.
            Assert.Contains("| current=1991 | hash=2/2520 | matricesProducidasEnLabsSesion=1 | puntosMatrizConsumidosEnLabsSesion=20", shown);
        }

        [Fact]
        public void PlacedAndUpgradedMachinesTakeTheirLinesSpeedPeriodAndPowerKeepingTheirHealthAndRetiredRecipesAndTechsStayHidden()
        {
            // Entity 2 is a 2303 that loses 500 hp and is upgraded to 2304. Entity 3 is a 2307
            // miner upgraded to 8283. The unlock commands then test a retired recipe against a
            // live one.
            string shown = Play("place 8284 0", "place 2303 8", "damage 2 500", "upgrade 2 2304", "miner 2307", "upgrade 3 8283", "unlock 9252", "unlock 8",
                "open techTree", "history research 1988", "tree techTree", "close techTree");
            Assert.Contains("assembler 1: item=8284 recipe=0 speed=60000 ", shown);
            // Before the upgrade, entity 2 had 500 of 1000 hp. After it, the entity shows 10500 of
            // 21000, the same half.
            Assert.Contains("entity 2: item=2304 hp=10500/21000 power=50000 recipe=8 speed=45000 ", shown);
            Assert.Contains("entity 3: item=8283 hp=0/0 power=0 period=300000\n", shown);
            // Unlocking 9252 leaves it locked, while recipe 8 unlocks.
            Assert.Contains("recipe 9252: locked\n", shown);
            Assert.Contains("recipe 8: unlocked\n", shown);
            Assert.Contains("tech-1988 on", shown);
            // After 1988 is researched, the tree shows its node, but neither 1203 nor 1987 is
            // drawn.
            Assert.DoesNotMatch("tech-(1203|1987) on", shown);
            Assert.Contains("page-3-button off", shown);
        }

        [Fact]
        public void ResearchedTechsMirrorTheirTwinsAndStellarRocketsWaitFor1967AndTheirOriginal()
        {
            string shown = Play("history tech 1203", "history research 1988", "history tech 1203", "history tech 1987", "history research 1996", "history tech 1503", "history tech 1504");
            // Checked before 1988 is researched. Researching 1988 then marks 1203 and 1987 as
            // researched, and researching 1996 marks 1503 and 1504.
            Assert.Contains("tech 1203: not researched", shown);
            foreach (int tech in new[] { 1203, 1987, 1503, 1504 })
                Assert.Contains("tech " + tech + ": researched", shown);
            // This child host also loads MoreMegaStructure. Recipe 9340 is tried before 1967,
            // after 1967, and once more after 338 is unlocked.
            string mega = GameFixture.RunHostOk(GameFixture.NewRun + " --with MoreMegaStructure", "galaxy 4242", "start", "frames 1",
                "unlock 9340", "place 2305 9340", "history research 1967", "history recipe 9340", "unlock 338", "unlock 9340", "place 2305 9340", "quit");
            // The first placement, made while 9340 is still locked, leaves assembler 1 with recipe
            // 0.
            Assert.Contains("assembler 1: item=2305 recipe=0 ", mega);
            // Both unlocks tried before 338 fail. Only the one after 338 lets assembler 2 take the
            // recipe.
            Assert.Equal(2, mega.Split("recipe 9340: locked").Length - 1);
            Assert.Contains("recipe 9340: unlocked", mega);
            Assert.Contains("assembler 2: item=2305 recipe=9340 ", mega);
        }

        [Fact]
        public void TheFirstExtraMatrixMadeReachesItsMilestoneOnceAndNotAgainAfterALoad()
        {
            // Lab 1 makes 9254 twice, and milestones are listed twice before a save and load.
            // After the load, lab 2 makes one more and milestones are listed again.
            string shown = Play("laboratory produce 9254", "insert 1 8267 5", "insert 1 8268 5", "insert 1 8287 5", "frames 320", "milestones", "frames 300", "milestones", "buildings",
                "save milestones", "load milestones", "laboratory produce 9254", "insert 2 8267 5", "insert 2 8268 5", "insert 2 8287 5", "frames 320", "buildings", "milestones");
            // Everything from the load on, so the asserts on it see only the reloaded session.
            string loaded = shown.Substring(shown.IndexOf("loaded milestones"));
            var reached = System.Text.RegularExpressions.Regex.Matches(shown, "milestone \\d+ \\(item 8252\\): reached at tick \\d+");
            Assert.Equal(2, reached.Count);
            // The two matches both come from before the load and carry the same tick. The
            // milestone was reached once and did not move.
            Assert.Equal(reached[0].Value, reached[1].Value);
            Assert.Contains("entity 1: item=2901 hp=0/0 power=0 recipe=9254 produced=2 ", shown);
            Assert.Contains("entity 2: item=2901 hp=0/0 power=0 recipe=9254 produced=1 ", loaded);
            // No milestone line for 8252 is printed after the load, even though lab 2 made another
            // matrix.
            Assert.DoesNotContain("(item 8252)", loaded);
        }
    }
}
