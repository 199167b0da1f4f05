/*
 * Rearranges the crafting catalogue, rewrites recipes and reshapes the research tree when the
 * plugin loads, and later reconciles saved research progress with those changes. A catalogue
 * position is a GridIndex encoded as tab × 1000 + row × 100 + column, and every placement method
 * writes that value to items and to their recipes together. OrganizePresentation fixes the order
 * of the placement steps: direct moves first, then machine naming, then the later Arrange passes.
 * The Apply and Gate methods edit recipe and technology prototypes in place and fail fast with
 * InvalidOperationException when an expected prototype is missing. MirrorOrbit35C and
 * SyncResearch35C run on the host's GameHistoryData and do nothing on clients.
 */
using System;
using BepInEx;
using NebulaAPI;
using NebulaAPI.Interfaces;
using HarmonyLib;
using UnityEngine;
namespace JalsaTec;
using CommonAPI;
using CommonAPI.Systems;
using crecheng.DSPModSave;
using System.Collections.Generic;
using System.Linq;

public sealed partial class Plugin : BaseUnityPlugin, IModCanSave, IMultiplayerModWithSettings
{
    private void OrganizePresentation()
    {
        var catalogue = LDB.recipes.dataArray;
        // The exclusion set is built before anything moves and is passed only to ArrangeItems11b.
        // It holds the IDs of the base, rare and stellar alternative recipes.
        var excluded = new HashSet<int>(BaseAlternatives.Concat(RareAlternatives).Concat(stellarRecipes.Select(r => r.ID)));
        ArrangeMatrices();
        // Lattice gets a slot in the main tab first; ArrangeChemistry may move the item again, and
        // it stays at 407 only if that method returns early.
        MoveJoseItem(Lattice, 407);
        ArrangeChemistry();
        // A slot of 100 + n means row 1, column n; for example, NeutronOre lands at tab × 1000 +
        // 104.
        foreach (var (id, slot) in new[] { (Mineral, 1), (Aurorite, 2), (HorizonOre, 3), (NeutronOre, 4) }) MoveJoseItem(id, 100 + slot);
        // The item and its normal recipe share slot 204; the efficient recipe takes 205 unless it
        // is retired.
        MoveJosePair(8256, 9259, 9274, 204);
        MoveJosePair(8257, 9260, 9273, 206);
        foreach (var (id, slot) in new[] { (Alloy, 1), (8255, 2), (8260, 3) }) MoveJoseItem(id, 200 + slot);
        foreach (var (id, slot) in new[] { (8258, 1), (8259, 2), (8261, 3), (8262, 4), (8263, 5), (8264, 6), (8265, 7), (8266, 8), (Prism, 9) }) MoveJoseItem(id, 300 + slot);
        foreach (var (id, slot) in new[] { (8278, 1), (8279, 2), (Diamond, 3), (8280, 4), (8281, 5), (Magnet, 6) }) MoveJoseItem(id, 400 + slot);
        foreach (var (id, slot) in new[] { (Armor, 1), (Superconductor, 2), (GasCell, 3), (8286, 4), (Containment, 5) }) MoveJoseItem(id, 500 + slot);
        for (var family = 0; family < MachineLines.Length; family++) for (var tier = 0; tier < MachineLines[family].Length; tier++)
        {
            // Family 3 keeps its existing names and descriptions.
            if (family == 3) continue;
            var item = LDB.items.Select(MachineLines[family][tier]);
            // For family 2, every tier except index 2 has all trailing 'o' characters removed and
            // then gets "a" appended; a tier name without a trailing 'o' only gains the "a".
            var code = family == 2 && tier != 2 ? TierNames[tier].TrimEnd('o') + "a" : TierNames[tier];
            // The recipe names match their outputs, so display names must live in both catalogues.
            var name = FamilyNames[family] + " " + code; item.Name = Text(name);
            item.Description = Text("Nivel industrial " + (tier + 1) + " de 5. Mejora con U.");
            // Every non-retired recipe whose results include the machine is renamed, including
            // recipes with several outputs.
            foreach (var recipe in catalogue.Where(r => r.Results.Contains(item.ID) && !RetiredRecipes.Contains(r.ID))) recipe.Name = Text(name);
        }
        ArrangeBuildings();
        ArrangeItems11b(excluded);
        ArrangeIndustry29();
        ArrangeActinides29A();
        ArrangeIndustry29B();
        ArrangeIndustry29D();
        ArrangeChemistry31();
        EnforceTritium32();

    }

