using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace Astral.Tests
{
    /// <summary>A game session: the new game, its first frame, keys and language.</summary>
    [Collection("game")]
    public class SessionTests
    {
        readonly GameFixture game;

        public SessionTests(GameFixture game) => this.game = game;

        /// <summary>A static field of one of the started plugin's classes.</summary>
        static object Plugin(string type, string field) => AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "JalsaTec")
            .GetType("JalsaTec." + type).GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);

        [Fact]
        public void ANewGameWithASeedTakesTheDifficultyChosenForItAndBeginsTheWorld()
        {
            string shown = game.Run("galaxy 4242", "difficulty Hard", "start");
            Assert.Contains("Astral difficulty: Hard", shown);
            Assert.Contains("game: seed=4242 stars=64", shown);
            Assert.Equal(2, Plugin("Difficulty29B", "Current"));
            Assert.Equal(false, Plugin("ResourceBalance45", "SavedForceRare"));
            game.Run("galaxy 4242", "difficulty Normal", "start");
        }

        [Fact]
        public void WorldChecksRefuseAGalaxyWithoutTheRareStarsOrAZirconiteTargetAndStartAGoodOne()
        {
            string shown = game.Run("galaxy 2 3", "start", "box 1", "galaxy 2 1", "start", "box 1", "galaxy 4242", "start");
            Assert.Contains("MISSING A BLACK HOLE (HORIZONITE) AND A NEUTRON STAR (NEUTRONITE)", shown);
            Assert.Contains("a solid planet outside the starting star system for Zirconite", shown);
            Assert.Equal(2, Regex.Matches(shown, "start refused").Count);
            Assert.Contains("game: seed=4242", shown);
        }

        [Fact]
        public void StarterResourcesBringTheBirthPlanetsVeins21And22ToFiftyNodesOncePerSave()
        {
            string shown = game.Run("galaxy 4242", "start", "planet 101", "planet 102");
            foreach (int vein in new[] { 21, 22 })
            {
                Assert.Single(Regex.Matches(shown, "ASTRAL34C STARTER \\| planet=101 vein=" + vein + " "));
                Assert.True(int.Parse(Regex.Match(shown, "planet 101 .*vein " + vein + ": (\\d+) nodes").Groups[1].Value) >= 50);
            }
            Assert.DoesNotMatch("ASTRAL34C STARTER \\| planet=102", shown);
        }

        [Fact]
        public void AfterAFailedLoadTheFirstFrameOfAGameShowsTheReasonOnce()
        {
            string empty = Directory.CreateDirectory(GameFixture.NewRunDir()).FullName;
            var (_, output) = GameFixture.RunHost("--data \"" + empty + "\" --run \"" + GameFixture.NewRunDir() + "\"", "frames 2", "galaxy 4242", "start", "frames 3");
            Assert.Single(Regex.Matches(output, "Astral initialization failed"));
            Assert.True(output.IndexOf("> start") < output.IndexOf("Astral initialization failed"));
            Assert.Contains("PRE: ", output);
        }
    }
}
