/*
 * Extends the plugin with an experimental production chain: new items and recipes, an assembler
 * building that reuses another building's model, and two lab technologies that unlock higher-yield
 * recipes. RegisterExpansion creates the content. RegisterTech stores each technology in
 * extraTechs, and FinishExpansionTechs later lays those technologies out and links them to their
 * prerequisites. ApplyAssemblerAppearance depends on model 851 having been registered by
 * RegisterExpansion, and copies the donor's working stats onto it before recoloring it.
 * QueueNextResearch walks a fixed research order and queues one technology per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using CommonAPI;
using CommonAPI.Systems;
using MellatiaLocalization;
using NebulaAPI;
using NebulaAPI.Interfaces;
using xiaoye97;
using UnityEngine;
using UnityEngine.UI;
using crecheng.DSPModSave;
namespace JalsaTec;

public sealed partial class Plugin : BaseUnityPlugin, IModCanSave, IMultiplayerModWithSettings
{
    /// <summary>
    /// The lists below collect what this plugin adds. RegisterExpansion reads items[^1] and
    /// recipes[^1]/[^2] right after adding, so it treats the newest entry as the one just created.
    /// </summary>
    readonly List<RecipeProto> changedRecipes = [];
    readonly List<RecipeProto> stellarRecipes = [], recipes = [];
    readonly List<ItemProto> items = [];
    readonly KeyboardShortcut kit = new(KeyCode.F8), report = new(KeyCode.F9), queue = new(KeyCode.F7), industryKit = new(KeyCode.F6);
    readonly Dictionary<int, int> uiStates = [];
    readonly List<RecipeProto> megaRecipes21 = [];
    readonly Dictionary<int, Dictionary<string, object>> genesisTree13 = [];
    readonly Dictionary<int, int> defenseItems13 = [], defenseRecipes13 = [], nativeItemOverrides13 = [];
    /// <summary>
    /// Filled by RegisterTech and read by FinishExpansionTechs, which positions and links every
    /// entry.
    /// </summary>
    readonly List<TechProto> extraTechs = [];

    /// <summary>
    /// Builds the chain in dependency order, so each recipe only names items that already exist.
    /// For example, 2 Aurorite give 2 concentrate, 2 concentrate give 1 ingot, and 1 ingot plus
    /// item 1101 gives 2 plates.
    /// </summary>
    void RegisterExpansion()
    {
        int aurC = 8255, aurI = 8256, sai = 8257, lam = 8258, bob = 8259, cer = 8260, lt = 8261,
            fib = 8262, cto = 8263, res = 8264, nuc = 8265, mod = 8266,
            fot = Photon, grv = Gravity, ens = Assembler, aF = 9273, aI = 9274;
        AddItem(Aurorite, "Aurorita JOSE", "Cadena experimental JOSE; ver RECETAS.md.", "Icons/ItemRecipe/iron-ore", 201, 1, new Color(.9f, .65f, .3f));
        AddItem(aurC, "Concentrado de aurorita", "Cadena experimental JOSE; ver RECETAS.md.", "Icons/ItemRecipe/iron-plate", 202, 2, new Color(.9f, .65f, .3f));
        AddRecipe(9258, "Concentrado de aurorita", 202, 1, true, [Aurorite], [2], aurC, 2, 120);
        AddItem(aurI, "Lingote aurorico", "Cadena experimental JOSE; ver RECETAS.md.", "Icons/ItemRecipe/iron-plate", 203, 2, new Color(.9f, .65f, .3f));
        AddRecipe(9259, "Lingote aurorico", 203, 1, true, [aurC], [2], aurI, 1, 120);
        AddItem(sai, "Placa aurorica", "Cadena experimental JOSE; ver RECETAS.md.", "Icons/ItemRecipe/iron-plate", 204, 2, new Color(.9f, .65f, .3f));
        AddRecipe(9260, "Placa aurorica", 204, 4, true, [aurI, 1101], [1, 1], sai, 2, 120);
        AddItem(lam, "Hilo aurorico", "Cadena experimental JOSE; ver RECETAS.md.", "Icons/ItemRecipe/iron-plate", 205, 2, new Color(.9f, .65f, .3f));
        AddRecipe(9261, "Hilo aurorico", 205, 4, true, [aurI], [1], lam, 3, 120);
        AddItem(bob, "Bobina resonante", "Cadena experimental JOSE; ver RECETAS.md.", "Icons/ItemRecipe/iron-plate", 206, 2, new Color(.9f, .65f, .3f));
        AddRecipe(9262, "Bobina resonante", 206, 4, true, [lam, 1202], [2, 1], bob, 1, 120);
        AddItem(cer, "Ceramica prismatica", "Cadena experimental JOSE; ver RECETAS.md.", "Icons/ItemRecipe/iron-plate", 207, 2, new Color(.9f, .65f, .3f));
        AddRecipe(9263, "Ceramica prismatica", 207, 1, true, [1005, aurC], [2, 1], cer, 2, 120);
        AddItem(lt, "Lente fotonica", "Cadena experimental JOSE; ver RECETAS.md.", "Icons/ItemRecipe/iron-plate", 208, 2, new Color(.9f, .65f, .3f));
        AddRecipe(9264, "Lente fotonica", 208, 4, true, [cer, aurC], [1, 1], lt, 1, 120);
        AddItem(fib, "Fibra luminosa", "Cadena experimental JOSE; ver RECETAS.md.", "Icons/ItemRecipe/iron-plate", 209, 2, new Color(.9f, .65f, .3f));
        AddRecipe(9265, "Fibra luminosa", 209, 4, true, [cer, lam], [1, 1], fib, 2, 120);
        AddItem(cto, "Circuito fotonico", "Cadena experimental JOSE; ver RECETAS.md.", "Icons/ItemRecipe/iron-plate", 210, 2, new Color(.9f, .65f, .3f));
        AddRecipe(9266, "Circuito fotonico", 210, 4, true, [sai, fib, 1202],[1,1,1], cto, 1, 120);
        AddItem(res, "Resonador gravitico", "Cadena experimental JOSE; ver RECETAS.md.", "Icons/ItemRecipe/iron-plate", 301, 2, new Color(.9f, .65f, .3f));
        AddRecipe(9267, "Resonador gravitico", 301, 4, true, [bob, cer], [1, 1], res, 1, 120);
        AddItem(nuc, "Nucleo de confinamiento", "Cadena experimental JOSE; ver RECETAS.md.", "Icons/ItemRecipe/iron-plate", 302, 2, new Color(.9f, .65f, .3f));
        AddRecipe(9268, "Nucleo de confinamiento", 302, 4, true, [res, sai], [1, 2], nuc, 1, 120);
        AddItem(mod, "Modulo cuantico", "Cadena experimental JOSE; ver RECETAS.md.", "Icons/ItemRecipe/iron-plate", 303, 2, new Color(.9f, .65f, .3f));
        AddRecipe(9269, "Modulo cuantico", 303, 4, true, [cto, nuc], [1, 1], mod, 1, 120);
        AddItem(fot, "Matriz fotonica JOSE", "Cadena experimental JOSE; ver RECETAS.md.", "Icons/ItemRecipe/t-matrix", 304, 11, new Color(1, .8f, .2f));
        AddRecipe(9270, "Matriz fotonica JOSE", 304, 15, false, [lt, cto], [1, 1], fot, 1, 120);
        AddItem(grv, "Matriz gravitonica JOSE", "Cadena experimental JOSE; ver RECETAS.md.", "Icons/ItemRecipe/t-matrix", 305, 11, new Color(.2f, .88f, .54f));
        AddRecipe(9271, "Matriz gravitonica JOSE", 305, 15, false, [res, mod], [1, 1], grv, 1, 120);
        // Item 2303 serves as the donor: its icon, HP, prefab, description fields and renderer
        // type are reused for the new assembler.
        ItemProto donor = LDB.items.Select(2303);
        ModelProto donorModel = LDB.models.Select(donor.ModelIndex);
        AddItem(ens, "Ensamblador aurorico JOSE", "Ensamblador de prueba basado en MK.I; velocidad original.",
            donor.IconPath, 306, 6, new Color(.8f, .4f, .95f));
        // AddItem returns nothing here, so the assembler item is taken as the last entry in items.
        ItemProto assemblerItem = items[^1];
        assemblerItem.HpMax = donor.HpMax;
        var assemblerModel = ProtoRegistry.RegisterModel(851, assemblerItem, donorModel.PrefabPath, null, donor.DescFields,
            0, 0, [], donorModel.RendererType);
        // ApplyAssemblerAppearance selects model 851 directly, so any other assigned ID is
        // rejected at once.
        if (assemblerModel.ID != 851) throw new InvalidOperationException("Modelo assembler remapeado.");
        AddRecipe(9272, "Ensamblador aurorico JOSE", 306, 4, true, [2303, sai, bob], [1, 2, 1], ens, 1, 180);
        // The efficient variants use the same inputs but yield more: 1 ingot gives 3 plates
        // instead of 2, and 2 concentrate give 2 ingots instead of 1.
        AddRecipe(aF, "Placa aurorica eficiente", 307, 4, true, [aurI, 1101], [1, 1], sai, 3, 120);
        AddRecipe(aI, "Lingote aurorico eficiente", 308, 1, true, [aurC], [2], aurI, 2, 120);
        // Marks both efficient recipes explicit, which relies on them being the last two entries
        // in recipes.
        recipes[^1].Explicit = recipes[^2].Explicit = true;
        // The unlock arrays tie each efficient recipe to one technology: 1992 unlocks the plate
        // recipe and 1993 unlocks the ingot recipe.
        RegisterTech(1992, "Ciencia dual JOSE", [InitialTech], [fot, grv], [aF]);
        RegisterTech(1993, "Convergencia multicolor JOSE", [Research, 1992], JoseMatrices, [aI]);
    }

    /// <summary>
    /// Creates a lab technology that consumes the given matrices, registers it through LDBTool, and
    /// throws if the ID was remapped, since other code refers to these IDs by number.
    /// </summary>
    void RegisterTech(int id, string name, int[] pre, int[] matrices, int[] unlock)
    {
        // ItemPoints holds one entry of 60 per matrix so it stays the same length as Items.
        // Position is provisional, because FinishExpansionTechs overwrites it.
        var tech = new TechProto { ID = id, Name = Text(name), Desc = Text("Consume 10 unidades de cada matriz indicada en laboratorios. Desbloquea una receta eficiente."), Conclusion = Text("Cadena JOSE verificada."),
            IconPath = "Icons/Tech/1401", IconTag = "jose-tech-" + id, Published = true, IsLabTech = true, PreTechs = pre,
            PreTechsImplicit = [], PreItem = [], Items = matrices, ItemPoints = matrices.Select(x=>60).ToArray(), HashNeeded = 600,
            UnlockRecipes = unlock, UnlockFunctions = [], UnlockValues = [], AddItems = [], AddItemCounts = [],
            PropertyOverrideItems = [6001], PropertyItemCounts = [10], PropertyOverrideItemArray = [],
            Position = new Vector2(17, 64) };
        xiaoye97.LDBTool.PreAddProto(tech);
        if (tech.ID != id) throw new InvalidOperationException($"Tech remapeada {id}");
        extraTechs.Add(tech);
    }

    /// <summary>
    /// Must run after the technologies are in LDB, because it looks up each prerequisite by ID.
    /// </summary>
    void FinishExpansionTechs()
    {
        for (int i = 0; i < extraTechs.Count; i++)
        {
            var t = extraTechs[i];
            // Places each technology by its index j in a four-column grid under technology's Y.
            // For example, j = 5 gives x = 17 + 8 = 25 and y − 6. An ID missing from ids gives j =
            // −1, and since −1 % 4 is −1 in C#, that yields x = 9 on the top row.
            float y = technology.Position.y; int[] ids = [1992,Research,1993,1994,1995,1996,StellarTech,PrecisionTech,SingularityTech,EquipmentTech,UniversalEfficiencyTech]; int j = Array.IndexOf(ids, t.ID);
            t.Position = new Vector2(17 + 8 * (j % 4), y - 6 * (j / 4));
            t.IconPath = t.ID is StellarTech or SingularityTech ? "Icons/ItemRecipe/t-matrix" : t.ID is PrecisionTech or 1994 or 1995 ? "Icons/ItemRecipe/assembler-1" : "Icons/ItemRecipe/t-matrix";
            // Appends t to each prerequisite's follow-up list. Distinct keeps a repeated call from
            // adding t twice.
            foreach (var id in t.PreTechs) { var pre = LDB.techs.Select(id); pre.postTechArray = (pre.postTechArray ?? []).Concat([t]).Distinct().ToArray(); }
            t.Preload(); t.Preload2();
        }
    }

    void QueueNextResearch()
    {
        // Lists the research order. The first technology that is not yet unlocked and can be
        // queued wins.
        int[] order = [JoseRoot13, 1992, Research, 1993, 1995, 1996, StellarTech, 1994, 1965, 1966, PrecisionTech,
            SingularityTech, EquipmentTech, UniversalEfficiencyTech];
        foreach (int techId in order)
        {
            if (GameMain.history.TechUnlocked(techId)) continue;
            if (GameMain.history.CanEnqueueTech(techId))
            {
                GameMain.history.EnqueueTech(techId);
                UIRealtimeTip.Popup(L10n.Text("Astral: queued " + LDB.techs.Select(techId).Name + ". Supply the laboratory to begin research."));
                // Returns after queuing a single technology, so each call advances the queue by at
                // most one.
                return;
            }
        }
        // Reached when every listed technology is either unlocked or not enqueueable.
        UIRealtimeTip.Popup(L10n.Text("Astral: check the research queue and prerequisites."));
    }

    void ApplyAssemblerAppearance()
    {
        var target = LDB.models.Select(851).prefabDesc;
        var donor = LDB.models.Select(LDB.items.Select(2303).ModelIndex).prefabDesc;
        // Copies the recipe type, speed and power draw from the donor's prefab, so the new
        // assembler works like item 2303's building.
        target.assemblerRecipeType = ERecipeType.Assemble;
        target.assemblerSpeed = donor.assemblerSpeed;
        target.workEnergyPerTick = donor.workEnergyPerTick;
        target.idleEnergyPerTick = donor.idleEnergyPerTick;

        // No modificar los materiales compartidos del MK.I.
        var lod = (Material[][])target.lodMaterials.Clone();
        // Both the outer array and each level's array are cloned before writing, so replacing a
        // slot only changes arrays that are later assigned back to this model.
        for (int level = 0; level < lod.Length; level++)
        {
            if (lod[level] == null) continue;
            lod[level] = (Material[])lod[level].Clone();
            for (int slot = 0; slot < lod[level].Length; slot++)
            {
                var mat = lod[level][slot];
                if (mat == null || !mat.HasProperty("_Color")) continue;
                var copy = new Material(mat);
                // Slot 0 gets a dark purple and every other slot gets a light violet. Materials
                // without a _Color property are left as they are.
                copy.SetColor("_Color", slot == 0 ? new Color(0.28f, 0.20f, 0.35f) : new Color(0.8f, 0.5f, 1f));
                lod[level][slot] = copy;
            }
        }
        target.lodMaterials = lod;
    }

    /// <summary>
    /// Returns true for any item not added through this plugin, found by a linear search of items.
    /// </summary>
    bool NotOurs(ItemProto x) => !items.Contains(x);
}
