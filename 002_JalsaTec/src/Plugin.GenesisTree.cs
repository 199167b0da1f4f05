/*
 * Builds and restores a research tree inside the game's LDB proto tables. CaptureGenesisTree13
 * snapshots native tech fields, four item overrides and one tab's catalog positions into shared
 * dictionaries. RestoreGenesisTree13 later writes those snapshots back and rebuilds the added
 * branch under JoseRoot13. It then runs the Apply, Arrange and Polish steps, reruns Preload and
 * Preload2 on every tech, and recomputes each recipe's and item's preTech. The Register methods
 * only claim IDs, throwing when one is taken, while the Configure calls set prerequisites, costs,
 * rewards and positions relative to a row height y. The capture must run before any of these
 * edits, and the preTech pass only after all of them.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using CommonAPI.Systems;
using HarmonyLib;
using UnityEngine;
using crecheng.DSPModSave;

namespace JalsaTec
{
    public sealed partial class Plugin
    {
        /// <summary>
        /// Lays out the four actinide techs as a diamond: 1976 at x 37, then 1977 and 1978 at x 41
        /// (both need 1976), and 1979 at x 45, which needs both of them. Rows are offsets below y.
        /// </summary>
        private void ApplyActinideScience29A(float y)
        {
            ConfigureTech14(1976, "Cerámicas actínidas", new[]{1973,1402,1942}, new[]{Gravity,Photon}, new[]{80,60}, new[]{9372,9373}, 37f, y-34f,
                "Torio y uranio para materiales industriales, sin modificar la cadena de combustible.");
            ConfigureTech14(1977, "Instrumentación radiométrica", new[]{1976,Research,1502}, new[]{Matrix,Gravity}, new[]{80,80}, new[]{9375}, 41f, y-34f,
                "Circuitos radiométricos y combinadores de fotones alternativos.");
            ConfigureTech14(1978, "Irradiación industrial", new[]{1976,1131,Research}, new[]{Matrix}, new[]{120}, new[]{9374}, 41f, y-40f,
                "Celdas de irradiación consumibles para instrumentación industrial.");
            // 1979 is placed on the same row as 1977 (y - 34). 1978 sits six units lower at y -
            // 40, so the two parallel branches do not overlap.
            ConfigureTech14(1979, "Microinstrumentación actínida", new[]{1977,1978,1943}, new[]{Matrix,Gravity}, new[]{150,100}, new[]{9383}, 45f, y-34f,
                "Componentes mecánicos sofisticados y módulos cuánticos alternativos con sensores de irradiación.");
        }

        /// <summary>
        /// Gives each non-retired actinide material recipe and alternate recipe the first free
        /// catalog slot. Materials go on page tab and alternates on page 1.
        /// </summary>
        private void ArrangeActinides29A()
        {
            var materialRecipes = new[] { 9372, 9373, 9374, 9375 };
            var alternates = new[] { 9380, 9382, 9383, 9384 };
            // The occupancy set leaves out these eight recipes' own current slots, so a re-run can
            // place them where they already were instead of treating those slots as taken.
            var used = new HashSet<int>((from r in LDB.recipes.dataArray
                where !materialRecipes.Contains(r.ID) && !alternates.Contains(r.ID)
                select r.GridIndex));
            foreach (var id in materialRecipes.Concat(alternates).Where(id => !RetiredRecipes.Contains(id)))
            {
                var recipe = LDB.recipes.Select(id);
                // A slot index is page * 1000 + row * 100 + column.
                int category = materialRecipes.Contains(id) ? tab : 1;
                // The scan runs row by row, so with tab 5 and slots 5101 and 5102 taken, the first
                // free slot is 5103. If all 153 slots on the page are taken, First throws
                // InvalidOperationException.
                int grid = (from row in Enumerable.Range(1, 9)
                            from col in Enumerable.Range(1, 17)
                            select category * 1000 + row * 100 + col).First(g => !used.Contains(g));
                recipe.GridIndex = grid; used.Add(grid);
                // A non-explicit recipe stands for its first result item, so that item is moved to
                // the same slot.
                if (!recipe.Explicit) LDB.items.Select(recipe.Results[0]).GridIndex = grid;
            }
        }

        /// <summary>
        /// Brings a save that already researched SingularityTech up to date with the two
        /// confinement techs that are now its prerequisites. It does nothing for a null history or
        /// when SingularityTech is still locked.
        /// </summary>
        private static void SyncAstralScience26(GameHistoryData history)
        {
            if (history == null || !history.TechUnlocked(SingularityTech)) return;
            foreach (int tech in new[] { 1968, 1969 })
                if (!history.TechUnlocked(tech)) history.UnlockTech(tech);
        }

        /// <summary>
        /// Claims 1968 and 1969 as placeholder techs that need only StellarTech and Matrix and
        /// unlock no recipes. ApplyAstralScience26 later gives them their real costs, rewards and
        /// positions, so it has to run after this.
        /// </summary>
        private void RegisterAstralScience26()
        {
            foreach (int id in new[] { 1968, 1969 })
            {
                // An ID that already exists means another source defined it. Registering anyway
                // would collide, so the whole registration stops with an exception.
                if (LDB.techs.Exist(id)) throw new InvalidOperationException("Astral26: tecnología ocupada " + id);
                RegisterTech(id, id == 1968 ? "Confinamiento de horizonte" : "Confinamiento neutrónico", new[] { StellarTech }, new[] { Matrix }, new int[0]);
            }
        }

        /// <summary>
        /// Sets the astral chain from left to right, with columns four units apart: 1996 at x 33,
        /// StellarTech at 37, the two confinement techs at 41, and SingularityTech at 45. The Pro
        /// techs are at 49, the equipment techs at 53 and 1966 at 57.
        /// </summary>
        private void ApplyAstralScience26(float y)
        {
            ConfigureTech14(1996, "Producción orbital", new[] { Research, 1943, 1521 }, new[] { Matrix }, new[] { 120 },
                new[] { SailRecipe, 9330 }, 33f, y - 6f, "Velas y componentes de esfera eficientes con ciencia multicolor.");
            ConfigureTech14(StellarTech, "Mineralogía estelar", new[] { 1996, 1704, 1705 },
                new[] { Photon, Gravity, Matrix }, new[] { 120, 100, 100 }, new[] { 9302, 9303 }, 37f, y - 6f,
                "Procesa horizontita y neutronita. Abre dos especializaciones de confinamiento independientes.");
            // The two confinement branches sit three units above and below StellarTech's row (y -
            // 3 and y - 9). They flank the y - 6 line that StellarTech and SingularityTech share.
            ConfigureTech14(1968, "Confinamiento de horizonte", new[] { StellarTech }, new[] { Photon, Matrix }, new[] { 120, 100 },
                new[] { 9304, 9313, 9316, 9319, 9307, 9333 }, 41f, y - 3f,
                "Componentes de horizonte, núcleo estelar y matriz fotónica eclipsada. No necesita neutronita.");
            ConfigureTech14(1969, "Confinamiento neutrónico", new[] { StellarTech }, new[] { Gravity, Matrix }, new[] { 100, 120 },
                new[] { 9305, 9314, 9315, 9317, 9318, 9320, 9321, 9322, 9334 }, 41f, y - 9f,
                "Componentes neutrónicos, ensamble y matriz gravitónica sobrecargada. No necesita horizontita.");
            // Needs both confinement techs and is paid with the two sciences they produce.
            // Everything later in the chain therefore depends on researching both branches.
            ConfigureTech14(SingularityTech, "Convergencia estelar", new[] { 1968, 1969 }, new[] { EclipsedPhoton25, OverchargedGravity25 },
                new[] { 100, 100 }, new[] { 9306 }, 45f, y - 6f,
                "Reúne ambas ciencias de confinamiento y la multicolor para fabricar la estelar.");
            // Enumerable.Range(9290, 6) yields recipes 9290 through 9295, the six material routes.
            ConfigureTech14(1994, "Materiales estelares Pro", new[] { 1968, 1969, 1403, 1133, 1131, 1132, 1123, 1125 },
                new[] { EclipsedPhoton25, OverchargedGravity25 }, new[] { 60, 60 }, Enumerable.Range(9290, 6).ToArray(), 49f, y,
                "Seis rutas Pro de materiales. Conserva los requisitos de sus tecnologías originales.");
            ConfigureTech14(PrecisionTech, "Fabricación de precisión estelar", new[] { 1968, 1969, 1995, 1943 },
                new[] { EclipsedPhoton25, OverchargedGravity25 }, new[] { 80, 80 }, new[] { 9282, 9284 }, 49f, y - 12f,
                "Horno y cinta precisos con ciencia de confinamiento. El ensamblador preciso conserva su investigación Genesis.");
            ConfigureTech14(1965, "Electrónica estelar Pro", new[] { 1968, 1969, 1502, 1703, 1302, 1947 },
                new[] { EclipsedPhoton25, OverchargedGravity25 }, new[] { 80, 80 }, new[] { 9296, 9297, 9298 }, 49f, y - 18f,
                "Combinadores, contenedores y procesadores Pro con ciencia de confinamiento.");
            ConfigureTech14(EquipmentTech, "Equipamiento estelar", new[] { SingularityTech, 1142 }, new[] { Singularity }, new[] { 100 },
                new[] { 9309, 9310, 9311 }, 53f, y - 6f, "Extractor, refinería y colisionador avanzados con matrices estelares.");
            ConfigureTech14(UniversalEfficiencyTech, "Síntesis universal Pro", new[] { SingularityTech, 1507 }, new[] { Singularity }, new[] { 120 },
                new[] { UniversalRecipe }, 53f, y, "Investiga la síntesis de doce blancas por lote con ciencia estelar. Conserva la receta blanca normal.");
            ConfigureTech14(1966, "Conversión masa-energía Pro", new[] { 1965, SingularityTech, 1506 }, new[] { Singularity }, new[] { 100 },
                new[] { 9299 }, 57f, y - 18f, "Conversión rápida con ciencia estelar, sin aumentar el rendimiento por fotón.");
            // The science-29 layout is applied after this chain, so it can build on the positions
            // and prerequisites just set.
            ApplyScience29(y);
            // With mega21 set, tech 1967 keeps its existing prerequisites and rewards and only
            // gets a new cost, name and row. Its x is at least 61, one column past 1966, but it
            // keeps a larger existing x.
            if (mega21)
            {
                var velocity = LDB.techs.Select(1967);
                ConfigureTech14(1967, "Ingeniería megaestructural", velocity.PreTechs, new[] { Singularity }, new[] { 160 },
                    velocity.UnlockRecipes, Math.Max(61f, velocity.Position.x), y - 12f,
                    "Cohetes estelares de MoreMegaStructure. Conserva las tecnologías originales.");
            }
        }

        /// <summary>
        /// Renames the defense tab and sets its icon. tabName and tabIconPath are written by
        /// reflection, through AccessTools, rather than through public members.
        /// </summary>
        private void RestoreDefenseTab13()
        {
            var defenses = TabSystem.GetTabId("org.LoShin.GenesisBook:org.LoShin.GenesisBookTab3");
            var defenseTab = FindDefenseTab13(TabSystem.GetAllTabs(), defenses);
            // Both strings go through Text before use, so they are registered the same way as the
            // other translated labels.
            Text("Defenses"); Text("Matrices");
            AccessTools.Field(typeof(TabData), "tabName").SetValue(defenseTab, "Defenses");
            AccessTools.Field(typeof(TabData), "tabIconPath").SetValue(defenseTab, "Icons/Tech/1801");
        }

        /// <summary>
        /// Accepts a null sequence and skips null entries. Any count of matches other than exactly
        /// one, zero or duplicates, throws, rather than editing an arbitrary tab.
        /// </summary>
        internal static TabData FindDefenseTab13(IEnumerable<TabData> tabs, int id)
        {
            var matches = (tabs ?? Enumerable.Empty<TabData>()).Where(t => t != null && t.tabIndex == id).ToArray();
            if (matches.Length != 1) throw new InvalidOperationException("JOSE: no se ha encontrado una única pestaña de defensas de Genesis (ID " + id + ").");
            return matches[0];
        }

        /// <summary>
        /// Registers the branch root after tech 1900. Its cost is paid in item 6001, with 600 hash
        /// and 60 points per item, which the description states as 10 matrices.
        /// </summary>
        private void RegisterJoseRoot13()
        {
            RegisterTech(JoseRoot13, "Ciencia José", new[] { 1900 }, new[] { 6001 }, new int[0]);
            // Reads the last entry of extraTechs, so it must run directly after RegisterTech
            // appends the new tech.
            var t = extraTechs.Last(); t.HashNeeded = 600; t.ItemPoints = new[] { 60 };
            t.Desc = Text("Entrada provisional a la rama José. Coste: 10 matrices azules. Diseñaremos sus etapas a continuación.");
            t.Conclusion = t.Desc;
        }

        /// <summary>
        /// Records the state that RestoreGenesisTree13 and RestoreDefenseCatalog13 later write
        /// back. It has to run before any other edit to the techs, items or recipes.
        /// </summary>
        private void CaptureGenesisTree13()
        {
            var defenses = CommonAPI.Systems.TabSystem.GetTabId("org.LoShin.GenesisBook:org.LoShin.GenesisBookTab3");
            // Stores the PreTechOverride of these four items, including a value of zero, so the
            // restore can rebuild their preTech.
            foreach (var id in new[] { 2304, 2315, 2305, 2902 }) nativeItemOverrides13[id] = LDB.items.Select(id).PreTechOverride;
            // GridIndex / 1000 is the catalog page. For example, slot 3204 is on page 3, so it is
            // recorded when the defense tab id is 3.
            foreach (var it in LDB.items.dataArray.Where(i => i.GridIndex / 1000 == defenses))
                defenseItems13[it.ID] = it.GridIndex;
            foreach (var r in LDB.recipes.dataArray.Where(r => r.GridIndex / 1000 == defenses))
                defenseRecipes13[r.ID] = r.GridIndex;

            // Techs from JoseRoot13 up to 1999 are left out, since that range belongs to the added
            // branch, which is rebuilt instead of restored.
            foreach (var tech in LDB.techs.dataArray.Where(t => t.ID < JoseRoot13 || t.ID >= 2000))
            {
                var saved = new Dictionary<string, object>();
                foreach (var name in TreeFields13)
                {
                    var field = typeof(TechProto).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                    if (field == null) continue;
                    // Arrays are cloned so that later in-place edits to the live proto do not
                    // change the snapshot. A field name in TreeFields13 that the type lacks is
                    // skipped.
                    var v = field.GetValue(tech); saved[name] = v is Array ? ((Array)v).Clone() : v;
                }
                genesisTree13[tech.ID] = saved;
            }
        }

        private bool IsDefenseItem13(int id) { return defenseItems13.ContainsKey(id); }

        /// <summary>
        /// Puts each recorded item and recipe back on its captured slot. Protos that no longer
        /// exist and retired IDs are skipped.
        /// </summary>
        private void RestoreDefenseCatalog13()
        {
            foreach (var kv in defenseItems13)
            {
                var item = LDB.items.Select(kv.Key);
                if (item != null && !RetiredItems.Contains(kv.Key)) item.GridIndex = kv.Value;
            }
            foreach (var kv in defenseRecipes13)
            {
                var recipe = LDB.recipes.Select(kv.Key);
                if (recipe != null && !RetiredRecipes.Contains(kv.Key)) recipe.GridIndex = kv.Value;
            }
        }

        /// <summary>
        /// Restores the snapshot and then rebuilds everything derived from it. The order matters:
        /// rewards and ownership are settled first, then the branch layout and Apply steps, then
        /// the cached links, and only then the recipe and item preTech.
        /// </summary>
        private void RestoreGenesisTree13()
        {
            foreach (var saved in genesisTree13)
            {
                var tech = LDB.techs.Select(saved.Key);
                // Each saved value is assigned as stored. For arrays that is the cloned snapshot
                // array itself.
                foreach (var field in saved.Value) typeof(TechProto).GetField(field.Key).SetValue(tech, field.Value);
                // Restored native techs keep only recipe IDs below 9000 that are not retired. The
                // filter builds a new array, so the snapshot's own array stays untouched.
                // postTechArray is cleared for each restored tech.
                tech.UnlockRecipes = (tech.UnlockRecipes ?? new int[0]).Where(id => id < 9000 && !RetiredRecipes.Contains(id)).ToArray(); tech.postTechArray = null;
            }
            // Collects every native recipe that some captured tech originally unlocked.
            var nativeRewards = new HashSet<int>(genesisTree13.Values.SelectMany(d => (int[])d["UnlockRecipes"] ?? new int[0]).Where(id => id < 9000));
            // Ownership of those recipes goes back to their native techs by removing any plugin
            // override. ToArray copies the keys first, so removing while looping is allowed.
            foreach (var id in RecipeOwners.Keys.Where(id => id < 9000 && nativeRewards.Contains(id)).ToArray()) RecipeOwners.Remove(id);

            var joseTechs = LDB.techs.dataArray.Where(t => IsJoseTech15(t.ID)).ToArray();
            var root = LDB.techs.Select(JoseRoot13);
            // The root unlocks every non-retired plugin recipe whose tech is InitialTech, and it
            // becomes their owner.
            root.UnlockRecipes = recipes.Where(r => RecipeTech(r.ID) == InitialTech && !RetiredRecipes.Contains(r.ID)).Select(r => r.ID).ToArray();
            foreach (var id in root.UnlockRecipes) RecipeOwners[id] = JoseRoot13;

            // The branch starts 12 units below the lowest published, visible native tech. For
            // example, a lowest y of -20 gives y = -32.
            float y = LDB.techs.dataArray.Where(t => t.ID < JoseRoot13 && t.Published && !t.IsHiddenTech).Min(t => t.Position.y) - 12f;
            int[] joseRow = { JoseRoot13, 1992, Research, 1993, 1994, 1995, 1996, StellarTech, PrecisionTech, SingularityTech, EquipmentTech, UniversalEfficiencyTech, 1965, 1966 };
            foreach (var tech in joseTechs)
            {
                // Branch techs drop any reward that a native tech already unlocks, so no recipe is
                // granted twice.
                tech.UnlockRecipes = tech.ID == JoseRoot13 ? root.UnlockRecipes :
                    (tech.UnlockRecipes ?? new int[0]).Where(id => !nativeRewards.Contains(id) && !RetiredRecipes.Contains(id)).ToArray();
                // Links to InitialTech are redirected to the root. Distinct removes the duplicate
                // when a tech listed both.
                tech.PreTechs = (tech.PreTechs ?? new int[0]).Select(id => id == InitialTech ? JoseRoot13 : id).Distinct().ToArray();
                // A tech not in joseRow gets index -1. In C#, -1 % 4 is -1 and -1 / 4 is 0, which
                // gives x = 1 on row y.
                int i = Array.IndexOf(joseRow, tech.ID);
                // Four columns per row, 8 units apart, with rows 7 units apart. For example, index
                // 5 (1995) gives x = 9 + 8 = 17 and y - 7.
                tech.Position = new Vector2(9 + 8 * (i % 4), y - 7 * (i / 4)); tech.Published = true; tech.IsHiddenTech = false; tech.postTechArray = null;
            }
            // RetiredTechs is emptied before ApplyTechs14 and the later Apply, Arrange and Polish
            // steps run on top of the layout just set.
            RetiredTechs.Clear(); ApplyTechs14(y);
            ApplyDriveUpgrades20(); ApplyEarlySails21a();
            ApplyDrive32(); ApplyScience33(y); ApplyScience34(y); ApplyScience35B(); ApplyScience35C(); ApplyScience37(); ApplyScience37C();
            ArrangeScience32(y); PolishTree36A(); PolishTree37C(); PolishTree38();
            // Preload runs on every tech before any Preload2, so the second pass sees the first
            // pass complete.
            foreach (var tech in LDB.techs.dataArray) tech.Preload();
            foreach (var tech in LDB.techs.dataArray) tech.Preload2();
            // A recipe's preTech is the first tech whose rewards contain it, or null. An entry in
            // RecipeOwners overrides that.
            foreach (var recipe in LDB.recipes.dataArray)
            {
                recipe.preTech = LDB.techs.dataArray.FirstOrDefault(t => (t.UnlockRecipes ?? new int[0]).Contains(recipe.ID));
                if (RecipeOwners.TryGetValue(recipe.ID, out int owner)) recipe.preTech = LDB.techs.Select(owner);
            }
            // The four captured items get their override back. With an override of zero, preTech
            // falls back to the preTech of the item's main recipe, which was set just above.
            foreach (var id in nativeItemOverrides13.Keys)
            {
                var item = LDB.items.Select(id);
                item.PreTechOverride = nativeItemOverrides13[id];
                item.preTech = nativeItemOverrides13[id] > 0 ? LDB.techs.Select(nativeItemOverrides13[id]) : item.maincraft == null ? null : item.maincraft.preTech;
            }
            // Plugin items use the same rule, so this loop must come after the recipe loop.
            foreach (var item in items)
                item.preTech = item.PreTechOverride > 0 ? LDB.techs.Select(item.PreTechOverride) :
                    item.maincraft == null ? null : item.maincraft.preTech;
            Instance.Logger.LogInfo("JOSE13 TREE READY | Genesis original restaurado | Ciencia José debajo | defensas restauradas");
        }
        /// <summary>
        /// Adds five fluid and material items with recipes 9440 to 9444, then seven alternate
        /// recipes 9445 to 9451. The occupancy checks cover exactly these five item IDs and twelve
        /// recipe IDs.
        /// </summary>
        private void RegisterChemistry31()
        {
            // All IDs are checked before anything is added, so a clash stops the method before it
            // makes any partial registration.
            foreach (int id in Enumerable.Range(Electro31, 5))
                if (LDB.items.Exist(id)) throw new InvalidOperationException("Astral31: ID de ítem ocupado " + id);
            foreach (int id in Enumerable.Range(9440, 12))
                if (LDB.recipes.Exist(id)) throw new InvalidOperationException("Astral31: ID de receta ocupado " + id);
            AddMaterial29(Electro31, "Fluido electroactivo", "Fluido industrial de mercurio y benceno para control electrónico y ciencia mercurial.", "fluido31.png", 9440, 2, false,
                new[] { Mercury29B, 7006, Insulator29 }, new[] { 2, 1, 1 }, 4, 240, 1983);
            // items.Last() is the item AddMaterial29 just appended, so each IsFluid line must
            // follow its own AddMaterial29 call.
            items.Last().IsFluid = true;
            AddMaterial29(ThermalGlass31, "Vidrio geotérmico", "Vidrio tratado con magma para óptica, refractarios y maquinaria.", "vidrio31.png", 9441, 1, false,
                new[] { Magma29B, 1110, Salts29 }, new[] { 3, 2, 1 }, 4, 300, 1981);
            AddMaterial29(GeCircuit31, "Circuito de germanio", "Circuitería rosa de germanio para controladores y computación cibernética.", "germanio31.png", 9442, 4, false,
                new[] { Germanium29B, 1302, 8258 }, new[] { 1, 1, 2 }, 2, 240, 1980);
            AddMaterial29(ZrCoat31, "Revestimiento de circonio", "Blindaje térmico de circonio y vidrio geotérmico, tratado por irradiación.", "circonio31.png", 9443, 4, false,
                new[] { ZirconAlloy29B, ThermalGlass31, IrradiationCell29A }, new[] { 2, 2, 1 }, 4, 360, 1968);
            AddMaterial29(Tritium31, "Tritio confinado", "Hidrógeno-3: un protón y dos neutrones; radiactivo, semivida aproximada de 12,3 años. Síntesis y encapsulado de juego, sin decaimiento de inventario.", "tritio31.png", 9444, 5, false,
                new[] { 1121, IrradiationCell29A }, new[] { 4, 1 }, 4, 480, 1978);
            items.Last().IsFluid = true;
            // Each alternate names the tech that unlocks it as its owner. For example, 9445 is
            // unlocked by confinement tech 1969.
            Alt31(9445, "Tritio confinado — Advanced", new[] { 1121, 8279 }, new[] { 4, 1 }, Tritium31, 8, 480, 1969, 5);
            Alt31(9446, "Cerámica aislante — Hidrotérmica", new[] { NebCon29, ThermalGlass31, Electro31 }, new[] { 2, 1, 1 }, Insulator29, 8, 300, StellarTech, 1);
            Alt31(9447, "Vidrio fotoconductor — Advanced", new[] { ThermalGlass31, Germanium29B }, new[] { 2, 1 }, Glass29, 8, 360, 1986, 1);
            Alt31(9448, "Cristal de petróleo — Hidrotérmico", new[] { 1114, Magma29B, Salts29 }, new[] { 1, 2, 2 }, PetroCrystal29, 6, 360, 1982, 2);
            Alt31(9449, "Sustrato prismático — Advanced", new[] { GeCircuit31, ThermalGlass31, Alloy }, new[] { 1, 2, 1 }, Prism, 2, 360, 1986, 4);
            Alt31(9450, "Vidrio actínico — Advanced", new[] { 6225, Glass29, Electro31 }, new[] { 1, 2, 1 }, ActinicGlass29A, 8, 360, StellarTech, 1);
            Alt31(9451, "Módulo de control — Advanced", new[] { GeCircuit31, ZrCoat31, Electro31 }, new[] { 2, 1, 1 }, Controller29B, 4, 360, 1987, 4);
            IconNames[EclipsedPhoton25] = "mercurial31.png"; IconNames[OverchargedGravity25] = "confinamiento31.png";
            IconNames[Controller29B] = "control31.png"; IconNames[ActinicGlass29A] = "actinico31.png";
        }

        /// <summary>
        /// Adds an explicit recipe and records its owning tech in RecipeOwners, which later
        /// overrides whichever tech lists the recipe when preTech is rebuilt. Because it is
        /// explicit, ArrangeActinides29A does not move its result item's slot.
        /// </summary>
        private void Alt31(int id, string name, int[] inputs, int[] counts, int output, int amount, int ticks, int owner, int kind)
        {
            AddRecipe(id, name, 817, kind, false, inputs, counts, output, amount, ticks);
            recipes.Last().Explicit = true; RecipeOwners[id] = owner;
            RecipeBadges.Register(id, false);
        }

        /// <summary>
        /// Sets the translated name and description on the item, and keeps the raw strings in
        /// AstralBranding23 under the item ID.
        /// </summary>
        private void Rename31(int id, string name, string description)
        {
            LDB.items.Select(id).Name = Text(name); LDB.items.Select(id).Description = Text(description);
            AstralBranding23.Names[id] = name; AstralBranding23.Descriptions[id] = description;
        }

        /// <summary>
        /// Rewrites inputs and times of existing recipes. Where the output count changes,
        /// ResultCounts is set after ChangeRecipe and replaced with a one-element array, so these
        /// recipes keep a single output.
        /// </summary>
        private void ApplyRecipes31()
        {
            ChangeRecipe(9267, new[] { 8259, NebCon29, Additive29 }, new[] { 1, 1, 1 }, 0);
            ChangeRecipe(9312, new[] { 1119, Alloy, 8263 }, new[] { 2, 1, 1 }, 0);
            ChangeRecipe(9403, new[] { Wafer29B, GeCircuit31, Electro31 }, new[] { 2, 1, 1 }, 360);
            ChangeRecipe(9409, new[] { GeCircuit31, Controller29B, Wafer29B }, new[] { 2, 1, 2 }, 600);
            ChangeRecipe(9408, new[] { NeuroChip29B, GeCircuit31, Wafer29B }, new[] { 1, 1, 1 }, 480);
            ChangeRecipe(9333, new[] { Electro31, ThermalGlass31, RadiometricCircuit29A }, new[] { 2, 1, 1 }, 360);
            ChangeRecipe(9334, new[] { ZrCoat31, Tritium31, 8286, Containment }, new[] { 2, 2, 1, 1 }, 480);
            // The confinement science recipe makes 2 per craft.
            LDB.recipes.Select(9334).ResultCounts = new[] { 2 };
            ChangeRecipe(9306, new[] { Matrix, CyberMatrix29B, EclipsedPhoton25, OverchargedGravity25 }, new[] { 1, 1, 1, 1 }, 810);
            // The universal recipe uses stellar science, 1120 and 1122 and makes 6 per craft.
            ChangeRecipe(UniversalRecipe, new[] { Singularity, 1120, 1122 }, new[] { 1, 1, 1 }, 540);
            LDB.recipes.Select(UniversalRecipe).ResultCounts = new[] { 6 };
            ChangeRecipe(9368, new[] { ThermalGlass31, Electro31, GeCircuit31 }, new[] { 2, 1, 1 }, 240);
            LDB.recipes.Select(9368).ResultCounts = new[] { 8 };
            ChangeRecipe(9296, new[] { 1014, 8278, 8262 }, new[] { 1, 1, 1 }, 180);
            LDB.recipes.Select(9296).ResultCounts = new[] { 8 };
            ChangeRecipe(9297, new[] { 1016, 8279, ZrCoat31, 1123 }, new[] { 6, 1, 1, 2 }, 360);
            LDB.recipes.Select(9297).ResultCounts = new[] { 6 };
            ChangeRecipe(9298, new[] { Controller29B, ZirconAlloy29B, 8278, 1302 }, new[] { 1, 1, 1, 2 }, 180);
            LDB.recipes.Select(9298).ResultCounts = new[] { 16 };
            ChangeRecipe(794, new[] { Glass29, Germanium29B }, new[] { 2, 1 }, 0);
            ChangeRecipe(9280, new[] { 2304, 6502, GeCircuit31, Refractory29B }, new[] { 1, 8, 4, 4 }, 810);
            ChangeRecipe(9417, new[] { 8271, Refractory29B, ZrCoat31, NeuroChip29B }, new[] { 1, 8, 6, 2 }, 720);
            // The two confinement sciences are renamed to match their new ingredients.
            Rename31(EclipsedPhoton25, "Matriz mercurial", "Ciencia de mercurio electroactivo, vidrio geotérmico y control radiométrico. No consume fotónica.");
            Rename31(OverchargedGravity25, "Matriz de confinamiento estelar", "Ciencia de tritio, revestimientos y confinamiento de horizontita y neutronita. No consume gravitónica.");
            Rename31(Controller29B, "Módulo de control optoelectrónico", "Módulo industrial de obleas, circuitos de germanio y fluido electroactivo; distinto del circuito fotónico.");
            // The two science recipes are renamed as well, so the recipe names match the renamed
            // items.
            LDB.recipes.Select(9333).Name = Text("Matriz mercurial"); LDB.recipes.Select(9334).Name = Text("Matriz de confinamiento estelar");
        }
    }
}