    /// <summary>
    /// Places four items and their recipes in the first row of the chemistry tab whose columns 1–4
    /// are all free. It gives up when the tab is unknown or would collide with the matrix tab or
    /// the main tab.
    /// </summary>
    private void ArrangeChemistry()
    {
        var chemistry = TabSystem.GetTabId("org.LoShin.GenesisBook:org.LoShin.GenesisBookTab2");
        if (chemistry <= 2 || chemistry == matrixTab || chemistry == tab) return;
        // Packs the tab first, with no reserved cells and with rows closed up, so that a free row
        // is more likely to appear below the used ones.
        CompactRows(chemistry, grid => false, true);
        var occupied = new HashSet<int>(LDB.items.dataArray.Select(x => x.GridIndex).Concat(LDB.recipes.dataArray.Select(x => x.GridIndex)));
        // Only rows 1–9 are tried. FirstOrDefault yields 0 when none is free, which is why 0 means
        // failure on the next line.
        var row = Enumerable.Range(1, 9).FirstOrDefault(y => Enumerable.Range(1, 4).All(x => !occupied.Contains(chemistry * 1000 + y * 100 + x)));
        if (row == 0) return;
        var items = new[] { Argon, Neon, Xenon, Lattice }; for (var i = 0; i < items.Length; i++)
        {
            // Item i goes to column i + 1, so with row 3 Neon would land at chemistry × 1000 +
            // 302.
            var grid = chemistry * 1000 + row * 100 + i + 1; LDB.items.Select(items[i]).GridIndex = grid;
            // The expression reduces to items[i] + 1025, so each recipe ID is looked up as its
            // item ID offset by 1025, and the recipe shares the item's cell.
            LDB.recipes.Select(Prism + 1025 + items[i] - Prism).GridIndex = grid;
        }
    }

    /// <summary>
    /// Renumbers the cells of one group so each row is packed from column 1 while keeping its
    /// left-to-right order. The reserved predicate marks cells that are neither moved nor reused.
    /// With closeEmptyRows, occupied rows are also renumbered consecutively from 1.
    /// </summary>
    private static void CompactRows(int group, Func<int, bool> reserved, bool closeEmptyRows)
    {
        // Compact each row of the group, leaving every other group untouched.
        var items = LDB.items.dataArray.Where(x => x.GridIndex / 1000 == group).ToArray();
        var recipes = LDB.recipes.dataArray.Where(x => x.GridIndex / 1000 == group).ToArray();
        // Distinct grid values are mapped rather than objects, so an item and a recipe that share
        // a cell still share it afterwards, and Dictionary.Add never sees a duplicate key.
        var rows = items.Select(x => x.GridIndex).Concat(recipes.Select(x => x.GridIndex))
            .Distinct().Where(x => !reserved(x)).OrderBy(x => x).GroupBy(x => x / 100 % 10);
        var target = new Dictionary<int, int>(); int nextRow = 1;
        foreach (var row in rows)
        {
            // With closeEmptyRows, rows 2 and 5 become rows 1 and 2; otherwise each row keeps its
            // own number.
            int displayRow = closeEmptyRows ? nextRow++ : row.Key, column = 1;
            foreach (var old in row)
            {
                while (column <= 17 && reserved(group * 1000 + displayRow * 100 + column)) column++;
                // Reserved cells plus existing entries can exceed the 17 columns, and the row is
                // then rejected instead of spilling into the next row.
                if (column > 17) throw new InvalidOperationException("Fila del catálogo sin espacio: " + group + "/" + displayRow);
                target.Add(old, group * 1000 + displayRow * 100 + column++);
            }
        }
        // The mapping is applied only after all targets are computed, so a new cell can never be
        // mistaken for an old one.
        foreach (var item in items) if (target.TryGetValue(item.GridIndex, out var grid)) item.GridIndex = grid;
        foreach (var recipe in recipes) if (target.TryGetValue(recipe.GridIndex, out var grid)) recipe.GridIndex = grid;
    }

