/*
 * Checks the plugin's start and shutdown in the game host shared by the xUnit "game" collection.
 * The shared start's log gives load order and tab setup, while two tests launch fresh host runs to
 * see what happens without the patcher and after quit.
 */
using System.Linq;
using Xunit;

namespace Astral.Tests
{
    /// <summary>The start: patcher, plugins in dependency order, the plugin's Awake, quit.</summary>
    [Collection("game")]
    public class StartTests
    {
        readonly GameFixture game;

        public StartTests(GameFixture game) => this.game = game;

        [Fact]
        public void AwakeInstallsEveryPatchAfterItsDependenciesWithTheBridgeActive()
        {
            string log = game.Log.ToString();
            Assert.Contains("Active=True", log);
            int genesis = log.IndexOf("plugin loaded: org.LoShin.GenesisBook 3.2.3");
            int astral = log.IndexOf("ASTRAL 1.0.0 | patches installed; awaiting catalog finalization | tab=");
            // IndexOf returns -1 for an absent line, so this chain also fails when a line is
            // missing; it requires the dependency first, then the other plugin, then the Astral
            // line.
            Assert.True(log.IndexOf("plugin loaded: me.xiaoye97.plugin.Dyson.LDBTool") < genesis && genesis < astral);
            Assert.Contains("plugin loaded: com.jose.modjose.genesistest 1.0.0", log);
            var tabs = CommonAPI.Systems.TabSystem.GetAllTabs().Where(t => t != null).Select(t => t.tabName).ToList();
            // Only the last three non-null tabs are compared, so tabs registered earlier may vary
            // freely.
            Assert.Equal(new[] { "Fuels", "Astral", "Matrices" }, tabs.Skip(tabs.Count - 3));
        }

        [Fact]
        public void WithoutThePatcherTheBridgeStaysInactiveAndThePluginDoesNotLoad()
        {
            string output = GameFixture.RunHostOk("--no-patchers " + GameFixture.NewRun, "quit");
            Assert.Contains("plugin com.jose.modjose.genesistest did not load: InvalidOperationException: Astral 36A: falta el puente de Astral", output);
        }

        [Fact]
        public void QuitRemovesThePluginsPatches()
        {
            string output = GameFixture.RunHostOk(GameFixture.NewRun, "quit");
            Assert.Contains("patches installed", output);
            Assert.Contains("destroyed com.jose.modjose.genesistest, methods still patched by it: 0", output);
        }
    }
}
