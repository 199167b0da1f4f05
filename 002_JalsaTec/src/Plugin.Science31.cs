/*
 * Reshapes the research tree and recipe book in the game's prototype tables (LDB), starting from a
 * baseline tree kept in genesisTree13. Techs get new costs, prerequisites, positions and
 * descriptions, and the drive upgrades are rebuilt. New items, recipes and techs are registered,
 * and a block of recipes is laid out on a crafting tab. RecipeOwners ties a recipe id to the one
 * tech allowed to unlock it: RegisterSession10 and AddSession10 fill it, while the filter at the
 * end of ApplyScience31 and RecipeTech read it, so the filter restricts only recipes already in
 * the map when it runs. Several methods edit the same techs (StellarTech, 1984, 1985, 1968), and
 * the values from the later call win.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using crecheng.DSPModSave;
using NebulaAPI.Interfaces;
using UnityEngine;

namespace JalsaTec
{
    public sealed partial class Plugin : BaseUnityPlugin, IModCanSave, IMultiplayerModWithSettings
    {
        /// <summary>
        /// Sets up a block of techs through ConfigureTech14, then patches techs and items it does
        /// not create. In every call the item list and the point list have the same length, pairing
        /// each item with its points. y is only a base that each call offsets, so changing it moves
        /// the whole block together.
        /// </summary>
        private void ApplyScience31(float y)
        {
            ConfigureTech14(1970, "Óptica fotoconductora", new[] { JoseRoot13 }, new[] { Photon }, new[] { 40 }, new[] { 9363 }, 21, y + 6, "Vidrio fotoconductor para óptica inicial. La lente Advanced se investiga con química mercurial.");
            ConfigureTech14(1973, "Aditivos sulfurados", new[] { 1971, 1932, 1402 }, new[] { Photon, 6002 }, new[] { 60, 30 }, new[] { 9362, 9370, 9371 }, 25, y + 12, "Química sulfurada previa a la ciencia gravitónica.");
            // Adds 1973 to the existing prerequisites of 1992 instead of replacing them; Distinct
            // keeps the list free of repeats if 1973 is already there or the method runs again.
            TechProto optics = LDB.techs.Select(1992);
            optics.PreTechs = optics.PreTechs.Concat(new[] { 1973 }).Distinct().ToArray();
            ConfigureTech14(Research, "Convergencia multicolor", new[] { 1992, 1124 }, new[] { Photon, Gravity, 6003 }, new[] { 60, 100, 60 }, new[] { 9312, 9254 }, 33, y, "Fotónica y gravitónica con sustrato de vidrio de titanio: requiere industria interplanetaria, no matriz de información.");
            ConfigureTech14(1980, "Mineralogía de semiconductores", new[] { 1970, 2902 }, new[] { Photon, 6002 }, new[] { 120, 80 }, new[] { 9400, 9442 }, 29, y - 48, "Germanio del secundario natal y circuitos para industria posterior.");
            ConfigureTech14(1981, "Metalurgia geotérmica", new[] { 1980, 1402 }, new[] { Gravity, 6003 }, new[] { 120, 100 }, new[] { 9404, 9441 }, 33, y - 48, "Magma para cerámica y vidrio; dos líneas industriales planetarias.");
            ConfigureTech14(1982, "Petroquímica hidrotérmica", new[] { 1981 }, new[] { Gravity, 6003 }, new[] { 100, 100 }, new[] { 9406, 9448 }, 37, y - 48, "Síntesis de magma y cristalización petroquímica alternativa. El magma natural usa extractor de petróleo.");
            ConfigureTech14(1983, "Optoelectrónica mercurial", new[] { 1980, 1981, Research }, new[] { Matrix, Gravity }, new[] { 120, 100 }, new[] { 9402, 9405, 9440 }, 41, y - 54, "Mercurio para obleas y fluido electroactivo reutilizable.");
            ConfigureTech14(1984, "Control cibernético", new[] { 1983, 1977, 1312 }, new[] { Matrix, 6004 }, new[] { 150, 100 }, new[] { 9403, 9409 }, 45, y - 54, "Módulos de control y procesadores neuromórficos sin exigir chip cuántico.");
            ConfigureTech14(1985, "Ciencia cibernética", new[] { 1984 }, new[] { Matrix, 6004 }, new[] { 160, 100 }, new[] { 9408 }, 49, y - 54, "Ciencia de germanio y control industrial. Su fabricación no consume multicolor.");
            ConfigureTech14(1986, "Fabricación optoelectrónica eficiente", new[] { 1985 }, new[] { CyberMatrix29B, Matrix }, new[] { 80, 100 }, new[] { 9447, 9449 }, 53, y - 54, "Vidrio fotoconductor y sustratos con mayor rendimiento.");
            ConfigureTech14(1978, "Irradiación e isótopos", new[] { 1976, Research }, new[] { Matrix, Gravity }, new[] { 100, 80 }, new[] { 9374, 9444 }, 41, y - 40, "Celdas consumibles para síntesis de tritio y revestimientos. Tritio radiactivo; no decae en el inventario.");
            ConfigureTech14(StellarTech, "Ciencia mercurial", new[] { 1985, 1981, 1977 }, new[] { CyberMatrix29B, 6279 }, new[] { 120, 80 }, new[] { 9333, 9368, 9446, 9450 }, 57, y - 42, "Química electroactiva y óptica de alto caudal. Quinta matriz Astral, independiente de la fotónica.");
            ConfigureTech14(1968, "Metalurgia de confinamiento", new[] { StellarTech, 1705 }, new[] { EclipsedPhoton25, CyberMatrix29B, 6005 }, new[] { 100, 80, 40 }, new[] { 9401, 9407, 9443, 9432, 9304, 9313, 9316, 9319, 9307 }, 61, y - 36, "Circonio y materiales de horizonte para industria interestelar y maquinaria precisa.");
            ConfigureTech14(1969, "Ciencia de confinamiento estelar", new[] { 1968, 1978 }, new[] { EclipsedPhoton25, CyberMatrix29B, 6005 }, new[] { 140, 100, 60 }, new[] { 9305, 9314, 9315, 9317, 9318, 9320, 9321, 9322, 9334, 9445 }, 65, y - 36, "Sexta matriz: tritio y estructuras de ambos minerales estelares. Requiere explorar otros sistemas.");
            ConfigureTech14(SingularityTech, "Convergencia estelar", new[] { 1969 }, new[] { OverchargedGravity25, EclipsedPhoton25, CyberMatrix29B }, new[] { 100, 100, 100 }, new[] { 9306 }, 69, y - 36, "Combina multicolor, cibernética, mercurial y confinamiento. No requiere matriz gris Genesis como ingrediente.");
            ConfigureTech14(1987, "Precisión termocibernética", new[] { PrecisionTech, 1985 }, new[] { OverchargedGravity25, CyberMatrix29B }, new[] { 100, 100 }, new[] { 9417, 9451 }, 73, y - 48, "Horno preciso y módulos avanzados con revestimientos de circonio.");
            // Uses the same append-and-dedupe pattern as for 1992, giving 1995 two more parents,
            // 1981 and 1980.
            LDB.techs.Select(1995).PreTechs = LDB.techs.Select(1995).PreTechs.Concat(new[] { 1981, 1980 }).Distinct().ToArray();
            foreach (int z in new[] { Zirconium29B, ZirconAlloy29B }) LDB.items.Select(z).PreTechOverride = 1968;
            TechProto eff = LDB.techs.Select(UniversalEfficiencyTech);
            eff.Desc = Text("Seis matrices blancas cada nueve segundos base con matriz estelar, hidrógeno y antimateria; no consume matriz gris.");
            // The conclusion reuses the description text, so both show the same sentence.
            eff.Conclusion = eff.Desc;
            // Enforces single ownership: a recipe listed in RecipeOwners survives only in its
            // owner's unlock list, while recipes missing from the map stay wherever they are. For
            // example, with RecipeOwners[9330] = 1996, any other tech listing 9330 loses it. A
            // null UnlockRecipes becomes an empty array. This runs after every ConfigureTech14
            // call so the recipes those calls add are filtered too.
            foreach (TechProto t in LDB.techs.dataArray)
                t.UnlockRecipes = (t.UnlockRecipes ?? new int[0]).Where(id => !RecipeOwners.ContainsKey(id) || RecipeOwners[id] == t.ID).ToArray();
        }

        /// <summary>
        /// Places recipes 9440 to 9451 on a crafting tab. The tab id comes from CommonAPI's
        /// TabSystem by its registered key and falls back to the plugin's own tab when the lookup
        /// gives zero or less.
        /// </summary>
        private void ArrangeChemistry31()
        {
            int chemistry = CommonAPI.Systems.TabSystem.GetTabId("org.LoShin.GenesisBook:org.LoShin.GenesisBookTab2");
            if (chemistry <= 0) chemistry = tab;
            var ordered = Enumerable.Range(9440, 12).ToArray();
            // occupied leaves out the recipes being placed, so their current slots count as free
            // and the scan can reuse them.
            var occupied = new HashSet<int>(LDB.recipes.dataArray.Where(r => !ordered.Contains(r.ID)).Select(r => r.GridIndex));
            // Retired ids are skipped and keep whatever GridIndex they already had.
            foreach (int id in ordered.Where(id => !RetiredRecipes.Contains(id)))
            {
                RecipeProto r = LDB.recipes.Select(id);
                // Scans slots row by row (rows 1 to 9, columns 1 to 17), encoded as tab*1000 +
                // row*100 + col, and takes the first free one. With tab 3 the first candidate is
                // 3101, then 3102, and after 3117 comes 3201. First throws
                // InvalidOperationException if all 153 slots are taken.
                r.GridIndex = Enumerable.Range(1, 9).SelectMany(row => Enumerable.Range(1, 17).Select(col => chemistry * 1000 + row * 100 + col)).First(g => !occupied.Contains(g));
                // Marking the slot as used keeps the next recipe in the loop from landing on the
                // same index.
                occupied.Add(r.GridIndex);
                // For a non-explicit recipe, the first result item moves to the same slot, so the
                // item and the recipe share one grid index.
                if (!r.Explicit) LDB.items.Select(r.Results[0]).GridIndex = r.GridIndex;
            }
        }

        /// <summary>
        /// Rebuilds the drive chain 2902 to 2905 with one extra unlock function each, hides 2906
        /// and 2907, and reroutes 2908 to follow 2905.
        /// </summary>
        private void ApplyDrive31()
        {
            TechProto root = LDB.techs.Select(2902);
            var baseData = genesisTree13[2902];
            // Starts from the baseline arrays in genesisTree13 rather than the current ones, so a
            // second run gives the same result instead of appending function 11 twice. The root
            // keeps its baseline effects plus function 11 with value 1000.
            root.UnlockFunctions = ((int[])baseData["UnlockFunctions"]).Concat(new[] { 11 }).ToArray();
            root.UnlockValues = ((double[])baseData["UnlockValues"]).Concat(new[] { 1000.0 }).ToArray();
            // i runs from 3 to 5, selecting techs 2903, 2904 and 2905. Each one replaces its
            // unlock effects with the single pair 11 / 1000.
            for (int i = 3; i <= 5; i++)
            {
                TechProto t = LDB.techs.Select(2900 + i);
                t.UnlockFunctions = new[] { 11 };
                t.UnlockValues = new[] { 1000.0 };
                // Costs rise by level: 2903 uses 200/200, 2904 uses 400/300 and 2905 uses 700/500,
                // each point value paired with the item at the same position.
                t.Items = i == 3 ? new[] { 6278, 6003 } : (i == 4 ? new[] { 6003, Photon } : new[] { 6003, Gravity });
                t.ItemPoints = i == 3 ? new[] { 200, 200 } : (i == 4 ? new[] { 400, 300 } : new[] { 700, 500 });
                // The clones keep the property arrays separate from Items and ItemPoints, so a
                // later edit to one does not change the other.
                t.PropertyOverrideItems = (int[])t.Items.Clone();
                t.PropertyItemCounts = (int[])t.ItemPoints.Clone();
                // 2899 + i chains each level to the one before: 2903 needs 2902, 2904 needs 2903
                // and 2905 needs 2904.
                t.PreTechs = new[] { 2899 + i };
                // The quoted speed is i*1000, so the three levels read 3000, 4000 and 5000 m/s.
                t.Desc = Text("Mejora de crucero: " + (i * 1000) + " m/s máximos. No desbloquea warp.");
                t.Conclusion = t.Desc;
            }
            foreach (int id in new[] { 2906, 2907 })
            {
                TechProto old = LDB.techs.Select(id);
                // 2906 and 2907 become hidden and unpublished and lose all unlock effects.
                old.Published = false; old.IsHiddenTech = true;
                old.UnlockFunctions = new int[0]; old.UnlockValues = new double[0];
            }
            TechProto warp = LDB.techs.Select(2908);
            // Warp drops 2907, which is now hidden, and gains 2905, so it stays reachable through
            // the rebuilt chain.
            warp.PreTechs = warp.PreTechs.Where(id => id != 2907).Concat(new[] { 2905 }).Distinct().ToArray();
            foreach (int id in new[] { 2908, 2909, 2910, 2911 })
            {
                TechProto t = LDB.techs.Select(id);
                // Only 2908 gets the sentence about the warp cost; 2909 to 2911 share the generic
                // upgrade line, and all four add the cruise-speed note.
                t.Desc = Text((id == 2908 ? "Desbloquea warp con el coste Genesis de 2000 naranjas y 2000 rosas." : "Mejora la velocidad warp.") + " El crucero normal no supera 5000 m/s.");
                t.Conclusion = t.Desc;
            }
        }

        /// <summary>
        /// Splits the parents of a few techs into one kept PreTechs entry plus PreTechsImplicit,
        /// and moves those techs on the tree. It throws InvalidOperationException when an expected
        /// parent is missing from what Parents32 returns, rather than silently dropping it.
        /// </summary>
        private void PolishTree36A()
        {
            TechProto orbital = LDB.techs.Select(1996);
            int[] parentsA = Parents32(orbital);
            if (!parentsA.Contains(1502)) throw new InvalidOperationException("Astral36A: falta requisito orbital 1502");
            // Only 1502 stays in PreTechs; every other parent moves to PreTechsImplicit instead of
            // being dropped.
            orbital.PreTechs = new[] { 1502 };
            orbital.PreTechsImplicit = parentsA.Where(i => i != 1502).ToArray();
            // 1996 takes the baseline position of 1503 from genesisTree13.
            orbital.Position = (Vector2)genesisTree13[1503]["Position"];
            TechProto mk2 = LDB.techs.Select(1901);
            mk2.IsHiddenTech = false; mk2.Name = Text("Laboratorio Mk.II");
            // Offset by (4, 2) from the current position of 1995, so it follows 1995 if that tech
            // has already been moved.
            mk2.Position = LDB.techs.Select(1995).Position + new Vector2(4, 2);
            // Each row is { tech id, x, y, parent to keep }. For example, 1962 goes to (45, -15)
            // and keeps 1901, the tech renamed just above.
            var old = new[] { new[] { 1902, 45, -11, 1203 }, new[] { 1962, 45, -15, 1901 }, new[] { 1904, 49, -15, 1901 }, new[] { 1903, 49, -11, 1902 }, new[] { 1152, 53, -13, 1904 } };
            foreach (var e in old)
            {
                TechProto t = LDB.techs.Select(e[0]);
                int[] p = Parents32(t);
                // Same check as for 1996: the kept parent must already be among the tech's
                // parents.
                if (!p.Contains(e[3])) throw new InvalidOperationException("Astral36A: requisito secreto perdido " + e[0]);
                t.PreTechs = new[] { e[3] }; t.PreTechsImplicit = p.Where(i => i != e[3]).ToArray(); t.Position = new Vector2(e[1], e[2]);
            }
            // Cleared on every tech once the prerequisite edits are done, so none keeps a value
            // set before them.
            foreach (TechProto t in LDB.techs.dataArray) t.postTechArray = null;
        }
        /// <summary>
        /// Replaces the ingredients of existing recipes through ChangeRecipe, passing 0 as the last
        /// argument each time, then hands off to ApplyIndustry37H and two Substitute29 calls. Each
        /// ingredient list matches its count list; for example, 9321 takes two each of Argon, Neon
        /// and Xenon plus one 1119.
        /// </summary>
        private void ApplyRecipes37()
        {
            ChangeRecipe(9312, new[] { 1113, Alloy, 1302 }, new[] { 2, 1, 1 }, 0);
            ChangeRecipe(9442, new[] { Germanium29B, 1301, 1104 }, new[] { 1, 2, 1 }, 0);
            ChangeRecipe(9403, new[] { Wafer29B, 1202, 1106 }, new[] { 1, 2, 1 }, 0);
            ChangeRecipe(9409, new[] { GeCircuit31, Controller29B, 1123 }, new[] { 2, 1, 1 }, 0);
            ChangeRecipe(9408, new[] { NeuroChip29B, 8262 }, new[] { 1, 2 }, 0);
            ChangeRecipe(9280, new[] { 2304, 6502, NeuroChip29B, Refractory29B }, new[] { 1, 8, 2, 4 }, 0);
            ChangeRecipe(9298, new[] { Controller29B, 8278, 1302 }, new[] { 1, 1, 2 }, 0);
            ChangeRecipe(9315, new[] { 8279, 6220 }, new[] { 1, 2 }, 0);
            ChangeRecipe(9314, new[] { 8279, 6234 }, new[] { 1, 2 }, 0);
            ChangeRecipe(9321, new[] { Argon, Neon, Xenon, 1119 }, new[] { 2, 2, 2, 1 }, 0);
            ApplyIndustry37H();
            Substitute29(38, Glass29, ThermalGlass31);
            Substitute29(124, 1107, Refractory29B);
        }
        /// <summary>
        /// Reworks StellarTech and its neighbours after ApplyScience31 has set them. Because it
        /// overwrites the same fields, the values here win when this runs later.
        /// </summary>
        private void ApplyScience37()
        {
            TechProto stellar = LDB.techs.Select(StellarTech);
            // 1985 is no longer a prerequisite. 1984 is made to depend on StellarTech below and
            // 1985 depends on 1984, so keeping 1985 would close the loop 1985 → 1984 → StellarTech
            // → 1985.
            stellar.PreTechs = new[] { 1983, 1981, 1977 };
            stellar.PreTechsImplicit = new[] { 1124 };
            stellar.Items = new[] { Matrix, 6003 };
            stellar.ItemPoints = new[] { 120, 80 };
            stellar.PropertyOverrideItems = (int[])stellar.Items.Clone();
            stellar.PropertyItemCounts = (int[])stellar.ItemPoints.Clone();
            stellar.PropertyOverrideItemArray = new IDCNT[0];
            foreach (int id in new[] { 1984, 1985 })
            {
                TechProto t = LDB.techs.Select(id);
                // Only the item ids change. ItemPoints keep the two values ApplyScience31 set
                // (150/100 for 1984, 160/100 for 1985), which still line up with two items.
                t.Items = new[] { EclipsedPhoton25, 6003 };
                t.PropertyOverrideItems = (int[])t.Items.Clone();
                t.PropertyItemCounts = (int[])t.ItemPoints.Clone();
                t.PropertyOverrideItemArray = new IDCNT[0];
            }
            TechProto horizon = LDB.techs.Select(1968);
            // 1968 and 1984 each gain one parent, deduplicated as in ApplyScience31.
            horizon.PreTechs = horizon.PreTechs.Concat(new[] { 1985 }).Distinct().ToArray();
            TechProto cyberControl = LDB.techs.Select(1984);
            cyberControl.PreTechs = cyberControl.PreTechs.Concat(new[] { StellarTech }).Distinct().ToArray();
            // Collects every tech that unlocks a non-explicit recipe producing item 1113. Recipe
            // ids with no prototype are skipped by the null check, and a null unlock list counts
            // as empty.
            int[] desired = LDB.techs.dataArray
                .Where(t => (t.UnlockRecipes ?? new int[0]).Any(id => { RecipeProto r = LDB.recipes.Select(id); return r != null && r.Results.Contains(1113) && !r.Explicit; }))
                .Select(t => t.ID).ToArray();
            TechProto research = LDB.techs.Select(Research);
            // Those techs become implicit prerequisites of Research, merged with any it already
            // had and deduplicated.
            research.PreTechsImplicit = (research.PreTechsImplicit ?? new int[0]).Concat(desired).Distinct().ToArray();
        }
        /// <summary>
        /// Registers eleven new items with one recipe each, plus one further recipe and two techs.
        /// It first checks that none of their ids exist and otherwise throws
        /// InvalidOperationException naming the taken id. The owner of each new recipe is recorded
        /// in RecipeOwners.
        /// </summary>
        private void RegisterSession10()
        {
            for (int id = Prism; id <= Containment; id++)
                if (LDB.items.Exist(id)) throw new InvalidOperationException("Objeto Sesión 10 ocupado: " + id);
            for (int id = 9312; id <= 9322; id++)
                if (LDB.recipes.Exist(id)) throw new InvalidOperationException("Receta Sesión 10 ocupada: " + id);
            // Each call creates an item and its recipe, numbered 9312 plus the item's distance
            // from Prism, so Prism gets 9312. Only the three gases pass true for the fluid flag,
            // and only Prism uses InitialTech.
            AddSession10(Prism, "Sustrato prismático", 212, 4, new[] { 8257, Alloy, 8263 }, new[] { 2, 1, 1 }, 2, 180, InitialTech, false);
            AddSession10(Argon, "Argón", 213, 2, new[] { 8278, 1000 }, new[] { 1, 2 }, 6, 180, StellarTech, true);
            AddSession10(Neon, "Neón", 214, 2, new[] { 8279, 1000 }, new[] { 1, 2 }, 4, 240, StellarTech, true);
            AddSession10(Xenon, "Xenón", 215, 2, new[] { 8278, 8279, 1000 }, new[] { 1, 1, 2 }, 4, 300, StellarTech, true);
            AddSession10(Diamond, "Sustrato de kimberlita", 216, 10, new[] { 8278, 1012, Argon }, new[] { 2, 2, 2 }, 2, 240, StellarTech, false);
            AddSession10(Lattice, "Malla de cristal orgánico", 217, 2, new[] { 8279, 1117, Xenon }, new[] { 1, 2, 2 }, 2, 240, StellarTech, false);
            AddSession10(Magnet, "Anillo de imán unipolar", 313, 10, new[] { 8279, 1016, Neon }, new[] { 2, 2, 2 }, 2, 240, StellarTech, false);
            // Later components consume earlier ones: Armor takes Diamond and Lattice,
            // Superconductor takes Magnet and Lattice, and Containment takes Armor, Superconductor
            // and GasCell.
            AddSession10(Armor, "Blindaje de horizonte", 314, 10, new[] { Diamond, Lattice, 8278 }, new[] { 2, 1, 1 }, 1, 300, StellarTech, false);
            AddSession10(Superconductor, "Superconductor neutrónico", 315, 10, new[] { Magnet, Lattice, 8279 }, new[] { 2, 1, 1 }, 1, 300, StellarTech, false);
            AddSession10(GasCell, "Celda de gases nobles", 316, 10, new[] { Argon, Neon, Xenon, 1119 }, new[] { 2, 2, 2, 1 }, 2, 240, StellarTech, false);
            AddSession10(Containment, "Ensamble de confinamiento", 317, 10, new[] { Armor, Superconductor, GasCell }, new[] { 1, 1, 1 }, 1, 420, StellarTech, false);
            foreach (int id in new[] { PrecisionTech, UniversalEfficiencyTech })
                if (LDB.techs.Exist(id)) throw new InvalidOperationException("Tecnología JOSE ocupada: " + id);
            if (LDB.recipes.Exist(9330)) throw new InvalidOperationException("Receta 9330 ocupada");
            AddRecipe(9330, "Componente de esfera - Avanzada", 1813, 9, false, new[] { 1125, 6503, 1501, 8266 }, new[] { 2, 1, 2, 1 },
                1502, 4, 360);
            // 9330 is given to 1996, so the filter in ApplyScience31 keeps it only in 1996's
            // unlock list.
            RecipeOwners[9330] = 1996;
            int[] precision = { 47, 9282, 9284 };
            // DescribeNewTech edits the last entry of extraTechs, so each call sits right after
            // the RegisterTech it describes.
            RegisterTech(PrecisionTech, "Fabricación de precisión estelar", new[] { StellarTech }, new[] { Photon, Gravity }, precision);
            DescribeNewTech("Desbloquea el ensamblador, horno y cinta precisos.", 20);
            // Each precision recipe, and UniversalRecipe below, is owned by the tech that lists
            // it.
            foreach (int id in precision) RecipeOwners[id] = PrecisionTech;
            RegisterTech(UniversalEfficiencyTech, "Síntesis universal por singularidad", new[] { EquipmentTech }, new[] { Singularity }, new[] { UniversalRecipe });
            DescribeNewTech("Desbloquea la ruta alternativa que fabrica cuatro matrices blancas por lote.", 20);
            RecipeOwners[UniversalRecipe] = UniversalEfficiencyTech;
            // Five existing recipes are also assigned to 1996.
            foreach (int id in new[] { 9295, 9297, 9298, 9299, 9300 }) RecipeOwners[id] = 1996;
        }
        /// <summary>
        /// Sets the cost fields and the description of the last tech in extraTechs. HashNeeded is
        /// count*60, so a count of 20 gives 1200, and the description repeats the count as the
        /// amount per matrix.
        /// </summary>
        private void DescribeNewTech(string description, int count)
        {
            TechProto tech = extraTechs[extraTechs.Count - 1];
            tech.HashNeeded = count * 60;
            tech.PropertyItemCounts = new[] { count };
            tech.Desc = Text(description + " Coste: " + count + " unidades de cada matriz indicada.");
        }
        /// <summary>
        /// Adds one item and its recipe and records the recipe's owner tech. The item is read back
        /// as the last entry of items right after AddItem, so the fluid flag and PreTechOverride
        /// land on the new item. Fluids get the gas description; everything else gets the generic
        /// component text.
        /// </summary>
        private void AddSession10(int id, string name, int slot, int type, int[] inputs, int[] counts, int output, int ticks, int tech = StellarTech, bool fluid = false)
        {
            string desc = fluid ? "Gas noble recuperado de inclusiones minerales por separación física asistida con agua." : "Componente industrial JOSE de la Sesión 10.";
            AddItem(id, name, desc, "Icons/ItemRecipe/iron-plate", slot, 2, new Color(.68f, .37f, .78f));
            ItemProto p = items[items.Count - 1];
            p.IsFluid = fluid; p.PreTechOverride = tech;
            // Maps the item id onto the recipe range starting at 9312; for example, Prism + 3
            // gives 9315.
            int recipe = 9312 + id - Prism;
            AddRecipe(recipe, name, slot, type, false, inputs, counts, id, output, ticks);
            RecipeOwners[recipe] = tech;
        }
        /// <summary>
        /// Rewrites the ingredients and times of recipes to use the new components, then updates
        /// tech names, descriptions and item tech overrides.
        /// </summary>
        private void ApplySession10Recipes()
        {
            ChangeRecipe(9254, new[] { Photon, Gravity, Prism }, new[] { 1, 1, 1 }, 300);
            ChangeRecipe(544, new[] { 6278, 6279, 6005 }, new[] { 1, 1, 1 }, 180);
            ChangeRecipe(75, new[] { 6280, 1120, 1122 }, new[] { 1, 1, 1 }, 180);
            ChangeRecipe(9304, new[] { 8278, 8264, Diamond }, new[] { 2, 1, 1 }, 300);
            ChangeRecipe(9305, new[] { 8279, 8259, Magnet }, new[] { 2, 2, 1 }, 300);
            ChangeRecipe(9307, new[] { 8280, 8281, 8266 }, new[] { 1, 1, 1 }, 360);
            ChangeRecipe(9306, new[] { Matrix, 8286, Containment }, new[] { 1, 1, 1 }, 420);
            ChangeRecipe(UniversalRecipe, new[] { Singularity, 1120, 1122, Containment }, new[] { 1, 1, 1, 1 }, 360);
            // Set after ChangeRecipe so the result count of 12 applies to the recipe as changed.
            LDB.recipes.Select(UniversalRecipe).ResultCounts = new[] { 12 };
            ChangeRecipe(47, new[] { 8270, 6503, 8266, Superconductor }, new[] { 1, 10, 12, 3 }, 900);
            ChangeRecipe(9282, new[] { 8271, 8266, 1303, Armor }, new[] { 1, 12, 12, 3 }, 480);
            ChangeRecipe(9284, new[] { 8273, 8266, Superconductor }, new[] { 3, 1, 1 }, 420);
            ChangeRecipe(9285, new[] { 2014, 8266, GasCell }, new[] { 1, 4, 2 }, 420);
            ChangeRecipe(9311, new[] { 2310, 8286, Containment }, new[] { 1, 2, 3 }, 720);
            LDB.techs.Select(1996).Name = Text("Síntesis industrial avanzada JOSE");
            LDB.techs.Select(1996).Desc = Text("Desbloquea cinco rutas avanzadas: Casimir, contenedores de partículas, procesadores, masa-energía y distorsionadores.");
            LDB.techs.Select(1994).Desc = Text("Desbloquea el ensamblador estándar, el horno de planos y seis rutas avanzadas de materiales.");
            LDB.techs.Select(StellarTech).Desc = Text("Desbloquea la separación de gases nobles y los componentes estelares para química, matrices y maquinaria.");
            LDB.techs.Select(EquipmentTech).Desc = Text("Desbloquea extractor de petróleo, refinería y colisionador avanzados.");
            // These four items take PrecisionTech as their PreTechOverride.
            foreach (int id in new[] { 2305, 8272, 8274, 8275 }) LDB.items.Select(id).PreTechOverride = PrecisionTech;
        }
        /// <summary>
        /// Returns the owner recorded in RecipeOwners when there is one. Otherwise 9255 maps to
        /// Research, 9273 to 1992, 9274 to 1993, and any other id to InitialTech. The map is
        /// checked first, so an entry for 9255 would override the fixed Research case.
        /// </summary>
        private static int RecipeTech(int id) { int t; return RecipeOwners.TryGetValue(id, out t) ? t : (id == 9255 ? Research : (id == 9273 ? 1992 : (id == 9274 ? 1993 : InitialTech))); }
        /// <summary>
        /// Puts 4 of each of the eleven consecutive ids starting at Prism, plus 8286, into the main
        /// player's package; GameMain.mainPlayer must already exist.
        /// </summary>
        private void GiveSession10Samples()
        {
            foreach (int id in Enumerable.Range(Prism, 11).Concat(new[] { 8286 })) GameMain.mainPlayer.TryAddItemToPackage(id, 4, 0, true);
        }
    }
}
