/*
 * Exercises saving and loading on the shared game, and multiplayer between two host processes over
 * a loopback port. Section forges the mod's save section beside a save, so the loader receives
 * old, unknown or invalid markers. After each load the tests read the plugin's static state
 * through reflection: the difficulty, the saved force-rare flag and the pending refunds. Each case
 * starts its own galaxy with seed 4242 before saving, so it does not depend on what an earlier
 * case left running.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Astral.Tests
{
    /// <summary>Saves (the game's data and the mod's section), old saves, and multiplayer between two
    /// host processes.</summary>
    [Collection("game")]
    public class SaveTests
    {
        readonly GameFixture game;

        public SaveTests(GameFixture game) => this.game = game;

        /// <summary>
        /// The number of ingredient refunds waiting in Pending, read through the non-generic
        /// ICollection so its element type does not matter.
        /// </summary>
        static int Refunds => ((System.Collections.ICollection)GameFixture.Static("JalsaTec.IngredientMigration37G", "Pending")).Count;

        /// <summary>
        /// Saves live in the shared host's run folder under saves.
        /// </summary>
        string SaveFile(string name) => Path.Combine(game.Host.RunDir, "saves", name);

        /// <summary>Writes the mod's section of a save (FILE.mods) as the given values.</summary>
        void Section(string name, params int[] values)
        {
            // The values go into a buffer first, because the section stores the body's length
            // ahead of its bytes; ToArray still works after the writer has closed the stream.
            var body = new MemoryStream();
            using (var w = new BinaryWriter(body))
                foreach (int value in values)
                    w.Write(value);
            // The using declaration keeps the file open until the method ends, so all four writes
            // land in it.
            using var file = new BinaryWriter(File.Create(SaveFile(name) + ".mods"));
            // Layout: the Int32 1, the owner ID as a length-prefixed string, the body length as an
            // Int32, then the body. For example, the values (2912, 2) make an 8-byte body.
            file.Write(1);
            file.Write("com.jose.modjose.genesistest");
            file.Write(body.ToArray().Length);
            file.Write(body.ToArray());
        }

        [Fact]
        public void ASaveKeepsTheDifficultyAndForceRareOfTheGameItWasWrittenIn()
        {
            // A Hard game, with the force-rare flag set by hand, so the save carries both.
            game.Run("galaxy 4242", "difficulty Hard", "start");
            GameFixture.Field("JalsaTec.ResourceBalance45", "SavedForceRare").SetValue(null, true);
            // Starting a Normal game in between makes the load observable: the difficulty reads 1
            // before it and 2 after it.
            game.Run("save hard", "galaxy 4242", "difficulty Normal", "start");
            Assert.Equal(1, GameFixture.Static("JalsaTec.Difficulty29B", "Current"));
            string shown = game.Run("load hard");
            Assert.Contains("loaded hard", shown);
            Assert.Equal(2, GameFixture.Static("JalsaTec.Difficulty29B", "Current"));
            Assert.Equal(true, GameFixture.Static("JalsaTec.ResourceBalance45", "SavedForceRare"));
        }

        [Fact]
        public void OlderMarkersLoadTheirShorterForms()
        {
            game.Run("galaxy 4242", "start", "save old");
            // Both older markers are accepted. After 2913 with its longer form, the difficulty is
            // 0, one refund is pending and there is no force-rare flag; 2912 carries only a
            // difficulty (2), and the pending refunds are cleared.
            Section("old", 2913, 0, 1, 1101, 5, 0);
            game.Run("load old");
            Assert.Equal(0, GameFixture.Static("JalsaTec.Difficulty29B", "Current"));
            Assert.Equal(1, Refunds);
            Assert.Null(GameFixture.Static("JalsaTec.ResourceBalance45", "SavedForceRare"));
            Section("old", 2912, 2);
            game.Run("load old");
            Assert.Equal(2, GameFixture.Static("JalsaTec.Difficulty29B", "Current"));
            Assert.Equal(0, Refunds);
        }

        [Fact]
        public void AnUnknownMarkerOrDifficultyIsRefusedAndTheGameGoesOn()
        {
            game.Run("galaxy 4242", "start", "save bad");
            // The game data object is captured before the refused loads and compared by reference
            // afterwards, so a refusal must leave GameMain.data as it was.
            object before = typeof(GameMain).GetField("data").GetValue(null);
            // An unknown marker (2915) and then a known one with difficulty 3: each load is
            // refused with InvalidDataException.
            Section("bad", 2915, 1);
            Assert.Contains("load refused: InvalidDataException: Astral29B: formato de dificultad desconocido", game.Run("load bad"));
            Section("bad", 2912, 3);
            Assert.Contains("load refused: InvalidDataException: Astral: dificultad inválida", game.Run("load bad"));
            Assert.Same(before, GameMain.data);
        }

        [Fact]
        public void ASaveWithoutTheModsSectionClearsItsStateAndTakesNormal()
        {
            game.Run("galaxy 4242", "difficulty Hard", "start", "frames 1", "save other", "galaxy 4242", "difficulty Normal");
            // Deleting FILE.mods leaves a save with no mod section. The load then takes Normal (1)
            // and clears the force-rare flag set just before.
            File.Delete(SaveFile("other") + ".mods");
            GameFixture.Field("JalsaTec.ResourceBalance45", "SavedForceRare").SetValue(null, true);
            game.Run("load other");
            Assert.Equal(1, GameFixture.Static("JalsaTec.Difficulty29B", "Current"));
            Assert.Null(GameFixture.Static("JalsaTec.ResourceBalance45", "SavedForceRare"));
        }

        [Fact]
        public void AnOldAssemblerGetsItsInputsInTheNewOrderAndItsDroppedInputRefundedAfterASaveAndLoad()
        {
            game.Run("galaxy 4242", "start", "frames 1", "place 2303 46");
            var system = GameMain.data.localLoadedPlanetFactory.factorySystem;
            // The assembler just placed is the last used slot of the pool; it is rewritten by
            // reference into an older layout with three inputs and their served counts.
            ref AssemblerComponent old = ref system.assemblerPool[system.assemblerCursor - 1];
            // The old order is 1302×4, 8269×3, 1101×7. After saving and loading, the inputs are
            // 8269×3 and 1302×4 followed by the recipe's new inputs at 0, and the dropped 1101×7
            // goes to the refund queue.
            old.requires = new[] { 1302, 8269, 1101 };
            old.served = new[] { 4, 3, 7 };
            old.incServed = new int[3];
            string shown = game.Run("save migrated", "load migrated", "factory", "save refunds", "load refunds");
            Assert.Contains("recipe=46 speed=15000 power=" + LDB.items.Select(2303).prefabDesc.workEnergyPerTick + " inputs=8269x3,1302x4,8301x0,8351x0 ", shown);
            Assert.Equal(1, Refunds);
            int before = GameMain.mainPlayer.package.GetItemCount(1101);
            // The refund is paid out over the following frames: after 120 frames the inventory
            // holds exactly 7 more of item 1101, and a tip is shown.
            shown = game.Run("frames 120");
            Assert.Equal(before + 7, GameMain.mainPlayer.package.GetItemCount(1101));
            Assert.Contains("[tip] Astral: previous recipe ingredients returned to your inventory.", shown);
        }

        [Fact]
        public void LoadingAFactoryRefreshesPowerAndSpeedAndLiftsStackSizesToWhatTheyHold()
        {
            game.Run("galaxy 4242", "start", "frames 1", "place 2303 46");
            PlanetFactory factory = GameMain.data.localLoadedPlanetFactory;
            // Spoils the placed machine's power draw and speed, and gives a 500-item stack a stack
            // size of 100. After saving and loading, power and speed match item 2303's prototype
            // again and the stack size rises to 500.
            factory.powerSystem.consumerPool[factory.powerSystem.consumerCursor - 1].workEnergyPerTick = 1;
            factory.factorySystem.assemblerPool[1].speed = 1;
            GameMain.mainPlayer.package.grids[0] = new StorageComponent.GRID { itemId = 1101, count = 500, stackSize = 100 };
            Assert.Contains("assembler 1: item=2303 recipe=46 speed=15000 power=" + LDB.items.Select(2303).prefabDesc.workEnergyPerTick + " ", game.Run("save stale", "load stale", "factory"));
            Assert.Equal(500, GameMain.mainPlayer.package.grids[0].stackSize);
        }

        static int FreePort()
        {
            // Binding port 0 makes the system choose a free loopback port; the listener is stopped
            // at once so the host process can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task AClientJoinsTakesTheHostsSettingsAndDifficultyKeepsItOnASaveWithoutTheSectionAndDropsAPacketOfAnotherBuild()
        {
            game.Run("galaxy 4242", "start", "save plain");
            string run = GameFixture.NewRunDir();
            Directory.CreateDirectory(Path.Combine(run, "saves"));
            // Only the save file is copied, not its .mods section, so the client loads a save
            // without the section.
            File.Copy(SaveFile("plain"), Path.Combine(run, "saves", "plain"));
            int port = FreePort();
            // The host runs on a background task because RunHost blocks until its process exits.
            // It starts a Hard game, sends a packet of build 0.9.0, and serves until the client
            // leaves.
            var host = Task.Run(() => GameFixture.RunHost(GameFixture.NewRun, "galaxy 4242", "difficulty Hard", "start", "mp host " + port,
                "mp receive 1", "mp send JalsaTec.AstralDifficultyPacket29B Schema=2912 Mode=0 ForceRare=False Build=0.9.0", "mp receive 2", "mp serve"));
            // The client joins, sends a packet with mode -1 and then loads the save without the
            // section; the host logs that packet and answers with its own mode 2.
            var (_, client) = GameFixture.RunHost("--run \"" + run + "\"", "mp join " + port, "mp receive 3",
                "mp send JalsaTec.AstralDifficultyPacket29B Schema=2911 Mode=-1 ForceRare=False Build=1.0.0", "load plain", "frames 1");
            string served = (await host).output;
            Assert.Contains("mp: settings of com.jose.modjose.genesistest imported", client);
            Assert.Contains("mp: received AstralDifficultyPacket29B {Schema=2912, Mode=-1, ForceRare=False, Build=1.0.0} from player 1\n"
                + "mp: sent AstralDifficultyPacket29B {Schema=2912, Mode=2, ForceRare=False, Build=1.0.0} to player 1", served);
            // Only one packet is sent to player 1: the reply. Both sides report the other build's
            // packet as an incompatible difficulty.
            Assert.Single(Regex.Matches(served, "sent AstralDifficultyPacket29B .* to player 1"));
            Assert.Contains("dificultad incompatible", served);
            Assert.Contains("dificultad incompatible", client);
            // Every difficulty line of the client reports mode 2, the host's, even after the load,
            // and the last of these lines falls within 200 characters after the "frames 1" echo.
            Assert.Equal(new[] { "2" }, Regex.Matches(client, @"ASTRAL DIFFICULTY \| mode=(\d)").Select(m => m.Groups[1].Value).Distinct());
            Assert.Contains("> frames 1", client.Substring(client.LastIndexOf("ASTRAL DIFFICULTY") - 200));
            Assert.Contains("mp: clients connected 1, left 1", served);
        }

        [Fact]
        public async Task AClientWithoutTheModIsRefused()
        {
            string run = GameFixture.NewRunDir();
            GameFixture.PluginsCopy(run, "JalsaTec.dll");
            int port = FreePort();
            var host = Task.Run(() => GameFixture.RunHost(GameFixture.NewRun, "mp host " + port, "mp serve"));
            var (_, client) = GameFixture.RunHost("--bare --run \"" + run + "\"", "mp join " + port);
            // The refusal names the mod's ID and version on the host and none on the client, and
            // the host then logs one client connected and left.
            Assert.Contains("mp: join refused: com.jose.modjose.genesistest 1.0.0 on the host, none on the client", client);
            Assert.Contains("mp: clients connected 1, left 1", (await host).output);
        }
    }
}
