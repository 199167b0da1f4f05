/*
 * Checks the items, recipes, techs, models and vein types that the plugin registers against the
 * catalog the shared game loaded (LDB). Cases that need a changed base catalog or a tree-editor
 * change file start child hosts. The one-letter helpers select an entry by ID, and Ids builds an
 * inclusive range. Made pairs an item list with a recipe list position by position, and Requires
 * walks prerequisites to test ancestry. Data puts one JSON entry at the head of a copied data
 * file's array, and Edited writes a change file and returns the host's output with the editor's
 * state file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Astral.Tests
{
    /// <summary>The content Register adds, as the catalog holds it after the load, and the tech-tree editor.</summary>
    [Collection("game")]
    public class RegisterTests
    {
        readonly GameFixture game;

        public RegisterTests(GameFixture game) => this.game = game;

        static ItemProto I(int id) => LDB.items.Select(id);
        static RecipeProto R(int id) => LDB.recipes.Select(id);
        static TechProto T(int id) => LDB.techs.Select(id);
        /// <summary>
        /// Inclusive at both ends: Ids(9252, 9255) yields 9252, 9253, 9254 and 9255. If to equals
        /// from - 1 the range is empty, and anything lower throws.
        /// </summary>
        static IEnumerable<int> Ids(int from, int to) => Enumerable.Range(from, to - from + 1);

        /// <summary>Every item of the list exists and has a recipe of the other list that makes it.</summary>
        static void Made(IEnumerable<int> items, IEnumerable<int> recipes) =>
            Assert.Equal(items, recipes.Select(id => R(id).Results.Single()));

        /// <summary>
        /// A tech passes only if it is published and not hidden, and the failure message names its
        /// ID. A missing ID makes T return null, so the lambda throws instead.
        /// </summary>
        static void Techs(params int[] ids) => Assert.All(ids, id => Assert.True(T(id).Published && !T(id).IsHiddenTech, "tech " + id));

        /// <summary>A model registered for an item, cloned from another item's model.</summary>
        static void Model(int item, int model, int from)
        {
            // The clone is looked up by the expected model ID and the source through the model
            // index of the item it copies. An equal prefab path and renderer type are taken as
            // proof of the clone.
            ModelProto clone = LDB.models.Select(model), source = LDB.models.Select(I(from).ModelIndex);
            Assert.Equal(model, I(item).ModelIndex);
            Assert.Equal((source.PrefabPath, source.RendererType), (clone.PrefabPath, clone.RendererType));
        }

        /// <summary>
        /// Depth-first search over explicit and implicit prerequisites. A revisit makes seen.Add
        /// return false, which ends cycles and shared branches, and a missing tech also ends its
        /// branch. For example, Requires(1991, 1941) passes through 1992, whose chain leads to
        /// 1941.
        /// </summary>
        static bool Requires(int tech, int ancestor, HashSet<int> seen)
        {
            TechProto t = T(tech);
            // A null PreTechsImplicit counts as having no implicit prerequisites.
            return t != null && seen.Add(tech) && t.PreTechs.Concat(t.PreTechsImplicit ?? new int[0]).Any(p => p == ancestor || Requires(p, ancestor, seen));
        }

        [Fact]
        public void CoreItemsInTheAstralTabRecipesAndTheResearchOnTheRoot()
        {
            int tab = game.AstralTab;
            // GridIndex / 1000 gives the tab, so both core items must sit in the plugin's tab.
            Assert.Equal(new[] { tab, tab }, new[] { 8250, 8251 }.Select(id => I(id).GridIndex / 1000));
            Assert.Equal(new[] { EItemType.Resource, EItemType.Material, EItemType.Matrix }, Ids(8250, 8252).Select(id => I(id).Type));
            Made(new[] { 8250, 8251, 8252 }, new[] { 9250, 9251, 9254 });
            Assert.All(Ids(9252, 9255), id => Assert.NotNull(R(id)));
            // Register makes 1941 its parent; the tree steps of Finish hang it below 1992, which still leads to 1941.
            Assert.True(Requires(1991, 1941, new HashSet<int>()));
        }

        [Fact]
        public void TheFoundryHasAModelClonedFromTheFurnaceOrIsSkippedWhenTheModelIsTaken()
        {
            // Item 8253 takes model 850, cloned from item 2302's model, and recipe 9256 makes it.
            Model(8253, 850, 2302);
            Made(new[] { 8253 }, new[] { 9256 });
            // A child host whose models.json already holds ID 850. The foundry item and its recipe
            // are skipped with a message naming the model, and the later marker shows that the
            // rest of the registration still ran.
            var (_, taken) = GameFixture.RunHost(Data("models.json", "{'ID': 850, 'Name': 'taken'}"), "show item 8253", "show recipe 9256", "quit");
            Assert.Contains("JOSE FUNDICION OMITIDA | modelo ocupado: 850", taken);
            Assert.Contains("JOSE LAB PRE |", taken);
            Assert.Contains("item 8253: none", taken);
            Assert.Contains("recipe 9256: none", taken);
        }

        [Fact]
        public void IndustryMachinesProRecipesAndTechs()
        {
            int[] looks = { 2304, 2302, 2319, 2002, 2003, 2014 };
            // Machine i is item 8270 + i with model 852 + i, cloned from looks[i]; for example, i
            // = 2 gives item 8272 and model 854 from item 2319.
            Assert.All(Ids(0, 5), i => Model(8270 + i, 852 + i, looks[i]));
            Made(Ids(8270, 8275), Ids(9280, 9285));
            // Ids(9290, 9300) covers eleven recipes, and each must be explicit with a name ending
            // in Pro.
            Assert.All(Ids(9290, 9300), id => Assert.True(R(id).Explicit && R(id).Name.EndsWith("Pro")));
            Techs(1994, 1995, 1996);
        }

        [Fact]
        public void ProgressionOresStellarPartsSailUniversalAndAdvancedMachines()
        {
            Assert.All(new[] { 8276, 8277 }, id => Assert.Equal(EItemType.Resource, I(id).Type));
            // The five items 8278–8282 plus 8286 pair with the six recipes 9302–9307. Recipes 9301
            // and 9308 lie outside that pairing and make items 1501 and 6006.
            Made(Ids(8278, 8282).Append(8286), Ids(9302, 9307));
            Assert.Equal((1501, 6006), (R(9301).Results[0], R(9308).Results[0]));
            int[] bases = { 2307, 2308, 2310 };
            // The same clone pattern: item 8283 + i gets model 858 + i from bases[i], so 8285 gets
            // model 860 from item 2310.
            Assert.All(Ids(0, 2), i => Model(8283 + i, 858 + i, bases[i]));
            Made(Ids(8283, 8285), Ids(9309, 9311));
            Techs(1997, 1998, 1999);
        }

        [Fact]
        public void ExpansionItemsRecipesAssemblerModelAndTechs()
        {
            Assert.All(Ids(8254, 8269), id => Assert.NotNull(I(id)));
            Assert.All(Ids(9258, 9274), id => Assert.NotNull(R(id)));
            Model(8269, 851, 2303);
            Techs(1992, 1993);
            // Recipes 9273 and 9274 are explicit and both hang on tech 1993.
            Assert.All(new[] { 9273, 9274 }, id => Assert.True(R(id).Explicit && R(id).preTech.ID == 1993));
        }

        [Fact]
        public void Session10ComponentsNobleGasFluidsAndTechs()
        {
            Made(Ids(8287, 8297), Ids(9312, 9322));
            // Of the eleven components only 8288, 8289 and 8290 are fluids; Where keeps the order,
            // so the sequence must match exactly.
            Assert.Equal(new[] { 8288, 8289, 8290 }, Ids(8287, 8297).Where(id => I(id).IsFluid));
            Assert.Equal(1502, R(9330).Results[0]);
            Techs(1988, 1989);
        }

        [Fact]
        public void Astral25Matrices()
        {
            Assert.All(new[] { 8298, 8299 }, id => Assert.Equal(EItemType.Matrix, I(id).Type));
            Made(new[] { 8298, 8299 }, new[] { 9333, 9334 });
        }

        [Fact]
        public void TechRoots()
        {
            Assert.Contains(1900, T(1964).PreTechs);
            Techs(1964, 1965, 1966, 1968, 1969);
        }

        [Fact]
        public void Industry29ItemsRecipesTechsRetiredWellsAndVeinTypes()
        {
            // Items 8372 and 8373 must still exist in the catalog even though they appear among
            // the retired items below.
            Assert.All(Ids(8350, 8373).Concat(new[] { 8300, 8301 }), id => Assert.NotNull(I(id)));
            // RegisterIndustry29 adds 9344, 9345, 9360-9368, 9370 and 9371 (9369 is only reserved).
            Assert.All(new[] { 9344, 9345, 9370, 9371 }.Concat(Ids(9360, 9368)).Concat(Ids(9400, 9417)).Concat(Ids(9430, 9432)), id => Assert.NotNull(R(id)));
            // 1987 is there too, hidden: 37C merges it into 1988.
            Techs(Ids(1970, 1986).ToArray());
            Assert.NotNull(T(1987));
            // RetiredItems is read from the plugin's static state through reflection; Subset
            // checks that 8372 and 8373 both lie within it.
            var retired = (HashSet<int>)GameFixture.Static("JalsaTec.Plugin", "RetiredItems");
            Assert.Subset(retired, new HashSet<int> { 8372, 8373 });
            // Vein types 25 to 28 must carry these four names in this order.
            Assert.Equal(new[] { "Germanite", "Zirconite", "Magma", "Mercury" }, Ids(25, 28).Select(id => LDB.veins.Select(id).Name));
        }

        [Fact]
        public void Chemistry31Release40Release45AndReplicator42()
        {
            Assert.All(Ids(8374, 8378), id => Assert.NotNull(I(id)));
            Assert.All(Ids(9440, 9451), id => Assert.NotNull(R(id)));
            Assert.Contains(9455, T(1986).UnlockRecipes);
            Assert.Equal(new[] { 6242, 6241 }, new[] { 9460, 9461 }.Select(id => R(id).Results[0]));
            // Exactly one tech unlocks 9460 or 9461, and it is 1987, the hidden tech checked
            // above.
            Assert.Equal(new[] { 1987 }, LDB.techs.dataArray.Where(t => t.UnlockRecipes.Contains(9460) || t.UnlockRecipes.Contains(9461)).Select(t => t.ID));
            Assert.All(new[] { 2930, 2931 }, id => Assert.Equal(new[] { 7 }, T(id).UnlockFunctions));
        }

        [Fact]
        public void DriveUpgradesAreClonesOf2906AndAForeignTechOnTheirIdsStopsRegister()
        {
            // Each of 2907–2911 shares 2906's icon and has a Level equal to its ID minus 2900; for
            // example, 2909 is level 9.
            Assert.All(Ids(2907, 2911), id => Assert.Equal((T(2906).IconPath, id - 2900), (T(id).IconPath, T(id).Level)));
            // ApplyDrive32 moves the chain two steps down: 2909 is the repeatable one and 2910/2911 are retired.
            Assert.Equal(10000, T(2909).MaxLevel);
            Assert.True(T(2910).IsHiddenTech && T(2911).IsHiddenTech);
            // A child host whose techs.json already holds ID 2909: registration stops with an
            // InvalidOperationException naming that ID.
            var (_, foreign) = GameFixture.RunHost(Data("techs.json", "{'ID': 2909, 'Name': 'Foreign'}"), "quit");
            Assert.Contains("JOSE LAB FAIL PRE | System.InvalidOperationException: JOSE20: ID de motor ajeno ocupado: 2909", foreign);
        }

        [Fact]
        public void EarlySailsComeBeforeTheFirstSailLifeTech()
        {
            Assert.All(new[] { 2920, 2921 }, id => Assert.Equal(new[] { 12 }, T(id).UnlockFunctions));
            // 2920 leads to 2921, and 2921 is a prerequisite of 2101, so both early sails come
            // before it.
            Assert.Equal(new[] { 2920 }, T(2921).PreTechs);
            Assert.Contains(2921, T(2101).PreTechs);
        }

        [Fact]
        public void Polish34AddsTech1990WithTheAdvancedSphereComponentAndMega21NothingWithoutItsMod()
        {
            // Exactly one tech unlocks recipe 9330, and it is 1990, which requires 1996. Without
            // the mega-structure mod, 1967 stays absent.
            Assert.Equal(new[] { 1990 }, LDB.techs.dataArray.Where(t => t.UnlockRecipes.Contains(9330)).Select(t => t.ID));
            Assert.Contains(1996, T(1990).PreTechs);
            Assert.Null(T(1967));
        }

        [Fact]
        public void TheTreeEditorAppliesAValidChangeFileAndAddsANewTech()
        {
            // Two changes in one file: an edit of 1962, and a new tech 1967 under 1991 that claims
            // recipe 9312. Edited turns the single quotes into double quotes.
            var (shown, state) = Edited("{'id':1962,'name':'Rama editada','description':'','x':60,'y':-90,'parents':[1901],'items':[6001],'points':[30],'hashes':7200,'unlocks':[9312]},"
                + "{'id':1967,'isNew':true,'name':'Nueva','description':'','x':31,'y':-60,'parents':[1991],'items':[8252],'points':[10],'hashes':36000,'unlocks':[9312]}", "show tech 1962", "show tech 1967", "show recipe 9312");
            // The state file begins with the outcome and the number of applied changes, here 2.
            Assert.StartsWith("APLICADO: 2", state);
            Assert.Contains("  name = Rama editada\n", shown);
            Assert.Contains("  HashNeeded = 7200\n", shown);
            // The new tech gets an icon tag built from its ID.
            Assert.Contains("  IconTag = jose-editor-1967\n", shown);
            Assert.Contains("  PreTechs = [1991]\n", shown);
            // 1962's rewards are not edited, so the recipe that the new 1967 claims leaves its list.
            Assert.Contains("  UnlockRecipes = []\n", shown);
            // Recipe 9312 now names the new 1967 as its tech.
            Assert.Contains("  preTech = 1967\n", shown);
        }

        [Fact]
        public void TheTreeEditorRefusesACycleOrAMissingTechAndKeepsTheTree()
        {
            // Making 1991 a parent of 1992 closes a cycle, because 1991 already hangs below 1992.
            // The whole file is refused, and 1992 keeps its prerequisite 1970 and its name.
            var (shown, state) = Edited("{'id':1992,'name':'Ciclo','description':'','x':21,'y':-64,'parentsEdited':true,'parents':[1991],'items':[8267],'points':[60],'hashes':3600,'unlocks':[]}", "show tech 1992");
            Assert.StartsWith("RECHAZADO: Ciclo de investigación en 1991", state);
            Assert.Contains("  PreTechs = [1970]\n", shown);
            Assert.Contains("  name = Optics and Gravitation\n", shown);
            (_, state) = Edited("{'id':1960,'name':'Falta','description':'','x':0,'y':0,'parents':[],'items':[6001],'points':[1],'hashes':60,'unlocks':[]}");
            Assert.StartsWith("RECHAZADO: Tecnología inexistente o retirada: 1960", state);
        }

        /// <summary>Options for a child host on a copy of the base catalog with one entry added to a file.</summary>
        static string Data(string file, string entry)
        {
            // The entry goes right after the first '[' and is followed by a comma, so it becomes
            // the array's first element; this needs the array to hold at least one entry already.
            string dir = GameFixture.DataCopy(file, text => text.Insert(text.IndexOf('[') + 1, entry.Replace('\'', '"') + ","));
            // The copied folder replaces the base data for that child host, which starts a fresh
            // run.
            return "--data \"" + dir + "\" " + GameFixture.NewRun;
        }

        /// <summary>Starts a child host whose run folder holds the given cambios.json; returns what the
        /// commands showed and estado.txt.</summary>
        static (string shown, string state) Edited(string technologies, params string[] commands)
        {
            // A fresh run whose tree-editor config folder holds the given technologies in a schema
            // 1 change file.
            string run = GameFixture.NewRunDir("BepInEx/config/JOSE_Arbol/cambios.json", "{\"schema\":1,\"technologies\":[" + technologies.Replace('\'', '"') + "]}");
            string folder = Path.Combine(run, "BepInEx", "config", "JOSE_Arbol"), output = GameFixture.RunHostOk("--run \"" + run + "\"", commands.Append("quit").ToArray());
            // After the run, the editor has written catalogo-base.json beside the change file and
            // recorded the accepted or refused outcome in estado.txt.
            Assert.True(File.Exists(Path.Combine(folder, "catalogo-base.json")));
            return (output, File.ReadAllText(Path.Combine(folder, "estado.txt")));
        }
    }
}