    /// <summary>
    /// Puts an item and its normal recipe in one cell of the main tab and the efficient recipe in
    /// the cell to its right.
    /// </summary>
    private void MoveJosePair(int item, int normal, int efficient, int slot)
    {
        LDB.items.Select(item).GridIndex = tab * 1000 + slot;
        LDB.recipes.Select(normal).GridIndex = tab * 1000 + slot;
        // A retired efficient recipe gets GridIndex 0 instead of a slot.
        LDB.recipes.Select(efficient).GridIndex = RetiredRecipes.Contains(efficient) ? 0 : tab * 1000 + slot + 1;
    }

    /// <summary>
    /// Only recipes with exactly one output, and only non-retired ones, follow the item; recipes
    /// with several outputs keep their current cell.
    /// </summary>
    private void MoveJoseItem(int id, int slot)
    {
        var target = LDB.items.Select(id); target.GridIndex = tab * 1000 + slot;
        // Moving the item must also move its single-output recipe, otherwise the
        // recipe remains in its original catalogue group.
        foreach (var recipe in LDB.recipes.dataArray) if (recipe.Results.Length == 1 && recipe.Results[0] == id && !RetiredRecipes.Contains(recipe.ID)) recipe.GridIndex = target.GridIndex;
    }

    private void ApplyPresentationIcons()
    {
        // _iconSprite is a private field of RecipeProto, so it is written through reflection.
        var icons = AccessTools.Field(typeof(RecipeProto), "_iconSprite");
        // BaseAlternatives, RareAlternatives and stellarRecipes are indexed in parallel. Their
        // lengths must match, and an entry whose base sprite is null gets neither an icon nor a
        // badge.
        for (var i = 0; i < BaseAlternatives.Length; i++) { var sprite = LDB.recipes.Select(BaseAlternatives[i]).iconSprite; if (sprite == null) continue; icons.SetValue(stellarRecipes[i], sprite); icons.SetValue(LDB.recipes.Select(RareAlternatives[i]), sprite); RecipeBadges.Register(stellarRecipes[i].ID, true); RecipeBadges.Register(RareAlternatives[i], false); }
        RecipeBadges.Register(9273, false); RecipeBadges.Register(9274, false); RecipeBadges.Register(SailRecipe, false); RecipeBadges.Register(UniversalRecipe, true); RecipeBadges.Register(9330, false);
        // A tint failure is logged for that piece of equipment and the loop continues with the
        // rest.
        for (var i = 0; i < AdvancedEquipment.Length; i++) try { TintMachine(AdvancedEquipment[i], EquipmentColors[i]); } catch (Exception error) { Logger.LogWarning("JOSE 10d tinte " + AdvancedEquipment[i] + ": " + error.Message); }
        for (var family = 0; family < MachineLines.Length; family++) for (var tier = 0; tier < MachineLines[family].Length; tier++)
        {
            var item = MachineLines[family][tier];
            // Family 2, the foundry and machines that keep their original appearance are left
            // untinted.
            if (family == 2 || item == Foundry || UsesOriginalAppearance(item)) continue;
            try { TintMachine(item, TierColors[tier]); } catch (Exception error) { Logger.LogWarning("JOSE09r TINTE " + item + ": " + error.Message); }
        }
    }

    private void ApplyRecipes410()
    {
        // Extra ingredients are merged: an existing ingredient's count is raised, and a new one is
        // appended.
        AddIngredients410(89, 2002, new[] { 1204 }, new[] { 1 });
        AddIngredients410(9309, 8283, new[] { 6502, 8262 }, new[] { 4, 4 });
        AddIngredients410(9310, 8284, new[] { 6502, 8262 }, new[] { 4, 4 });
        AddIngredients410(9311, 8285, new[] { 6503 }, new[] { 8 });
        AddIngredients410(9408, CyberMatrix29B, new[] { 1119 }, new[] { 1 });
        var mineral = RequireRecipe410(9250, Mineral);
        ChangeRecipe(mineral.ID, new[] { 1005, Aurorite }, new[] { 5, 2 }, 0);
        mineral.TimeSpend = 180;
        var graphite = RequireRecipe410(9371, 1109);
        // The recipe stays in the database but leaves the catalogue and can no longer be
        // hand-crafted.
        graphite.GridIndex = 0; graphite.Handcraft = false; graphite.Explicit = true;
    }

