/*
 * Checks the plugin's data load from the text the host prints. The first two tests read the shared
 * game, whose start-up log and show output reflect the normal run. The other two each start a
 * child host on an edited copy of one data file, in its own run directory, so a failed load there
 * never reaches the shared game. One case fails in Register and the other in Finish, and each is
 * told apart by the log line it produces.
 */
using System.IO;
using Xunit;

namespace Astral.Tests
{
    /// <summary>The data load: Register, the queued protos, Finish, on the base catalog or another one.</summary>
    [Collection("game")]
    public class DataLoadTests
    {
        /// <summary>
        /// The collection fixture is shared by every class in the "game" collection, so its log
        /// also holds the output of commands other tests sent.
        /// </summary>
        readonly GameFixture game;

        public DataLoadTests(GameFixture game) => this.game = game;

        [Fact]
        public void RegisterAndFinishRunToReadyAndExportTheCatalog()
        {
            // The start's log up to the end of the line READY is on (commands of other tests come after).
            string log = game.Log.ToString();
            // The READY line ends start-up. Its position bounds the part of the log that belongs
            // to the load itself.
            int ready = log.IndexOf("ASTRAL READY | matrices=6001,6002,6003,6004,6005,6006,6278,6279,6280,8252,8267,8268,8282,8298,8299,8370 |");
            Assert.True(ready > 0);
            // Cutting at the end of the READY line keeps that line but drops everything after it.
            // That way the DoesNotContain checks below judge only start-up, not later commands.
            log = log.Substring(0, log.IndexOf('\n', ready));
            Assert.Contains("JOSE LAB PRE | items=8250,8251,8252 | recetas=9250..9255 | tech=1991", log);
            Assert.DoesNotContain("JOSE LAB FAIL", log);
            Assert.DoesNotContain("JOSE ICON fallback", log);
            Assert.DoesNotContain("Exception", log);
            Assert.True(File.Exists(Path.Combine(game.Host.ConfigDir, "JOSE_Arbol", "catalogo.json")));
        }

        [Fact]
        public void ShowPrintsTheEntriesAsTheLoadLeftThem()
        {
            string shown = game.Run("show item 8252", "show recipe 9254", "show tech 1991", "show vein 25");
            Assert.Contains("  maincraft = 9254\n", shown);
            Assert.Contains("  preTech = 1991\n", shown);
            Assert.Contains("  Items = [8267,8268,8287]\n", shown);
            Assert.Contains("  Results = [8252]\n", shown);
            Assert.Contains("  UnlockRecipes = [9312,9254]\n", shown);
            Assert.Contains("  MiningItem = 8360\n", shown);
        }

        [Fact]
        public void AnIdTakenInTheCatalogStopsRegisterAndFinishDoesNothing()
        {
            // Puts an item with ID 8250 at the front of the copied items array. 8250 is one of the
            // ids the PRE line reports registering, so Register must find it already taken.
            string data = GameFixture.DataCopy("items.json", text => text.Insert(text.IndexOf('[') + 1, "\n{\"ID\": 8250, \"Name\": \"Taken\"},")), run = GameFixture.NewRunDir();
            string output = GameFixture.RunHostOk("--data \"" + data + "\" --run \"" + run + "\"", "show item 8250", "quit");
            // The failure is logged but the host keeps running. So show still finds the inserted
            // item, and Finish neither runs its industry step nor exports the catalog.
            Assert.Contains("JOSE LAB FAIL PRE | System.InvalidOperationException: Item ocupado: 8250", output);
            Assert.Contains("  Name = Taken\n", output);
            Assert.DoesNotContain("ASTRAL INDUSTRIA", output);
            Assert.False(File.Exists(Path.Combine(run, "BepInEx", "config", "JOSE_Arbol", "catalogo.json")));
        }

        [Fact]
        public void ACatalogThatBreaksARuleOfFinishFailsPost()
        {
            // Changing this vein's mining item from 8250 to 1001 passes Register but breaks a rule
            // checked later. The failure is reported as POST, and READY is never printed.
            string data = GameFixture.DataCopy("veins.json", text => text.Replace("\"MiningItem\": 8250", "\"MiningItem\": 1001"));
            string output = GameFixture.RunHostOk("--data \"" + data + "\" " + GameFixture.NewRun, "quit");
            Assert.Contains("JOSE LAB FAIL POST | System.InvalidOperationException: Falta Genesis Expansion09: veta 21", output);
            Assert.DoesNotContain("ASTRAL READY", output);
        }
    }
}
