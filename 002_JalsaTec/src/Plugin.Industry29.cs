/*
 * Adds an industrial content set to the game's data tables (LDB) and rewires existing entries
 * around it. The Register methods first check that every planned item, recipe and tech id is free,
 * then add new materials, alternative recipes and placeholder techs. The Apply methods then select
 * those entries and existing ones by id from LDB to change their inputs, times, costs,
 * prerequisites and unlocks, so the entries must already be there. Other methods lay out tech-tree
 * positions and recipe grid slots, and copy prototype speeds into factories that are already
 * placed. RecipeOwners, RetiredRecipes, TimeBases29 and the recipes and items lists are shared
 * across these steps.
 */
using BepInEx;
using HarmonyLib;
using CommonAPI;
using CommonAPI.Systems;
using crecheng.DSPModSave;
using NebulaAPI;
using NebulaAPI.Interfaces;
using NebulaAPI.Packets;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalsaTec
{
    public sealed partial class Plugin : BaseUnityPlugin, IModCanSave, IMultiplayerModWithSettings
    {
        /// <summary>
        /// Sets tech 1202's cost to two matrices, adds Research and 1124 to its prerequisites, and
        /// replaces its description. It then moves techs 1994 and 1965 onto late matrices and drops
        /// prerequisite 1969 from them.
        /// </summary>
        private void ApplyScience35B()
        {
            var standard = LDB.techs.Select(1202);
            standard.Items = new[] { 6003, Matrix };
            standard.ItemPoints = new[] { 120, 100 };
            // Clone gives the override arrays their own copies, so a later replacement of Items or
            // ItemPoints does not change them.
            standard.PropertyOverrideItems = (int[])standard.Items.Clone();
            standard.PropertyItemCounts = (int[])standard.ItemPoints.Clone();
            standard.PropertyOverrideItemArray = new IDCNT[0];
            // Distinct keeps a prerequisite that was already present from appearing twice.
            standard.PreTechs = standard.PreTechs.Concat(new[] { Research, 1124 }).Distinct().ToArray();
            standard.Desc = Text("Nivel III: requiere ciencia amarilla y multicolor. Abre procesadores y fabricación industrial avanzada.");
            standard.Conclusion = standard.Desc;

            foreach (var id in new[] { 1994, 1965 })
            {
                // Only Items is replaced here, so each tech keeps its existing ItemPoints, matched
                // to the new items by position.
                var t = LDB.techs.Select(id);
                t.Items = new[] { CyberMatrix29B, EclipsedPhoton25 };
                t.PropertyOverrideItems = (int[])t.Items.Clone();
                t.PreTechs = t.PreTechs.Where(x => x != 1969).Concat(new[] { StellarTech }).Distinct().ToArray();
                // A null implicit-prerequisite array is treated as empty, so the filter always
                // yields an array.
                t.PreTechsImplicit = (t.PreTechsImplicit ?? new int[0]).Where(x => x != 1969).ToArray();
                t.Desc = Text("Rutas Pro tardías con ciencia cibernética y mercurial. Conservan ingredientes exóticos y requisitos originales de producto; no requieren fabricar ciencia de confinamiento estelar.");
                t.Conclusion = t.Desc;
            }
        }

        #region Astral 29 industrial economy
        /// <summary>
        /// Throws InvalidOperationException before adding anything if any planned item or recipe id
        /// is already in LDB, so a collision stops registration instead of overwriting an entry. Id
        /// 9369 is checked but never added; it is only recorded in RetiredRecipes, which later
        /// loops skip.
        /// </summary>
        private void RegisterIndustry29()
        {
            foreach (var id in new[] { Salts29, PetroCrystal29, NebCon29, Insulator29, Additive29, Glass29, HorizonMetal29, NeutronMetal29 })
                if (LDB.items.Exist(id)) throw new InvalidOperationException("Astral29: objeto ocupado " + id);
            foreach (var id in new[] { 9344, 9345, 9360, 9361, 9362, 9363, 9364, 9365, 9366, 9367, 9368, 9369, 9370, 9371 })
                if (LDB.recipes.Exist(id)) throw new InvalidOperationException("Astral29: receta ocupada " + id);

            // The arguments are item id, name, description, icon file, recipe id, kind, handcraft
            // flag, inputs, input counts, output count, ticks and owning tech. Here 2 of 1007 and
            // 1 of 1005 give 3 Salts29 in 240 ticks, owned by tech 1971.
            AddMaterial29(Salts29, "Sales petroquímicas", "Fracción mineral recuperada de petróleo para maquinaria y sellado industrial.", "sales-petroquimicas.png", 9344, 3, false, new[] { 1007, 1005 }, new[] { 2, 1 }, 3, 240, 1971);
            AddMaterial29(PetroCrystal29, "Cristal de petróleo", "Cristal técnico de sales y alquitrán, para maquinaria estándar y circuitos.", "cristal-petroleo.png", 9345, 2, false, new[] { Salts29, 1114 }, new[] { 3, 1 }, 2, 360, 1972);
            // This is the only material marked handcraftable, and its owner is tech 1.
            // ApplyScience29 also adds recipe 9360 to tech 1's unlocks.
            AddMaterial29(NebCon29, "Concentrado de nebulita", "Mineral triturado para aislamiento, vidrio y resonadores.", "nebulita-concentrada29.png", 9360, 1, true, new[] { Mineral, 1005 }, new[] { 2, 1 }, 2, 120, 1);
            AddMaterial29(Insulator29, "Cerámica aislante nebulítica", "Aislante cerámico para logística, almacenamiento y producción.", "ceramica-aislante29.png", 9361, 1, false, new[] { NebCon29, 1005 }, new[] { 1, 2 }, 2, 120, JoseRoot13);
            AddMaterial29(Additive29, "Aditivo sulfurado", "Aditivo consumible que mejora rutas alternativas de metalurgia y carbono.", "aditivo-sulfurado29.png", 9362, 2, false, new[] { 6207, 8255 }, new[] { 2, 1 }, 3, 180, 1973);
            AddMaterial29(Glass29, "Vidrio fotoconductor", "Vidrio nebulítico conductor para prismas, lentes y circuitos ópticos.", "vidrio-fotoconductor29.png", 9363, 1, false, new[] { 1110, NebCon29 }, new[] { 2, 1 }, 2, 180, 1970);
            AddMaterial29(HorizonMetal29, "Lingote de horizonte", "Derivado sencillo de horizontita para rutas tempranas eficientes de motores.", "lingote-horizonte29.png", 9364, 1, false, new[] { Plugin.HorizonOre }, new[] { 1 }, 1, 120, 1974);
            AddMaterial29(NeutronMetal29, "Lingote neutrónico", "Derivado sencillo de neutronita para componentes mecánicos tempranos.", "lingote-neutronico29.png", 9365, 1, false, new[] { Plugin.NeutronOre }, new[] { 1 }, 1, 120, 1975);
            // These alternative recipes make existing items, not new ones. RecipeOwners ties each
            // one to one of the techs 1970–1975 registered at the end of this method.
            AddRecipe(9366, "Motor eléctrico — Advanced", 813, 4, true, new[] { 1202, 8278 }, new[] { 1, 1 }, 1203, 4, 120);
            RecipeOwners[9366] = 1974;
            AddRecipe(9367, "Componente mecánico básico — Advanced", 814, 4, true, new[] { 1301, 8279 }, new[] { 1, 1 }, 6501, 4, 180);
            RecipeOwners[9367] = 1975;
            AddRecipe(9368, "Lente fotónica — Advanced", 815, 4, false, new[] { Glass29, 8255 }, new[] { 1, 1 }, 8261, 2, 180);
            RecipeOwners[9368] = 1970;
            AddRecipe(9370, "Aleación de titanio — Advanced", 817, 1, false, new[] { 1106 }, new[] { 1 }, 1107, 1, 120);
            RecipeOwners[9370] = 1973;
            AddRecipe(9371, "Grafito energético — Advanced", 818, 1, false, new[] { 1006, Additive29 }, new[] { 2, 1 }, 1109, 4, 120);
            RecipeOwners[9371] = 1973;
            // Marking 9369 retired makes the slow-recipe loop and ArrangeIndustry29 skip it.
            RetiredRecipes.Add(9369);
            var existing = new[] { 9366, 9367, 9368, 9370, 9371 };
            for (var i = 0; i < existing.Length; i++)
            {
                var id = existing[i];
                // Last throws if no recipe with this id is in the list. Explicit matters later:
                // the search for the old titanium recipe skips explicit recipes, so 9370 is never
                // picked as its own source. ArrangeIndustry29 also gives result items a grid slot
                // only for non-explicit recipes.
                recipes.Last(r => r.ID == id).Explicit = true;
                RecipeBadges.Register(id, false);
            }
            // Registers the six techs 1970–1975 with a placeholder prerequisite and matrix.
            // ApplyScience29 later passes each id to ConfigureTech14 with its own values.
            foreach (var id in Enumerable.Range(1970, 6))
            {
                if (LDB.techs.Exist(id)) throw new InvalidOperationException("Astral29: ciencia ocupada " + id);
                RegisterTech(id, "Industria Astral", new[] { JoseRoot13 }, new[] { Photon }, new int[0]);
            }
        }

        /// <summary>
        /// Creates one item and one recipe that makes it. The icon-like argument is 700 plus the
        /// last two digits of the id, and the same value is passed to AddItem and AddRecipe.
        /// </summary>
        private void AddMaterial29(int id, string name, string description, string png, int recipe, int kind,
            bool hand, int[] inputs, int[] quantities, int output, int ticks, int owner)
        {
            AddItem(id, name, description, "Icons/ItemRecipe/iron-plate", 700 + id % 100, 2, new Color(.35f, .80f, .80f));
            // Takes the last element of items as the item AddItem just created, so AddItem must
            // append to that list.
            items[items.Count - 1].PreTechOverride = owner;
            IconNames[id] = png;
            AstralBranding23.Names[id] = name;
            AstralBranding23.Descriptions[id] = description;
            AddRecipe(recipe, name, 700 + id % 100, kind, hand, inputs, quantities, id, output, ticks);
            RecipeOwners[recipe] = owner;
        }

        /// <summary>
        /// Replaces inputs on existing recipes, derives the titanium alternative from the base
        /// titanium recipe, and then slows the SlowRecipes29 set by half again.
        /// </summary>
        private void ApplyIndustry29Recipes()
        {
            ChangeRecipe(9270, new[] { 8261, Plugin.Alloy }, new[] { 1, 1 }, 0);
            LDB.recipes.Select(9270).Description = Text("Una lente y una aleación auronebulítica producen ciencia fotónica; no requiere circuitería avanzada.");
            LDB.recipes.Select(9272).Description = Text("Ensamblador aurítico de nivel II: dos placas y cuatro sales petroquímicas; velocidad ×3.");
            // These three recipes become smelter recipes and can no longer be made by hand.
            foreach (var id in new[] { 9251, 9260, 9273 })
            {
                var r = LDB.recipes.Select(id);
                r.Type = ERecipeType.Smelt;
                r.Handcraft = false;
            }
            // On each of these three lines the output count is set to 2 after the inputs are
            // replaced.
            ChangeRecipe(6, new[] { 1101, 1104 }, new[] { 1, 2 }, 0); LDB.recipes.Select(6).ResultCounts = new[] { 2 };
            ChangeRecipe(11, new[] { 1110, 8255 }, new[] { 2, 1 }, 0); LDB.recipes.Select(11).ResultCounts = new[] { 2 };
            ChangeRecipe(53, new[] { 1105, 1104, Germanium29B }, new[] { 2, 1, 1 }, 0); LDB.recipes.Select(53).ResultCounts = new[] { 2 };
            ChangeRecipe(103, new[] { 1204, 1106, 8258 }, new[] { 1, 1, 1 }, 0);
            ChangeRecipe(9267, new[] { 8259, NebCon29 }, new[] { 1, 1 }, 0);
            ChangeRecipe(9266, new[] { Glass29, 8262, 1202 }, new[] { 1, 1, 1 }, 0);
            ChangeRecipe(FoundryRecipe, new[] { 2302, Alloy, Salts29 }, new[] { 1, 2, 4 }, 240);
            ChangeRecipe(9272, new[] { 2303, 8257, Salts29 }, new[] { 1, 2, 4 }, 240);
            ChangeRecipe(46, new[] { Plugin.Assembler, 6502, PetroCrystal29, Insulator29 }, new[] { 1, 4, 6, 4 }, 600);
            ChangeRecipe(116, new[] { Foundry, 6502, PetroCrystal29, 8260 }, new[] { 1, 4, 6, 4 }, 600);
            ChangeRecipe(89, new[] { 2001, 8257, Insulator29 }, new[] { 3, 1, 1 }, 0);
            ChangeRecipe(88, new[] { 2011, 8257, Insulator29 }, new[] { 2, 1, 1 }, 0);
            // Each call swaps one ingredient id and keeps its quantity.
            Substitute29(7, 6203, 8255);
            Substitute29(22, 1110, Insulator29);
            Substitute29(86, 1108, NebCon29);
            Substitute29(114, 1110, Insulator29);
            // Enumerable.First throws if no recipe matches. The id below 9000 and the not-Explicit
            // condition keep 9370 itself out of the search.
            var oldTitanium = Enumerable.First(LDB.recipes.dataArray, r => r.ID < 9000 && r.Results.Length == 1 && r.Results[0] == 1107 && !r.Explicit);
            var advancedTitanium = LDB.recipes.Select(9370);
            // The alternative uses the old inputs plus one Additive29 and doubles every output
            // count. For example, an old output of 4 becomes 8.
            advancedTitanium.Items = oldTitanium.Items.Concat(new[] { Additive29 }).ToArray();
            advancedTitanium.ItemCounts = oldTitanium.ItemCounts.Concat(new[] { 1 }).ToArray();
            advancedTitanium.ResultCounts = oldTitanium.ResultCounts.Select(n => n * 2).ToArray();
            int oldTicks;
            // TimeBases29 holds a recipe's time before the 1.5× slowdown, so the alternative gets
            // the unslowed time even if the old recipe was already stretched.
            if (!TimeBases29.TryGetValue(oldTitanium.ID, out oldTicks)) oldTicks = oldTitanium.TimeSpend;
            advancedTitanium.TimeSpend = oldTicks;
            ApplyIndustry29B();
            // The original time is stored in TimeBases29 only the first time a recipe is seen, and
            // every later run multiplies that stored base. Running this again therefore does not
            // compound: 120 becomes 180 and stays 180. Null or retired ids are skipped.
            foreach (var id in SlowRecipes29)
            {
                var r = LDB.recipes.Select(id);
                if (r == null || RetiredRecipes.Contains(id)) continue;
                int ticks;
                if (!TimeBases29.TryGetValue(id, out ticks)) { ticks = r.TimeSpend; TimeBases29[id] = ticks; }
                // Math.Round uses banker's rounding, so 75 × 1.5 = 112.5 becomes 112. The checked
                // cast throws OverflowException instead of wrapping.
                r.TimeSpend = checked((int)Math.Round(ticks * 1.5d));
            }
        }

        /// <summary>
        /// Does nothing if the recipe is missing or lacks the ingredient. Every occurrence of the
        /// old id is replaced, and the cloned counts keep their positions.
        /// </summary>
        private void Substitute29(int id, int from, int to)
        {
            var r = LDB.recipes.Select(id);
            if (r != null && r.Items.Contains(from)) ChangeRecipe(id, r.Items.Select(i => i == from ? to : i).ToArray(), (int[])r.ItemCounts.Clone(), 0);
        }

        /// <summary>
        /// The y argument is the vertical baseline for the new techs' positions. Recipes 9302 and
        /// 9303 are removed from StellarTech and unlocked again by techs 1974 and 1975.
        /// FoundryRecipe and 9272 are removed from JoseRoot13 and unlocked by tech 1971.
        /// </summary>
        private void ApplyScience29(float y)
        {
            var root = LDB.techs.Select(1);
            root.UnlockRecipes = root.UnlockRecipes.Concat(new[] { 9360 }).Distinct().ToArray();
            RecipeOwners[9360] = 1;
            LDB.techs.Select(StellarTech).UnlockRecipes = LDB.techs.Select(StellarTech).UnlockRecipes.Where(id => id != 9302 && id != 9303).ToArray();
            var main = LDB.techs.Select(JoseRoot13);
            main.UnlockRecipes = main.UnlockRecipes.Where(i => i != FoundryRecipe && i != 9272).Concat(new[] { 9361 }).Distinct().ToArray();
            RecipeOwners[9361] = JoseRoot13;
            main.Desc = Text("Ciencia fotónica, aleación y placas auríticas y cerámica aislante. Coste total: 20 matrices azules. La maquinaria aurítica se investiga en Petroquímica de materiales.");
            main.Conclusion = main.Desc;
            ConfigureTech14(1970, "Óptica fotoconductora", new[] { JoseRoot13 }, new[] { Photon }, new[] { 40 }, new[] { 9363, 9368 }, 21, y + 6, "Vidrio fotoconductor y rutas de lentes y prismas eficientes.");
            ConfigureTech14(1971, "Petroquímica de materiales", new[] { JoseRoot13, 1102 }, new[] { Photon, 6002 }, new[] { 50, 30 }, new[] { 9344, FoundryRecipe, 9272 }, 25, y + 6, "Sales de refinería y maquinaria aurítica de nivel II.");
            ConfigureTech14(1972, "Cristalización petroquímica", new[] { 1971, 1932 }, new[] { Photon, 6002 }, new[] { 80, 60 }, new[] { 9345 }, 29, y + 6, "Cristales técnicos para maquinaria estándar.");
            ConfigureTech14(1973, "Aditivos sulfurados", new[] { 1992, 1932, 1402 }, new[] { Gravity }, new[] { 60 }, new[] { 9362, 9370, 9371 }, 33, y + 6, "Aditivo consumible para aleación de titanio y grafito; conserva las rutas normales.");
            ConfigureTech14(1974, "Conducción de horizonte", new[] { JoseRoot13, 1701 }, new[] { Photon, 6001 }, new[] { 30, 50 }, new[] { 9302, 9366 }, 21, y - 22, "Derivado de horizontita y motores eficientes sin aleación de titanio.");
            ConfigureTech14(1975, "Mecánica neutrónica", new[] { JoseRoot13, InitialTech }, new[] { Photon, 6001 }, new[] { 30, 50 }, new[] { 9303, 9367 }, 21, y - 28, "Derivado de neutronita y componentes mecánicos básicos eficientes.");
            // Tech 1992 now also requires 1970.
            var optics = LDB.techs.Select(1992);
            optics.PreTechs = optics.PreTechs.Concat(new[] { 1970 }).Distinct().ToArray();
            NativeScience29(1602, new[] { 6001, Photon }, new[] { 80, 60 }, new[] { 1601, JoseRoot13 }, new int[0]);
            // Passing null for the parent arrays leaves that tech's existing prerequisites
            // unchanged.
            NativeScience29(1603, new[] { 6001, 6002, Photon }, new[] { 120, 100, 80 }, null, null);
            NativeScience29(1202, new[] { 6003, Photon }, new[] { 120, 100 }, new[] { 1201, 1972 }, new[] { 1942 });
            NativeScience29(1607, new[] { 6003, Photon }, new[] { 120, 80 }, null, null);
            NativeScience29(1203, new[] { EclipsedPhoton25, OverchargedGravity25 }, new[] { 100, 100 }, new[] { PrecisionTech }, new int[0]);
            var advancedAssembler = LDB.techs.Select(1203);
            advancedAssembler.Position = new Vector2(53f, y - 9f);
            ApplyActinideScience29A(y);
            ApplyIndustryScience29B(y);
            ApplyScience31(y);
            // Moves each tech right so it sits at least 4 units past its rightmost prerequisite.
            // For example, a prerequisite at x=21 pushes a tech at x=23 to x=25. Sorting by x lets
            // most chains settle in a single pass. The loop stops on the first pass with no change
            // and throws if the 32nd pass still moves a tech. Missing prerequisites are ignored,
            // and a tech with no prerequisites keeps its own x.
            for (var pass = 0; pass < 32; pass++)
            {
                var changed = false;
                foreach (var t in LDB.techs.dataArray.Where(t => IsJoseTech15(t.ID) || new[] { 1202, 1203, 1602, 1603, 1607 }.Contains(t.ID)).OrderBy(t => t.Position.x))
                {
                    var requiredX = (t.PreTechs ?? new int[0]).Select(id => LDB.techs.Select(id)).Where(p => p != null).Select(p => p.Position.x + 4f).DefaultIfEmpty(t.Position.x).Max();
                    if (t.Position.x < requiredX) { t.Position = new Vector2(requiredX, t.Position.y); changed = true; }
                }
                if (!changed) break;
                if (pass == 31) throw new InvalidOperationException("Astral29: ciclo de posiciones científicas");
            }
            // Applies the same 4-unit rule once to techs 1970–1975. Here PreTechs and every
            // prerequisite it names must exist.
            foreach (var id in Enumerable.Range(1970, 6))
            {
                var t = LDB.techs.Select(id);
                var requiredX = t.PreTechs.Select(p => LDB.techs.Select(p).Position.x + 4f).DefaultIfEmpty(t.Position.x).Max();
                if (t.Position.x < requiredX) t.Position = new Vector2(requiredX, t.Position.y);
            }
        }
        /// <summary>
        /// Overwrites a tech's matrix cost and sets HashNeeded to 3600. Prerequisites are replaced
        /// only when non-null, and postTechArray is cleared.
        /// </summary>
        private void NativeScience29(int id, int[] matrices, int[] counts, int[] parents, int[] implicitParents)
        {
            var t = LDB.techs.Select(id);
            t.Items = matrices;
            t.ItemPoints = counts;
            t.HashNeeded = 3600;
            t.PropertyOverrideItems = (int[])matrices.Clone();
            t.PropertyItemCounts = (int[])counts.Clone();
            t.PropertyOverrideItemArray = new IDCNT[0];
            if (parents != null) t.PreTechs = parents;
            if (implicitParents != null) t.PreTechsImplicit = implicitParents;
            t.IsLabTech = true;
            t.postTechArray = null;
        }
        /// <summary>
        /// Sets the inserter prototypes for items 2011–2013 to 75000, 37500 and 18750, each half
        /// the one before. This changes only the prototypes; RefreshFactorySpeeds29 copies the
        /// values into inserters already placed.
        /// </summary>
        private void ConfigureArms29()
        {
            var ticks = new[] { 75000, 37500, 18750 };
            for (var i = 0; i < 3; i++)
            {
                var id = 2011 + i;
                LDB.items.Select(id).prefabDesc.inserterSTT = ticks[i];
            }
        }
        /// <summary>
        /// Does nothing until game data and its factory list exist. A null factory passes null,
        /// which RefreshFactorySpeeds29 ignores.
        /// </summary>
        private void RefreshMachineSpeeds29()
        {
            if (GameMain.data == null || GameMain.data.factories == null) return;
            foreach (var factory in GameMain.data.factories) RefreshFactorySpeeds29(factory == null ? null : factory.factorySystem);
        }
        /// <summary>
        /// Slot 0 is skipped, and the scan stops at the cursor or the array length, whichever is
        /// smaller. A slot is skipped when its id differs from its index (a free slot) or when its
        /// entity id lies outside entityPool. Assemblers whose item is in either MachineLines set
        /// get the prototype's assemblerSpeed, and inserters from items 2011–2013 get its
        /// inserterSTT.
        /// </summary>
        internal static void RefreshFactorySpeeds29(FactorySystem system)
        {
            var factory = system == null ? null : system.factory;
            if (factory == null || factory.entityPool == null) return;
            var assemblers = system.assemblerPool;
            if (assemblers != null)
            {
                for (var i = 1; i < Math.Min(system.assemblerCursor, assemblers.Length); i++)
                {
                    var entityId = assemblers[i].entityId;
                    if (assemblers[i].id != i || entityId <= 0 || entityId >= factory.entityPool.Length) continue;
                    var item = factory.entityPool[entityId].protoId;
                    if (MachineLines[0].Contains(item) || MachineLines[1].Contains(item))
                        assemblers[i].speed = LDB.items.Select(item).prefabDesc.assemblerSpeed;
                }
            }
            var inserters = system.inserterPool;
            if (inserters == null) return;
            for (var i = 1; i < Math.Min(system.inserterCursor, inserters.Length); i++)
            {
                var entityId = inserters[i].entityId;
                if (inserters[i].id != i || entityId <= 0 || entityId >= factory.entityPool.Length) continue;
                var item = factory.entityPool[entityId].protoId;
                if (item >= 2011 && item <= 2013) inserters[i].stt = LDB.items.Select(item).prefabDesc.inserterSTT;
            }
        }
        /// <summary>
        /// Goes through catalog recipes in ascending id. The first recipe in each grid slot keeps
        /// it, and each later one moves to the first free slot on the same tab, scanning rows 1–9
        /// and then columns 1–17. For example, a duplicate at 1105 tries 1101, 1102 and so on. The
        /// set holds only slots seen so far, so a moved recipe can take a slot that a higher-id
        /// recipe holds; that recipe then counts as the duplicate and moves. First throws if all
        /// 153 slots on the tab are taken.
        /// </summary>
        internal void RepairCatalog29()
        {
            var used = new HashSet<int>();
            foreach (var recipe in LDB.recipes.dataArray.Where(r => CatalogGrid21a(r.GridIndex)).OrderBy(r => r.ID))
            {
                if (used.Add(recipe.GridIndex)) continue;
                var tabId = recipe.GridIndex / 1000;
                recipe.GridIndex = Enumerable.Range(1, 9).SelectMany(row => Enumerable.Range(1, 17).Select(col => tabId * 1000 + row * 100 + col))
                    .First(g => !used.Contains(g));
                used.Add(recipe.GridIndex);
            }
        }
        /// <summary>
        /// Every recipe outside the list starts as occupied. The listed recipes that are not
        /// retired are placed in list order into free slots on tab `tab`. Non-explicit ones also
        /// move their result item to the same slot, while explicit ones (9368, 9370, 9371) leave
        /// the item where it is. Recipes 9366 and 9367 then go to the first free slots on tab 1.
        /// </summary>
        private void ArrangeIndustry29()
        {
            var ids = new[] { 9360, 9361, 9363, 9344, 9345, 9362, 9364, 9365, 9368, 9370, 9371 };
            var used = new HashSet<int>(LDB.recipes.dataArray.Where(r => !ids.Contains(r.ID)).Select(r => r.GridIndex));
            foreach (var id in ids.Where(i => !RetiredRecipes.Contains(i)))
            {
                var recipe = LDB.recipes.Select(id);
                var grid = Enumerable.Range(1, 9).SelectMany(row => Enumerable.Range(1, 17).Select(col => tab * 1000 + row * 100 + col))
                    .First(g => !used.Contains(g));
                recipe.GridIndex = grid; used.Add(grid);
                if (!recipe.Explicit) LDB.items.Select(recipe.Results[0]).GridIndex = grid;
            }
            foreach (var pair in new[] { new[] { 9366, 1203 }, new[] { 9367, 6501 } })
            {
                var recipe = LDB.recipes.Select(pair[0]);
                recipe.GridIndex = Enumerable.Range(1, 9).SelectMany(row => Enumerable.Range(1, 17).Select(col => 1000 + row * 100 + col)).First(g => !used.Contains(g));
                used.Add(recipe.GridIndex);
            }
        }

        /// <summary>
        /// Uses the same fail-fast id checks as RegisterIndustry29. The placeholder techs 1976–1979
        /// are registered before the materials, and all of them start out requiring tech 1973.
        /// </summary>
        private void RegisterActinides29A()
        {
            foreach (var id in new[] { ThoriumCeramic29A, ActinicGlass29A, IrradiationCell29A, RadiometricCircuit29A })
                if (LDB.items.Exist(id)) throw new InvalidOperationException("Astral29A: item ocupado " + id);
            foreach (var id in new[] { 9372, 9373, 9374, 9375, 9380, 9382, 9383, 9384 })
                if (LDB.recipes.Exist(id)) throw new InvalidOperationException("Astral29A: receta ocupada " + id);
            foreach (var id in Enumerable.Range(1976, 4))
            {
                if (LDB.techs.Exist(id)) throw new InvalidOperationException("Astral29A: ciencia ocupada " + id);
                RegisterTech(id, "Industria actínida", new[] { 1973 }, new[] { Matrix }, new int[0]);
            }
            // Uses AddMaterial29, so each material and its recipe get an owner in RecipeOwners;
            // this first one is owned by 1976.
            AddMaterial29(ThoriumCeramic29A, "Cerámica de torio", "Cerámica refractaria de torio e aislante nebulítico para celdas de irradiación y componentes mecánicos.",
                "ceramica-torio29a.png", 9372, 1, false, new[] { 6226, Insulator29 }, new[] { 2, 2 }, 4, 240, 1976);
            AddMaterial29(ActinicGlass29A, "Vidrio actínico", "Vidrio técnico dopado con uranio para sensores radiométricos y combinadores ópticos. No es un combustible.",
                "vidrio-actinico29a.png", 9373, 1, false, new[] { 6225, Glass29, 1110 }, new[] { 1, 2, 1 }, 4, 240, 1976);
            AddMaterial29(IrradiationCell29A, "Celda de irradiación", "Fuente industrial de irradiación consumible. Alimenta rutas de tratamiento del carbono y fabricación mecánica.",
                "celda-irradiacion29a.png", 9374, 4, false, new[] { 6225, ThoriumCeramic29A, 1107 }, new[] { 1, 1, 1 }, 2, 360, 1978);
            AddMaterial29(RadiometricCircuit29A, "Circuito radiométrico", "Sensor de vidrio actínico y conductor aurítico para procesamiento cuántico y maquinaria especializada.",
                "circuito-radiometrico29a.png", 9375, 4, false, new[] { ActinicGlass29A, 1301, 8258 }, new[] { 1, 1, 1 }, 2, 240, 1977);
            ActinideAlternative29A(9380, "Componente mecánico avanzado — Advanced", new[] { 6501, 1106, ThoriumCeramic29A }, new[] { 1, 1, 1 }, 6502, 2, 240, 1976);
            ActinideAlternative29A(9382, "Componente mecánico sofisticado — Advanced", new[] { 6502, IrradiationCell29A, RadiometricCircuit29A }, new[] { 1, 1, 1 }, 6503, 2, 480, 1979);
            ActinideAlternative29A(9383, "Módulo cuántico — Advanced", new[] { 8265, RadiometricCircuit29A, 1205 }, new[] { 1, 2, 1 }, 8266, 2, 360, 1979);
            // The trailing 2 replaces the default kind of 4. One cell, two 1109 and one 1000 give
            // 8 graphene in 240 ticks.
            ActinideAlternative29A(9384, "Grafeno — Irradiación", new[] { IrradiationCell29A, 1109, 1000 }, new[] { 1, 2, 1 }, 1123, 8, 240, 1978, 2);
        }
        /// <summary>
        /// Adds an explicit alternative recipe with a fixed icon-like value of 817 and a shared
        /// description, then records its owner and badge. The recipe is taken as the last element
        /// of recipes, so AddRecipe must append to that list.
        /// </summary>
        private void ActinideAlternative29A(int id, string name, int[] input, int[] count, int output, int amount, int ticks, int owner, int kind = 4)
        {
            AddRecipe(id, name, 817, kind, false, input, count, output, amount, ticks);
            var r = recipes[recipes.Count - 1]; r.Explicit = true;
            r.Description = Text("Ruta industrial alternativa con materiales actínidos consumibles. Conserva la receta normal; consulta los ingredientes y el rendimiento del lote.");
            RecipeOwners[id] = owner; RecipeBadges.Register(id, false);
        }
        #endregion
    }
}