    private static RecipeProto RequireRecipe410(int recipe, int output)
    {
        var value = LDB.recipes.Select(recipe);
        // A recipe with null Results is treated as having none, so it also fails this check.
        if (value == null || !(value.Results ?? new int[0]).Contains(output)) throw new InvalidOperationException("Astral 0.41: unexpected recipe/output " + recipe + "/" + output);
        return value;
    }

    private void AddIngredients410(int recipe, int output, int[] extra, int[] counts)
    {
        var value = RequireRecipe410(recipe, output);
        var items = value.Items.ToList(); var all = value.ItemCounts.ToList();
        // For example, a recipe holding 6502 ×2 that gains 6502 ×4 and 8262 ×4 ends up with 6502
        // ×6 and 8262 ×4. The checked addition throws OverflowException instead of wrapping.
        for (var i = 0; i < extra.Length; i++) { var at = items.IndexOf(extra[i]); if (at < 0) { items.Add(extra[i]); all.Add(counts[i]); } else all[at] = checked(all[at] + counts[i]); }
        ChangeRecipe(recipe, items.ToArray(), all.ToArray(), 0);
    }

    private void ApplyProgression410()
    {
        var graphite = RequireRecipe410(9371, 1109); graphite.GridIndex = 0; RecipeOwners.Remove(9371);
        // Recipe 9371 is removed from every technology's unlock list and from the owner map, so no
        // research grants it.
        foreach (var tech in LDB.techs.dataArray) tech.UnlockRecipes = (tech.UnlockRecipes ?? new int[0]).Where(id => id != 9371).ToArray();
        Gate410(1602, 1702); Gate410(1983, 1202); Gate410(1985, 1126); Gate410(EquipmentTech, 1943);
    }

    /// <summary>
    /// Makes parent a prerequisite of tech through PreTechsImplicit. It does nothing if parent is
    /// already an ancestor, and it throws if the link would create a cycle.
    /// </summary>
    private static void Gate410(int tech, int parent)
    {
        var value = LDB.techs.Select(tech);
        if (value == null || LDB.techs.Select(parent) == null) throw new InvalidOperationException("Astral 0.41: missing prerequisite technology");
        if (Ancestor410(tech, parent, new HashSet<int>())) return;
        if (tech == parent || Ancestor410(parent, tech, new HashSet<int>())) throw new InvalidOperationException("Astral 0.41: cyclic prerequisite " + tech + " <- " + parent);
        value.PreTechsImplicit = (value.PreTechsImplicit ?? new int[0]).Concat(new[] { parent }).Distinct().ToArray();
    }

    private static bool Ancestor410(int id, int parent, HashSet<int> visited)
    {
        // A revisited node returns false because its branch is already being searched, which stops
        // loops in the prerequisite graph.
        if (!visited.Add(id)) return false;
        var value = LDB.techs.Select(id); if (value == null) return false;
        // The search follows both explicit and implicit prerequisites recursively.
        return (value.PreTechs ?? new int[0]).Concat(value.PreTechsImplicit ?? new int[0]).Any(p => p == parent || Ancestor410(p, parent, visited));
    }

    private void RegisterRelease45()
    {
        Alt31(9460, "Uranium Fuel Rod — Zirconium", new[] { 6225, Zirconium29B, 6204, 1109 }, new[] { 12, 2, 4, 4 }, 6242, 2, 600, 1987, 9);
        Alt31(9461, "Thorium Fuel Rod — Zirconium", new[] { 6226, Zirconium29B, 6204, 1109 }, new[] { 12, 2, 4, 4 }, 6241, 2, 600, 1987, 9);
    }

