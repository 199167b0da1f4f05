using System;
using System.IO;
using GameHost;
using Xunit;

namespace Astral.Tests
{
    /// <summary>The patcher stage (Loader.Finish) on plugins folders that each test lays out itself.</summary>
    public class PatcherTests
    {
        static (Host host, StringWriter log) Start(int jalsaTecCopies, int bridgeCopies)
        {
            var log = new StringWriter();
            var host = new Host(Path.Combine(Path.GetTempPath(), "astral-" + Guid.NewGuid().ToString("N")), log);
            host.Layout(false);
            string bridge = Path.Combine(Host.ModsDir, "plugins", "Astral.GenesisBridge.dll");
            for (int i = 0; i < jalsaTecCopies; i++)
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(host.PluginsDir, "j" + i)).FullName, "JalsaTec.dll"), "");
            for (int i = 0; i < bridgeCopies; i++)
                File.Copy(bridge, Path.Combine(Directory.CreateDirectory(Path.Combine(host.PluginsDir, "b" + i)).FullName, "Astral.GenesisBridge.dll"));
            return (host, log);
        }

        [Fact]
        public void OneModAndOneBridgeLoadsTheBridgeAndActivatesIt()
        {
            var (host, log) = Start(1, 1);
            Assert.True(host.RunPatchers());
            Assert.Contains("bridge: loaded from " + host.PluginsDir, log.ToString());
            Assert.Contains("Active=True", log.ToString());
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void ZeroOrTwoModsLeaveStartupUntouched(int copies)
        {
            var (host, log) = Start(copies, 1);
            Assert.True(host.RunPatchers());
            Assert.Contains("bridge: not loaded", log.ToString());
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void OneModWithoutExactlyOneBridgeStopsTheStart(int bridges)
        {
            var (host, log) = Start(1, bridges);
            Assert.False(host.RunPatchers());
            Assert.Contains("Astral 36A: expected one runtime Genesis bridge", log.ToString());
            Assert.Contains("start stopped", log.ToString());
        }
    }
}
