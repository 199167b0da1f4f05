/*
 * Runs child hosts with one optional mod loaded through --with and checks the marker lines and
 * catalog entries that the plugin's step for that mod prints. The shared game is used to check
 * that neither mod's step runs when its mod is absent. Entry cuts one entry's block out of a
 * host's output, so later assertions see only that entry's fields. The renamed-field case uses
 * Mono.Cecil to rewrite the stacking mod's assembly into this run's own plugins copy, so the
 * shared mods folder is left as it was.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GameHost;
using Mono.Cecil;
using Xunit;

namespace Astral.Tests
{
    /// <summary>The plugin's parts for the optional mods MoreMegaStructure and
    /// AssemblerVerticalConstruction: with a mod (child hosts started with --with NAME) and without
    /// either (the shared game).</summary>
    [Collection("game")]
    public class OptionalModsTests
    {
        /// <summary>
        /// The shared game host of the "game" collection; only the last case reads its log and
        /// catalog.
        /// </summary>
        readonly GameFixture game;

        public OptionalModsTests(GameFixture game) => this.game = game;

        /// <summary>The lines that a show command printed for one entry, e.g. "recipe 9340" (its first
        /// or last showing).</summary>
        static string Entry(string output, string entry, bool last = false)
        {
            // The leading newline and the trailing colon-newline make the key match only a heading
            // line of its own, not the same words inside another line.
            string key = "\n" + entry + ":\n";
            // With last set, the final showing is taken, for an entry shown both before and after
            // a command that changes it. If the key is absent, at is -1 and the next call throws,
            // which fails the test.
            int at = last ? output.LastIndexOf(key, StringComparison.Ordinal) : output.IndexOf(key, StringComparison.Ordinal);
            // The block ends at the next "\n> " prompt echo, so it holds the heading and the field
            // lines of that one show command. If no prompt follows, IndexOf gives -1, the length
            // turns negative and Substring throws.
            return output.Substring(at, output.IndexOf("\n> ", at, StringComparison.Ordinal) - at);
        }

        [Fact]
        public void MegaStructureRocketsGetStellarRoutesAndTheMegaTimesScaleWithTheDifficulty()
        {
            // One fresh run shows recipe 234 before "difficulty Hard" and "start", then shows it
            // again, so its first and last showings differ only by the difficulty.
            string output = GameFixture.RunHostOk("--with MoreMegaStructure " + GameFixture.NewRun,
                "show recipe 9340", "show tech 1967", "show recipe 234", "show recipe 72", "show item 1503", "galaxy", "difficulty Hard", "start", "show recipe 234", "quit");
            Assert.Contains("JOSE21 MEGA | MoreMegaStructure detectado | cohetes estelares=9340,9341,9342,9343,9452,9453,9454 | tech=1967", output);
            Assert.Contains("ASTRAL37C COHETES | tech=1967 | estelares=9340<-338,9341<-341,9342<-342,9343<-83,9452<-339,9453<-340,9454<-372", output);
            Assert.Contains("JOSE21 MEGA FINAL | cohetes estelares=7 | recetas 234,235 capturadas para la dificultad", output);
            string stellar = Entry(output, "recipe 9340");
            Assert.Contains("  Items = [9488,1502,8282]", stellar);
            Assert.Contains("  ResultCounts = [3]", stellar);
            Assert.Contains("  iconSprite = MoreMegaStructure/recipe-338 ", stellar);
            string tech = Entry(output, "tech 1967");
            Assert.Contains("  UnlockRecipes = [9340,9341,9342,9343,9452,9453,9454]", tech);
            Assert.Contains("  PreTechs = [1998]", tech);
            // GridIndex holds the tab in its thousands: 3105 / 1000 = 3. The carrier recipe 72
            // must sit in recipe 234's tab, and item 1503 must take recipe 72's exact cell.
            int megaTab = GameFixture.Number(Entry(output, "recipe 234"), "GridIndex = (\\d+)") / 1000;
            string carrierCell = Regex.Match(Entry(output, "recipe 72"), "GridIndex = (\\d+)").Groups[1].Value;
            Assert.Equal(megaTab, int.Parse(carrierCell) / 1000);
            Assert.Contains("  GridIndex = " + carrierCell + "\n", Entry(output, "item 1503"));
            int normal = GameFixture.Number(Entry(output, "recipe 234"), "TimeSpend = (\\d+)");
            // Hard scales the time by 1.5: a normal TimeSpend of 600 must show as 900 in the last
            // showing. Math.Round rounds a half to the even neighbour.
            Assert.Contains("  TimeSpend = " + (int)Math.Round(normal * 1.5) + "\n", Entry(output, "recipe 234", true));
        }

        [Fact]
        public void VerticalStackingConfiguresTheFourAssemblerFamilies()
        {
            string output = GameFixture.RunHostOk("--with AssemblerVerticalConstruction " + GameFixture.NewRun, "quit");
            Assert.Contains("JOSE19 VERTICAL READY | AVC=1.0.0 | edificios configurados=14 | sin modificar la DLL externa", output);
        }

        [Fact]
        public void AStackingModWithARenamedSettingFieldOnlyWarnsAndTheLoadGoesOn()
        {
            // A fresh run folder with its own plugins copy; the rewritten assembly is written into
            // that copy, so only this run sees it.
            string run = GameFixture.NewRunDir(), plugins = GameFixture.PluginsCopy(run);
            using (var avc = AssemblyDefinition.ReadAssembly(Path.Combine(Host.ModsDir, "optional", "AssemblerVerticalConstruction.dll")))
            {
                // Renames the field lapJoint of ModelSetting so the plugin cannot find it. Single
                // throws if the field is absent or duplicated, which fails the test before any
                // host starts.
                avc.MainModule.GetType("AssemblerVerticalConstruction.ModelSetting").Fields.Single(f => f.Name == "lapJoint").Name = "lapJointOffset";
                avc.Write(Path.Combine(plugins, "AssemblerVerticalConstruction.dll"));
            }
            // A bare start on that folder: the stacking step reports its InvalidOperationException
            // as not applied, while the load still reaches ASTRAL READY.
            string output = GameFixture.RunHostOk("--bare --run \"" + run + "\"", "quit");
            Assert.Contains("JOSE19 VERTICAL NO APLICADO | System.InvalidOperationException: AVC: falta campo ModelSetting.lapJoint", output);
            Assert.Contains("ASTRAL READY", output);
        }

        [Fact]
        public void WithoutEitherModNeitherModsStepRuns()
        {
            // The shared game runs without either mod, so its log has neither step's marker, and
            // tech 1967, which the mega-structure step adds, is not in the catalog.
            Assert.DoesNotContain("JOSE21", game.Log.ToString());
            Assert.DoesNotContain("JOSE19", game.Log.ToString());
            Assert.False(LDB.techs.Exist(1967));
        }
    }
}