    internal static void BindRelease45Research()
    {
        // Technology 1987 becomes the only owner of both zirconium fuel recipes.
        var value = LDB.techs.Select(1987); if (value == null) throw new InvalidOperationException("Astral: missing research 1987 for zirconium fuels");
        foreach (var id in new[] { 9460, 9461 })
        {
            var recipe = LDB.recipes.Select(id); if (recipe == null) throw new InvalidOperationException("Astral: missing zirconium fuel recipe " + id);
            RecipeOwners[id] = value.ID; recipe.preTech = value;
            // Other technologies that list either recipe lose it, so it is unlocked in one place
            // only.
            foreach (var tech in LDB.techs.dataArray.Where(t => t.ID != value.ID && t.UnlockRecipes != null && t.UnlockRecipes.Contains(id))) tech.UnlockRecipes = tech.UnlockRecipes.Where(r => r != id).ToArray();
        }
        value.UnlockRecipes = (value.UnlockRecipes ?? new int[0]).Concat(new[] { 9460, 9461 }).Distinct().ToArray();
        // The cached array is rebuilt from the updated IDs, and IDs without a recipe are dropped.
        value.unlockRecipeArray = value.UnlockRecipes.Select(id => LDB.recipes.Select(id)).Where(recipe => recipe != null).ToArray();
    }
    internal int FuelTab45 { get { return fuelTab; } }
    private void ApplyRecipes35C()
    {
        ChangeRecipe(70, new[] { 6204, 1123, 1404 }, new[] { 1, 2, 2 }, 240);
        ChangeRecipe(SailRecipe, new[] { Matrix, 1123, 1404 }, new[] { 1, 2, 2 }, 480);
        // ResultCounts is set after ChangeRecipe, giving six sails per batch.
        LDB.recipes.Select(SailRecipe).ResultCounts = new[] { 6 };
        LDB.recipes.Select(SailRecipe).Description = Text("Seis velas por lote de ocho segundos base: una matriz multicolor, dos grafenos y dos combinadores de fotones.");
        ChangeRecipe(71, new[] { 6501, Alloy, 1205 }, new[] { 8, 10, 20 }, 0);
        ChangeRecipe(72, new[] { 6501, Alloy, 1105, 1404, 1205 }, new[] { 8, 8, 12, 8, 20 }, 0);
        LDB.recipes.Select(9330).ResultCounts = new[] { 4 };
        LDB.recipes.Select(9330).TimeSpend = 720;
        LDB.recipes.Select(9330).Description = Text("Cuatro componentes de esfera en doce segundos base. Mantiene dos estructuras, cuatro procesadores, dos velas y un módulo cuántico Astral por lote.");
        LDB.recipes.Select(9299).TimeSpend = 1440;
        LDB.recipes.Select(9299).Description = Text("Cuatro antimaterias en veinticuatro segundos base. Conserva el rendimiento por fotón de Advanced y acelera el proceso a cambio de neutronita refinada y aleación auronebulítica.");
        // Tier access is configured only after the recipe edits above.
        TierAccess35B.Configure();
    }

