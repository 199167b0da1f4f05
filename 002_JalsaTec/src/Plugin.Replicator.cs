/*
 * Rewrites the game's prototype tables in place: recipe inputs and outputs, recipe and item
 * catalogue cells, tech unlocks and prerequisites, fuel values, and two replicator tech nodes.
 * Catalogue cells are encoded as page*1000 + row*100 + column, so 2305 is page 2, row 3, column 5,
 * and the free-cell searches walk rows 1..8 or 1..9 by columns 1..17 in that order. The methods
 * share RetiredRecipes, RetiredItems, RecipeOwners and the plugin's recipes list with the rest of
 * the partial class. Several of them touch the same recipes (46, 116, 124), so the order in which
 * they are called decides which edits remain.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using crecheng.DSPModSave;
using NebulaAPI;

namespace JalsaTec
{
    public sealed partial class Plugin : BaseUnityPlugin, IModCanSave, NebulaAPI.Interfaces.IMultiplayerModWithSettings
    {
        /// <summary>
        /// Applies seven groups of edits. The grid passes recompute their used-cell sets from the
        /// live tables, so moves made earlier in this method count as occupied later. It ends by
        /// refreshing fuel data and invalidating dependent caches.
        /// </summary>
        private void ApplyRelease42()
        {
            // 1) Recipes 46 and 116 no longer take item 6501.
            foreach (int id in new[] { 46, 116 })
            {
                var r = LDB.recipes.Select(id);
                // Only the first 6501 is removed. ItemCounts is filtered by the same index to keep
                // both arrays parallel, e.g. Items {A, 6501, B} with counts {1, 4, 6} becomes {A,
                // B} and {1, 6}.
                int i = Array.IndexOf(r.Items, 6501);
                if (i >= 0)
                {
                    r.Items = r.Items.Where((x, j) => j != i).ToArray();
                    r.ItemCounts = r.ItemCounts.Where((x, j) => j != i).ToArray();
                }
            }

            // 2) Restore the retired recipes and items.
            foreach (int id in new[] { 416, 542, 54, 422, 423, 417, 569, 429 }) RetiredRecipes.Remove(id);
            foreach (int id in Mega42.Concat(new[] { 7806 })) RetiredItems.Remove(id);

            // 3) Mega line: disjoint compatible cells. No item receives 0/0 coordinates.
            var occupied = new HashSet<int>(LDB.recipes.dataArray
                .Where(r => !new[] { 416, 542, 54, 422, 423, 417, 569, 429 }.Contains(r.ID) && CatalogGrid21a(r.GridIndex))
                .Select(r => r.GridIndex));
            // recipesToFix, Mega42 and formulaTech are read by the same index, so recipe 416 goes
            // with Mega42[0] and tech 1923. Mega42 needs at least six entries.
            var recipesToFix = new[] { 416, 542, 54, 422, 423, 417 };
            var formulaTech = new[] { 1923, 1924, 1925, 1926, 1931, 1927 };
            for (int i = 0; i < recipesToFix.Length; i++)
            {
                var r = LDB.recipes.Select(recipesToFix[i]);
                ItemProto it = LDB.items.Select(Mega42[i]);
                int cell = r.GridIndex;
                // A cell is kept only if it is on page 2, its row is at most 8, it passes
                // CatalogGrid21a and it is free. 2305 passes; 2905 (row 9) is moved to the first
                // free cell from 2101 upward. First throws if all 136 cells are taken.
                if (cell / 1000 != 2 || cell % 1000 / 100 > 8 || !CatalogGrid21a(cell) || occupied.Contains(cell))
                    cell = Enumerable.Range(1, 8).SelectMany(row => Enumerable.Range(1, 17).Select(col => 2000 + row * 100 + col)).First(g => !occupied.Contains(g));
                // Reserving the cell here keeps later recipes in this loop from landing on the
                // same cell.
                occupied.Add(cell);
                r.GridIndex = it.GridIndex = cell;
                it.BuildIndex = new[] { 1201, 1202, 1203, 1205, 1204, 1206 }[i];
                it.CanBuild = true; it.BuildMode = 1;
                var t = LDB.techs.Select(formulaTech[i]);
                // Distinct keeps UnlockRecipes free of duplicates if this runs more than once.
                t.UnlockRecipes = ((t.UnlockRecipes ?? Array.Empty<int>()).Concat(new[] { r.ID }).Distinct().ToArray());
                t.Published = true; t.IsHiddenTech = false;
                r.preTech = t; it.preTech = t; it.maincraft = r; it.maincraftProductCount = 1;
                // The item's recipe list is rebuilt from every non-retired recipe that produces
                // it, so this depends on the retired sets updated in step 2.
                it.recipes = LDB.recipes.dataArray.Where(x => !RetiredRecipes.Contains(x.ID) && (x.Results ?? Array.Empty<int>()).Contains(it.ID)).ToList();
            }

            // 4) Recipe 429 gets a free catalogue cell and is unlocked by tech 1931.
            var tank = LDB.recipes.Select(429);
            // Recipe 429 keeps its cell when CatalogGrid21a accepts it; otherwise it takes the
            // first page-1 cell from 1101 that no other accepted recipe uses.
            if (!CatalogGrid21a(tank.GridIndex))
            {
                var used = new HashSet<int>(LDB.recipes.dataArray.Where(r => r.ID != 429 && CatalogGrid21a(r.GridIndex)).Select(r => r.GridIndex));
                tank.GridIndex = Enumerable.Range(1, 8).SelectMany(row => Enumerable.Range(1, 17).Select(col => 1000 + row * 100 + col)).First(g => !used.Contains(g));
            }
            var ownerTech = LDB.techs.Select(1931);
            ownerTech.UnlockRecipes = (ownerTech.UnlockRecipes ?? Array.Empty<int>()).Concat(new[] { 429 }).Distinct().ToArray();
            tank.preTech = ownerTech;

            // 5) Optical Lens may not keep x0/y0 or share a cell.
            var optical = LDB.recipes.Select(569);
            var opticalItem = LDB.items.Select(7806);
            // The lens is moved if its cell fails CatalogGrid21a, or if any other recipe has the
            // same GridIndex, whether or not that cell is valid.
            if (!CatalogGrid21a(optical.GridIndex) || LDB.recipes.dataArray.Any(r => r.ID != 569 && r.GridIndex == optical.GridIndex))
            {
                // This check, unlike the tank's, also counts item cells, so the new cell is free
                // of both recipes and items.
                var used = new HashSet<int>(LDB.recipes.dataArray.Where(r => r.ID != 569 && CatalogGrid21a(r.GridIndex)).Select(r => r.GridIndex)
                    .Concat(LDB.items.dataArray.Where(x => x.ID != 7806 && CatalogGrid21a(x.GridIndex)).Select(x => x.GridIndex)));
                optical.GridIndex = Enumerable.Range(1, 8).SelectMany(row => Enumerable.Range(1, 17).Select(col => 1000 + row * 100 + col)).First(g => !used.Contains(g));
            }
            // The item always follows the recipe's cell, whether or not the recipe moved.
            opticalItem.GridIndex = optical.GridIndex;
            var lensTech = LDB.techs.Select(1950);
            lensTech.UnlockRecipes = (lensTech.UnlockRecipes ?? Array.Empty<int>()).Concat(new[] { 569 }).Distinct().ToArray();
            optical.preTech = opticalItem.preTech = lensTech;
            opticalItem.maincraft = optical; opticalItem.maincraftProductCount = 1;
            // The item's recipe list is replaced by this single recipe rather than rebuilt by
            // search.
            opticalItem.recipes = new List<RecipeProto> { optical };

            // 6) Replicator optimization techs.
            ConfigureReplicator42(2930, new[] { Matrix, CyberMatrix29B }, new[] { 1985 }, .5, 72000, new UnityEngine.Vector2(17, -8));
            // For 2931, ConfigureReplicator42 makes 2930 and 1995 explicit, so StellarTech and
            // 1969 end up as implicit prerequisites.
            ConfigureReplicator42(2931, new[] { EclipsedPhoton25, CyberMatrix29B, OverchargedGravity25 }, new[] { 2930, 1995, StellarTech, 1969 }, .25, 144000, new UnityEngine.Vector2(21, -8));

            // 7) Techs 1142 and 1949 require 1303; former prerequisites become implicit.
            foreach (int id in new[] { 1142, 1949 })
            {
                var t = LDB.techs.Select(id);
                // oldPre joins explicit and implicit prerequisites. For 1142 the explicit list
                // drops 1202 and gains 1303, and 1202 then reappears in the implicit list because
                // it is no longer explicit.
                int[] oldPre = (t.PreTechs ?? Array.Empty<int>()).Concat(t.PreTechsImplicit ?? Array.Empty<int>()).Distinct().ToArray();
                t.PreTechs = (t.PreTechs ?? Array.Empty<int>()).Where(p => id != 1142 || p != 1202).Concat(new[] { 1303 }).Distinct().ToArray();
                t.PreTechsImplicit = oldPre.Where(p => !t.PreTechs.Contains(p)).ToArray();
            }

            // 7b) Magma and petro crystal become 4.5 MJ reactor fuels.
            foreach (int id in new[] { Magma29B, PetroCrystal29 })
            {
                var fuel = LDB.items.Select(id);
                // 4,500,000 J is the 4.5 MJ quoted in the description text below.
                fuel.HeatValue = 4500000L;
                fuel.FuelType = 1;
                fuel.ReactorInc = 0f;
            }
            var magma = LDB.items.Select(Magma29B);
            // The Contains check keeps the note from being appended again on repeated runs.
            if (!(magma.Description ?? "").Contains("Thermal fuel")) magma.Description += "\nThermal fuel: 4.5 MJ. Cannot fuel Icarus.";
            // Fuel data is recomputed after HeatValue and FuelType change, and the three caches
            // below are reset so they read the edited tables.
            ItemProto.InitFuelNeeds();
            MachineRecipeTip42.Invalidate(); RecipeUses11e.Rebuild(); StatisticsRelations40.Invalidate();
        }

        /// <summary>
        /// Rebuilds tech id as a hand-crafting speed lab tech costing the given matrices. It places
        /// the node near its parent without overlapping page-0 techs, then fills the cost arrays
        /// and calls the private unlock-cost routine.
        /// </summary>
        private void ConfigureReplicator42(int id, int[] matrices, int[] parents, double speed, long hashes, Vector2 position)
        {
            var t = LDB.techs.Select(id);
            t.Name = Text("Replicator Optimization " + (id == 2930 ? "I" : "II"));
            // The percent is truncated from speed: 0.5 gives 50, 0.25 gives 25.
            t.Desc = t.Conclusion = Text("Increases Icarus's hand-crafting speed by " + (int)(speed * 100) + "%. Does not affect factory machines.");
            // Only these fixed IDs become explicit prerequisites. Any other entry in parents goes
            // to PreTechsImplicit, so for 2930 with parents {1985} the implicit list is empty.
            t.PreTechs = id == 2931 ? new[] { 2930, 1995 } : new[] { 1985 };
            t.PreTechsImplicit = parents.Except(t.PreTechs).ToArray();
            t.PreItem = Array.Empty<int>(); t.Items = matrices;
            // Each matrix is given 60 points per hash.
            t.ItemPoints = matrices.Select(_ => 60).ToArray(); t.HashNeeded = hashes;
            t.Level = t.MaxLevel = 0; t.LevelCoef1 = t.LevelCoef2 = 0;
            t.UnlockFunctions = new[] { 7 }; t.UnlockValues = new[] { speed };
            t.UnlockRecipes = Array.Empty<int>(); t.AddItems = t.AddItemCounts = Array.Empty<int>();
            t.IsLabTech = true; t.Published = true; t.IsHiddenTech = false;
            t.IconPath = "Icons/Tech/1604";

            // Anchor at the actual parent; avoid every original vanilla/current node.
            var anchor = LDB.techs.Select(id == 2930 ? 1985 : 1995);
            t.Position = position;
            // When the anchor is missing, the position argument is kept.
            if (anchor != null)
            {
                var candidates = new[] { new Vector2(4, -2), new Vector2(4, 2), new Vector2(0, -4), new Vector2(0, 4), new Vector2(8, -2), new Vector2(8, 2) };
                bool placed = false;
                foreach (var delta in candidates)
                {
                    var candidate = anchor.Position + delta;
                    // A candidate is rejected when any other page-0 tech, or either replicator
                    // tech, lies within 3.5 horizontally and 1.9 vertically. For example, with the
                    // anchor at (10, 0), the first candidate is (14, -2).
                    if (LDB.techs.dataArray.Any(other => other.ID != id && (other.page == 0 || other.ID == 2930 || other.ID == 2931)
                        && Math.Abs(other.Position.x - candidate.x) < 3.5f && Math.Abs(other.Position.y - candidate.y) < 1.9f)) continue;
                    t.Position = candidate;
                    placed = true;
                    break;
                }
                // When all six offsets collide, the node goes 4 units above the lowest y found
                // among techs within 4 horizontally of the anchor, or 4 above the anchor if there
                // are none.
                if (!placed)
                {
                    var column = LDB.techs.dataArray.Where(other => other.ID != id && (other.page == 0 || other.ID == 2930 || other.ID == 2931)
                        && Math.Abs(other.Position.x - anchor.Position.x) < 4).ToArray();
                    t.Position = new Vector2(anchor.Position.x, column.Length == 0 ? anchor.Position.y - 4 : column.Min(other => other.Position.y) - 4);
                }
            }
            t.name = Localization.Translate(t.Name); t.description = Localization.Translate(t.Desc); t.conclusion = Localization.Translate(t.Conclusion);

            // Reuse the same already-loaded science-hash sprite.
            var hash = LDB.techs.Select(1949)?.iconSprite;
            // The sprite is written straight into the private backing field by reflection, and
            // only when tech 1949 has one loaded.
            if (hash != null) HarmonyLib.AccessTools.Field(typeof(TechProto), "_iconSprite").SetValue(t, hash);

            // Populate TechProto's actual cost arrays.
            t.PropertyOverrideItems = (int[])matrices.Clone();
            t.PropertyItemCounts = matrices.Select(x => (int)(hashes / 60L)).ToArray();
            t.PropertyOverrideItemArray = matrices.Select(x => new IDCNT(x, (int)(hashes / 60L))).ToArray();
            t.itemArray = matrices.Select(x => LDB.items.Select(x)).ToArray();
            // The private routine is invoked with two scratch arrays of 12000 entries, after the
            // cost arrays above have been set.
            AccessTools.Method(typeof(TechProto), "RescurCalcUnlockNeedItems").Invoke(t, new object[] { t, new int[12000], new int[12000] });
        }
        /// <summary>
        /// Adds three alternative recipes, marks 9431 and 9432 with a badge, and then overwrites
        /// all three descriptions with one shared text.
        /// </summary>
        private void RegisterIndustry29D()
        {
            ActinideAlternative29A(9430, "Turbina electromagnética — Advanced", new[] { 1203, 8259 }, new[] { 1, 1 }, 1204, 4, 180, 1992, 4);
            ActinideAlternative29A(9431, "Componente mecánico avanzado — Pro", new[] { ZirconAlloy29B, 6501, Controller29B }, new[] { 1, 2, 1 }, 6502, 6, 300, 1987, 4);
            RecipeBadges.Register(9431, true);
            ActinideAlternative29A(9432, "Material de estructura — Pro", new[] { ZirconAlloy29B, 1124, Refractory29B }, new[] { 1, 2, 1 }, 1125, 4, 360, 1987, 4);
            RecipeBadges.Register(9432, true);

            // Last takes the latest entry in recipes with each ID and throws if none exists, so
            // the three registrations must add to that list first.
            foreach (int id in new[] { 9430, 9431, 9432 })
                recipes.Last(r => r.ID == id).Description = Text("Ruta industrial Astral: sustituye componentes por materiales especializados y mejora el rendimiento del lote.");
        }

        /// <summary>
        /// Passes 0 as ChangeRecipe's last argument. When output is positive, ResultCounts is
        /// replaced with a single-element array; an output of 0 leaves the counts as they were.
        /// </summary>
        private void Native29D(int id, int[] input, int[] counts, int output = 0) { ChangeRecipe(id, input, counts, 0); if (output > 0) LDB.recipes.Select(id).ResultCounts = new[] { output }; }
        private void ApplyIndustry29D()
        {
            // Restore item 7804 and recipe 794 to cell 1904.
            RetiredItems.Remove(7804); LDB.items.Select(7804).GridIndex = 1904; LDB.recipes.Select(794).GridIndex = 1904;
            // Only listed IDs present in the recipe table are taken out of RetiredRecipes.
            foreach (var r in LDB.recipes.dataArray.Where(x => x.ID is 26 or 30 or 36 or 38 or 42 or 70 or 77 or 99 or 104 or 122 or 123 or 124 or 642 or 714 or 751 or 754 or 771 or 775 or 793 or 794 or 9407)) RetiredRecipes.Remove(r.ID);
            // Recipes called with a final 2 or 4 here (26, 36, 52, 794) also get a new output
            // count.
            Native29D(  26, new[] {8256,6203}, new[]{1,2}, 2);
            Native29D(  30, new[] {Glass29,1106}, new[]{2,1}, 0);
            Native29D(  36, new[] {1124,1113,Germanium29B}, new[]{2,2,1}, 2);
            Native29D(  38, new[] {1126,1119,Glass29}, new[]{1,1,1}, 0);
            Native29D(  52, new[] {1303,1304,7804}, new[]{1,1,1}, 2);
            Native29D(  70, new[] {6204,1123,1404,Glass29}, new[]{1,2,2,1}, 0);
            Native29D(  77, new[] {6502,Alloy,1206,1303}, new[]{4,8,2,4}, 0);
            Native29D(  99, new[] {1204,Alloy,1123}, new[]{2,1,2}, 0);
            Native29D( 104, new[] {1206,Alloy,1121}, new[]{2,1,8}, 0);
            Native29D( 122, new[] {6501,8257,1301}, new[]{1,2,1}, 0);
            Native29D( 123, new[] {8257,1407,1301}, new[]{2,1,1}, 0);
            Native29D( 124, new[] {6502,1107,1119,1303,PetroCrystal29}, new[]{2,8,8,4,4}, 0);
            Native29D( 642, new[] {6501,1106,Alloy,1303}, new[]{1,1,1,1}, 0);
            Native29D( 714, new[] {1106,PetroCrystal29}, new[]{3,1}, 0);
            Native29D( 751, new[] {1115,Salts29,1116}, new[]{1,1,1}, 0);
            Native29D( 754, new[] {7709,Glass29,7015}, new[]{1,1,1}, 0);
            Native29D( 771, new[] {7006,6205,PetroCrystal29}, new[]{2,1,1}, 0);
            Native29D( 775, new[] {Glass29,7705}, new[]{2,1}, 0);
            Native29D( 793, new[] {7504,Germanium29B,1106,1303}, new[]{1,1,1,1}, 0);
            Native29D( 794, new[] {Glass29,1014}, new[]{2,1}, 4);
            RecipeBadges.Register(9416, true);
            LDB.recipes.Select(9416).Name = Text("Componente mecánico sofisticado — Pro");
        }

        /// <summary>
        /// Each group lists a tech followed by recipe IDs. Currently the one group makes tech 1987
        /// unlock recipe 9432 and records 1987 as that recipe's owner.
        /// </summary>
        private void ApplyScience29D()
        {
            foreach (int[] g in new[] { new[]{1987,9432} })
            {
                var t = LDB.techs.Select(g[0]);
                t.UnlockRecipes = t.UnlockRecipes.Concat(g.Skip(1)).Distinct().ToArray();
                // g[0] owns the remaining recipes of the set.
                foreach (int id in g.Skip(1)) RecipeOwners[id] = g[0];
            }
        }

        /// <summary>
        /// Assigns fresh page-2 cells to machine-made recipes whose first result is in the shared
        /// set, then puts recipes 122 and 2103 into row 9.
        /// </summary>
        private void ArrangeIndustry29D()
        {
            var shared = new HashSet<int>{1111,1107,1109,6502,6503,1112,1113,1123,1124,1118,1126,1404,1206,1303,1125,7804,1204};
            // Results[0] is read without a length check, so each matched recipe needs at least one
            // result.
            foreach (var r in recipes.Where(r => !r.Handcraft && shared.Contains(r.Results[0])))
            {
                // The used set counts every other recipe's cell, valid or not, and is rebuilt on
                // each pass so cells taken earlier in the loop are skipped. Rows 1..9 are
                // searched, e.g. 2101 first and 2917 last.
                var used = new HashSet<int>(LDB.recipes.dataArray.Where(x => x.ID != r.ID).Select(x => x.GridIndex));
                r.GridIndex = Enumerable.Range(1,9).SelectMany(m=>Enumerable.Range(1,17).Select(n=>2000+m*100+n)).First(g=>!used.Contains(g));
                // The produced item takes the same cell unless the recipe is marked Explicit.
                if (!r.Explicit) LDB.items.Select(r.Results[0]).GridIndex = r.GridIndex;
            }

            foreach (var r in recipes.Where(r => r.ID == 122 || r.ID == 2103))
            {
                // Only row-9 cells on page 2 count here, so 122 and 2103 take the first free cell
                // among 2901..2917, which includes cells the first loop placed in row 9.
                var used = new HashSet<int>(LDB.recipes.dataArray.Where(x => x.ID != r.ID && x.GridIndex / 1000 == 2 && x.GridIndex % 1000 / 100 == 9).Select(x => x.GridIndex));
                r.GridIndex = Enumerable.Range(9,1).SelectMany(m=>Enumerable.Range(1,17).Select(n=>2000+m*100+n)).First(g=>!used.Contains(g));
                if (!r.Explicit) LDB.items.Select(r.Results[0]).GridIndex = r.GridIndex;
            }
        }

        /// <summary>
        /// Sets output counts and rewrites inputs for several matrix recipes. 9408 and 9334 get 240
        /// as ChangeRecipe's last argument and one output each.
        /// </summary>
        private void ApplyUnitMatrices37B()
        {
            LDB.recipes.Select(9409).ResultCounts = new[] { 4 };
            LDB.recipes.Select(9307).ResultCounts = new[] { 2 }; LDB.recipes.Select(9322).ResultCounts = new[] { 2 };
            ChangeRecipe(9408, new[] { NeuroChip29B, 8262 }, new[] { 1, 1 }, 240);
            LDB.recipes.Select(9408).ResultCounts = new[] { 1 };
            ChangeRecipe(9334, new[] { ZrCoat31, Tritium31, 8286, Containment }, new[] { 1, 1, 1, 1 }, 240);
            LDB.recipes.Select(9334).ResultCounts = new[] { 1 };
            ChangeRecipe(9280, new[] { 2304, 6502, NeuroChip29B, Refractory29B }, new[] { 1, 8, 4, 4 }, 0);
            ChangeRecipe(9417, new[] { 8271, Refractory29B, ZrCoat31, NeuroChip29B }, new[] { 1, 8, 6, 4 }, 0);

            ChangeRecipe(9309, new[] { 2307, 8280, 8286 }, new[] { 1, 2, 2 }, 0);
            ChangeRecipe(9310, new[] { 2308, 8281, 8286 }, new[] { 1, 2, 2 }, 0);
            ChangeRecipe(9311, new[] { 2310, 8286, Containment }, new[] { 1, 4, 6 }, 0);
        }

        private void ApplyRecipes35B()
        {
            ChangeRecipe(46, new[] { Assembler, 6501, 1302, PetroCrystal29, Insulator29 }, new[] { 1, 4, 6, 6, 4 }, 0);
            ChangeRecipe(116, new[] { Foundry, 6501, 1302, PetroCrystal29, 8260 }, new[] { 1, 4, 6, 6, 4 }, 0);
            var r124 = LDB.recipes.Select(124);
            // 2309 is appended with a count of 1 only when absent, so repeated calls add no second
            // copy and Items and ItemCounts stay the same length.
            if (!r124.Items.Contains(2309)) { r124.Items = r124.Items.Concat(new[]{2309}).ToArray(); r124.ItemCounts = r124.ItemCounts.Concat(new[]{1}).ToArray(); }

            Industry35B.Configure();
            TierAccess35B.Configure();
        }
    }
}
