/*
 * Drives the shared game through console commands and checks its output and the plugin's static
 * state for a new game. This covers the chosen difficulty, the galaxy checks, the starter veins,
 * normal and fast starts, the first-frame move of the drive techs, the kit and report keys, and
 * language switches. Cases that need their own files, such as a translation file or an empty data
 * folder, run in child hosts. The first case ends by starting a Normal game again for the cases
 * that follow.
 */
using System;
using System.IO;
using System.Linq;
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

        [Fact]
        public void ANewGameWithASeedTakesTheDifficultyChosenForItAndBeginsTheWorld()
        {
            // Between choosing the difficulty and starting, the force-rare flag is still unset;
            // the start sets it to false.
            string shown = game.Run("galaxy 4242", "difficulty Hard");
            Assert.Null(GameFixture.Static("JalsaTec.ResourceBalance45", "SavedForceRare"));
            shown += game.Run("start");
            Assert.Contains("Astral difficulty: Hard", shown);
            Assert.Contains("game: seed=4242 stars=64", shown);
            Assert.Contains("ASTRAL DIFFICULTY | mode=2 factor=1.5", shown);
            Assert.Equal(false, GameFixture.Static("JalsaTec.ResourceBalance45", "SavedForceRare"));
            game.Run("galaxy 4242", "difficulty Normal", "start");
        }

        [Fact]
        public void WorldChecksRefuseAGalaxyWithoutTheRareStarsOrAZirconiteTargetAndStartAGoodOne()
        {
            // The first two galaxies each fail one world check, so exactly two starts are refused
            // before seed 4242 starts.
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
                // Single shows that each vein is raised only once even though both planets are
                // shown; planet 102 gets no starter line at all.
                Assert.Single(Regex.Matches(shown, "ASTRAL34C STARTER \\| planet=101 vein=" + vein + " "));
                Assert.True(GameFixture.Number(shown, "planet 101 .*vein " + vein + ": (\\d+) nodes") >= 50);
            }
            Assert.DoesNotMatch("ASTRAL34C STARTER \\| planet=102", shown);
        }

        [Fact]
        public void ANormalStartSetsTheStartingItemsAndAFastStartResearchesWhatThePlayerCanPayAndGivesTheKit()
        {
            string normal = game.Run("galaxy 4242", "faststart off", "start", "frames 1", "package");
            Assert.Contains("ASTRAL35A NORMAL START", normal);
            Assert.Matches("package:.* 2101x5 .*2201x10 2203x12", normal);
            // With fast start on, tech 1900 is still unresearched right after start. The first
            // frame researches it and hands out the fast kit.
            string fast = game.Run("galaxy 4242", "faststart on", "start", "history tech 1900", "frames 1", "history tech 1900", "package");
            Assert.Contains("tech 1900: not researched", fast);
            Assert.Contains("ASTRAL36F FAST START | research unlocked=", fast);
            Assert.Contains("tech 1900: researched", fast);
            Assert.Matches("package:.* 2002x900 .*2012x200 .*6241x100", fast);
        }

        [Fact]
        public void TheFirstFrameMovesOldDriveStatesTo2909AndCruiseSpeedFollows()
        {
            // Sets up an old drive state before the first frame: tech 2911 at 14 and techs 2902
            // and 1202 researched, with recipe 116 still locked. The frame moves the state onto
            // 2909 at level 12, unlocks recipe 116, and raises cruise speed from 1000 to 2000.
            string shown = game.Run("galaxy 4242", "start", "history key 1948318020", "history tech 2911 14", "history tech 2902 1 researched",
                "history tech 1202 0 researched", "history recipe 116", "game", "frames 1", "history tech 2909", "game", "history recipe 116");
            Assert.Contains("recipe 116: locked", shown);
            Assert.Contains("recipe 116: unlocked", shown);
            Assert.Contains("cruise=1000", shown);
            Assert.Contains("tech 2909: not researched level=12/", shown);
            Assert.Contains("cruise=2000", shown);
            // The first frame also writes a state file into the config folder.
            Assert.True(File.Exists(Path.Combine(game.Host.ConfigDir, "JOSE_Energia_21.txt")));
        }

        [Fact]
        public void Release45UnlocksRecipes9460And9461OnceTech1987IsResearched()
        {
            string shown = game.Run("galaxy 4242", "start", "history tech 1987 0 researched", "history recipe 9460", "frames 1", "history recipe 9460", "history recipe 9461");
            Assert.Contains("recipe 9460: locked", shown);
            Assert.Contains("recipe 9460: unlocked", shown);
            Assert.Contains("recipe 9461: unlocked", shown);
        }

        [Fact]
        public void KitKeysNeedSandboxToolsF7QueuesResearchAndF9ReportsWhileTheGameGoesOn()
        {
            // With sandbox tools off, the kit keys F8 and F6 print nothing.
            string off = game.Run("galaxy 4242", "start", "frames 1", "sandbox off", "key F8", "key F6");
            Assert.DoesNotContain("KIT", off);
            // With sandbox on, both kits arrive. F7 and F9 then work with sandbox off, and the
            // game keeps ticking (tick 8).
            string on = game.Run("sandbox on", "key F8", "key F6", "sandbox off", "key F7", "key F9", "frames 1", "game");
            Assert.Contains("JOSE KIT | id=2203 | recibido=8/8", on);
            Assert.Contains("JOSE INDUSTRY KIT | item=3008 | received=8", on);
            Assert.Contains("Astral: queued ", on);
            Assert.Contains("ASTRAL ZIRCONITE | seed=4242", on);
            Assert.Contains("ASTRAL29E GEO DIAGNOSTIC", on);
            Assert.Contains("Astral: diagnostic report written", on);
            Assert.Contains("game: seed=4242 stars=64 fast start=False tick=8 ", on);
            // Eight more F7 presses queue only seven techs; the output then ends with the advice
            // line and a frame line.
            string full = game.Run(Enumerable.Repeat("key F7", 8).ToArray());
            Assert.Equal(7, Regex.Matches(full, "Astral: queued ").Count);
            Assert.Matches("Astral: check the research queue and prerequisites\\.\\s+frame \\d+\\s*$", full);
        }

        [Fact]
        public void ALanguageSwitchRefreshesTheCatalogsNamesOnceWithGenesisTranslations()
        {
            Assert.Contains("name = Nitrógeno", game.Run("language es", "frames 1", "show item 6220"));
            // A name overwritten by hand stays through later frames and is rewritten only by the
            // next language switch.
            LDB.items.Select(6220).name = "stale";
            string shown = game.Run("frames 2", "show item 6220", "language en", "frames 1", "show item 6220");
            Assert.Contains("name = stale", shown);
            Assert.Contains("name = Nitrogen", shown);
        }

        [Fact]
        public void ATranslationFileBesideGenesisBookGivesTheModsTextsInChineseAndSpanish()
        {
            // The translation file sits in the run's plugins folder and keys each text by its
            // English name, giving one Chinese and one Spanish form.
            string run = GameFixture.NewRunDir("BepInEx/plugins/astral-zh.json", "[{\"key\":\"Nebulite Assembler\",\"zh\":\"星云装配机\",\"es\":\"Ensambladora de nebulita\"}]");
            string shown = GameFixture.RunHostOk("--run \"" + run + "\"", "language zh", "frames 1", "show item 8270", "language es", "frames 1", "show item 8270");
            Assert.Contains("name = 星云装配机", shown);
            Assert.Contains("name = Ensambladora de nebulita", shown);
        }

        [Fact]
        public void AfterAFailedLoadTheFirstFrameOfAGameShowsTheReasonOnce()
        {
            string empty = Directory.CreateDirectory(GameFixture.NewRunDir()).FullName;
            // An empty data folder makes the plugin's load fail. The reason is not shown during
            // the frames before the game; it appears once, at the first frame after start.
            var (_, output) = GameFixture.RunHost("--data \"" + empty + "\" --run \"" + GameFixture.NewRunDir() + "\"", "frames 2", "galaxy 4242", "start", "frames 3");
            Assert.Single(Regex.Matches(output, "Astral initialization failed"));
            Assert.True(output.IndexOf("> start") < output.IndexOf("Astral initialization failed"));
            Assert.Contains("PRE: ", output);
        }
    }
}
