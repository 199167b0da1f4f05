/*
 * Lays out a fresh run whose plugins folder holds a chosen number of copies of the main plugin and
 * of the runtime bridge, and starts a bare host on it. The cases check how the patcher stage
 * reacts to those counts through the host's exit code and output.
 */
using System.IO;
using GameHost;
using Xunit;

namespace Astral.Tests
{
    /// <summary>The patcher stage (Loader.Finish), each case in its own host process on a plugins
    /// folder that the test lays out itself.</summary>
    [Collection("game")]
    public class PatcherTests
    {
        static (int code, string output) Start(int jalsaTecCopies, int bridgeCopies)
        {
            // Each copy gets its own subfolder (j0, j1, b0, …) because copies with the same file
            // name cannot share one folder.
            string run = GameFixture.NewRunDir(), plugins = Path.Combine(run, "BepInEx", "plugins");
            string bridge = Path.Combine(Host.ModsDir, "plugins", "Astral.GenesisBridge.dll");
            for (int i = 0; i < jalsaTecCopies; i++)
                File.Copy(Path.Combine(Host.ModsDir, "plugins", "JalsaTec.dll"), Path.Combine(Directory.CreateDirectory(Path.Combine(plugins, "j" + i)).FullName, "JalsaTec.dll"));
            for (int i = 0; i < bridgeCopies; i++)
                File.Copy(bridge, Path.Combine(Directory.CreateDirectory(Path.Combine(plugins, "b" + i)).FullName, "Astral.GenesisBridge.dll"));
            // RunHost returns the exit code with the output and does not require success, so the
            // stopping case can expect code 1.
            return GameFixture.RunHost("--bare --run \"" + run + "\"");
        }

        [Fact]
        public void OneModAndOneBridgeLoadsTheBridgeAndActivatesIt()
        {
            var (code, output) = Start(1, 1);
            Assert.Equal(0, code);
            Assert.Contains("Active=True", output);
        }

        /// <summary>0 or 2 copies take the same branch (count != 1).</summary>
        [Fact]
        public void TwoModsLeaveStartupUntouched()
        {
            var (code, output) = Start(2, 1);
            Assert.Equal(0, code);
            Assert.Contains("bridge: not loaded", output);
        }

        [Fact]
        public void OneModWithoutExactlyOneBridgeStopsTheStart()
        {
            // One plugin with two bridges: the start is stopped and the host exits with code 1.
            var (code, output) = Start(1, 2);
            Assert.Equal(1, code);
            Assert.Contains("Astral 36A: expected one runtime Genesis bridge", output);
            Assert.Contains("start stopped", output);
        }
    }
}