    private void ApplyScience35C()
    {
        var orbital = LDB.techs.Select(1996); var advanced = Parents32(orbital);
        var lower = Parents32(LDB.techs.Select(1503)).Concat(Parents32(LDB.techs.Select(1504)));
        orbital.Name = Text("Producción orbital");
        orbital.Items = new[] { 6278, Matrix };
        ResearchBalance34B.Configure(orbital, new[] { 300, 300 });
        // Items is cloned so the override list does not share an array with Items.
        orbital.PropertyOverrideItems = (int[])orbital.Items.Clone(); orbital.PropertyItemCounts = new[] { 300, 300 }; orbital.PropertyOverrideItemArray = new IDCNT[0];
        // Keep Orbital while hiding only its two replaced technologies from the
        // tree and completion statistics.
        orbital.PreTechs = new[] { Research };
        // The merged parents of 1996, 1503 and 1504 become implicit prerequisites, excluding those
        // three and Research to prevent self-references and duplicates.
        orbital.PreTechsImplicit = advanced.Concat(lower).Where(id => id is not 1503 and not 1504 and not 1996 and not Research).Distinct().ToArray();
        orbital.PreItem = new int[0];
        orbital.UnlockRecipes = new[] { 70, 71, 72, SailRecipe };
        orbital.IsLabTech = true; orbital.Published = true; orbital.IsHiddenTech = false;
        orbital.Desc = Text("Desbloquea juntas ambas recetas de velas solares, el eyector electromagnético y el receptor de rayos. Sus ingredientes se fabrican con maquinaria hasta nivel II. Coste total: 300 matrices naranjas y 300 multicolores.");
        orbital.Conclusion = orbital.Desc;
        foreach (var recipe in orbital.UnlockRecipes) RecipeOwners[recipe] = 1996;
        foreach (var old in new[] { 1503, 1504 })
        {
            foreach (var tech in LDB.techs.dataArray.Where(t => t.ID != old && t.ID != 1996))
            {
                // Any reference to a replaced technology now points to 1996, and Distinct removes
                // the duplicate when a technology listed both.
                tech.PreTechs = (tech.PreTechs ?? new int[0]).Select(id => id == old ? 1996 : id).Distinct().ToArray();
                tech.PreTechsImplicit = (tech.PreTechsImplicit ?? new int[0]).Select(id => id == old ? 1996 : id).Distinct().ToArray();
            }
            var value = LDB.techs.Select(old); value.UnlockRecipes = new int[0]; value.Published = false; value.IsHiddenTech = true;
            value.PreTechs = value.PreTechsImplicit = new int[0]; value.postTechArray = null;
        }
        // Only 1996 keeps the four orbital recipes; every other technology loses them.
        foreach (var tech in LDB.techs.dataArray.Where(t => t.ID != 1996)) tech.UnlockRecipes = (tech.UnlockRecipes ?? new int[0]).Except(orbital.UnlockRecipes).ToArray();
        foreach (var item in LDB.items.dataArray.Where(item => item.PreTechOverride is 1503 or 1504)) item.PreTechOverride = 1996;
        var cyber = LDB.techs.Select(1901);
        cyber.Items = new[] { 6004, CyberMatrix29B };
        ResearchBalance34B.Configure(cyber, new[] { 300, 300 });
        cyber.PropertyOverrideItems = (int[])cyber.Items.Clone();
        cyber.PropertyItemCounts = new[] { 300, 300 };
        cyber.PropertyOverrideItemArray = new IDCNT[0];
        // The cyber technology now depends only on 1995, with no implicit prerequisites or
        // required items.
        cyber.PreTechs = new[] { 1995 }; cyber.PreTechsImplicit = new int[0]; cyber.PreItem = new int[0];
        cyber.IsLabTech = true;
        cyber.Desc = Text("Laboratorio Mk.II sin botín enemigo. Requiere industria nebulítica. Coste total: 300 matrices moradas y 300 cibernéticas; construcción industrial conservada.");
        cyber.Conclusion = cyber.Desc;
    }
    internal static void MirrorOrbit35C(GameHistoryData history)
    {
        // If 1996 is unlocked, the host also unlocks the two hidden technologies it replaced.
        if (history == null || DifficultyNetwork29B.IsClient || !history.TechUnlocked(1996)) return;
        foreach (var id in new[] { 1503, 1504 }) if (!history.TechUnlocked(id)) history.UnlockTechUnlimited(id, true);
    }
    private static void SyncResearch35C(GameHistoryData history)
    {
        if (history == null || DifficultyNetwork29B.IsClient) return;
        // Saves where either old technology was finished receive 1996.
        if (!history.TechUnlocked(1996) && (history.TechUnlocked(1503) || history.TechUnlocked(1504))) history.UnlockTechUnlimited(1996, true);
        foreach (var id in new[] { 1901, 1996 })
        {
            var proto = LDB.techs.Select(id); if (proto != null && history.techStates.TryGetValue(id, out var state) && !state.unlocked && state.hashNeeded > 0 && state.hashNeeded != proto.HashNeeded)
            {
                // Progress made toward an old hash requirement is carried over. For 1901 it is
                // rescaled, so 50 of 100 with a new requirement of 300 becomes 150, using decimal
                // arithmetic to avoid long overflow. For 1996 it is only capped.
                state.hashUploaded = id == 1996 ? Math.Min(state.hashUploaded, proto.HashNeeded) : Math.Min(proto.HashNeeded, (long)((decimal)Math.Max(0, state.hashUploaded) * proto.HashNeeded / state.hashNeeded));
                // The adjusted state is written back into techStates.
                state.hashNeeded = proto.HashNeeded; history.techStates[id] = state;
            }
        }
        // An unlocked 1996 guarantees that all four orbital recipes are unlocked as well.
        if (history.TechUnlocked(1996)) { MirrorOrbit35C(history); foreach (var recipe in new[] { 70, 71, 72, SailRecipe }) if (!history.RecipeUnlocked(recipe)) history.UnlockRecipe(recipe); }
    }
}
