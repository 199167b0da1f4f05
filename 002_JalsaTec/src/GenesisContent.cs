/*
 * Lets a player reshape the technology tree from a JSON file, and applies a fixed set of recipe
 * changes. TechEditor keeps the parsed cambios.json in pending. Load reads and shape-checks the
 * file, and RegisterNew adds placeholder protos for new IDs. Finish then exports the base
 * catalogue, validates and applies the edits, writes estado.txt and exports the result. Capture
 * turns a live TechProto into the same TechEdit shape the file uses, so exports and validation
 * compare like with like, and the applied flag decides whether Capture and Export read edit flags
 * from pending. Release47 rewrites the inputs and descriptions of nine recipes and one technology.
 */
using BepInEx;
using CommonAPI;
using CommonAPI.Systems;
using crecheng.DSPModSave;
using HarmonyLib;
using NebulaAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using UnityEngine;
using UnityEngine.UI;
using xiaoye97;

namespace JalsaTec
{
    internal static class TechEditor
    {
        /// <summary>
        /// Parsed cambios.json, or null when the file is absent, malformed or rejected; Capture and
        /// Export read it only while applied is true.
        /// </summary>
        private static TreeFile pending;
        /// <summary>
        /// Set to true only after ApplyEdits has returned inside Finish, and cleared at the start
        /// of every Finish.
        /// </summary>
        private static bool applied;
        /// <summary>
        /// Folder under the BepInEx config path that holds the input file, both catalogues and
        /// estado.txt.
        /// </summary>
        internal static string Folder { get { return Path.Combine(Paths.ConfigPath, "JOSE_Arbol"); } }

        /// <summary>
        /// Read and Write use the same serializer type, so a catalogue written by Export has the
        /// shape that Load reads back.
        /// </summary>
        internal static TreeFile Read(string path) { using (var stream = File.OpenRead(path)) return (TreeFile)new DataContractJsonSerializer(typeof(TreeFile)).ReadObject(stream); }
        internal static void Write(string path, TreeFile data) { using (var stream = File.Create(path)) new DataContractJsonSerializer(typeof(TreeFile)).WriteObject(stream, data); }

        internal static void Load()
        {
            try
            {
                var path = Path.Combine(Folder, "cambios.json");
                // A missing file is not an error: pending stays null and the base tree is used.
                pending = File.Exists(path) ? Read(path) : null;
                // Only schema 1 is accepted; a null technologies list or a null entry throws here,
                // so the catch below discards the whole file instead of failing later.
                if (pending != null && (pending.schema != 1 || pending.technologies == null || pending.technologies.Any(t => t == null))) throw new Exception("Formato de árbol no válido");
            }
            catch (Exception e) { pending = null; Debug.LogError("JOSE ÁRBOL: no se cargó cambios.json: " + e.Message); }
        }

        /// <summary>
        /// Adds each new entry as a TechProto through LDBTool.PreAddProto, so that Validate can
        /// later find its ID in LDB.techs.
        /// </summary>
        internal static void RegisterNew()
        {
            if (pending == null) return;
            var added = pending.technologies.Where(t => t.isNew).ToArray();
            // All or nothing: one duplicate ID, one ID outside 1964–1987 or one ID already in use
            // drops the whole pending file, edits included. For example, two entries with id 1970
            // make a group count of 2 and are rejected.
            if (added.GroupBy(e => e.id).Any(g => g.Count() > 1) || added.Any(e => e.id < 1964 || e.id > 1987 || LDB.techs.Exist(e.id)))
            {
                Debug.LogError("JOSE ÁRBOL: nuevas tecnologías rechazadas por IDs ocupados o inválidos");
                pending = null; return;
            }
            foreach (var e in added)
            {
                if (e.id < 1964 || e.id > 1987 || LDB.techs.Exist(e.id)) throw new InvalidOperationException("ID nuevo de árbol ocupado o fuera de 1964–1987: " + e.id);
                // Placeholder only: hidden, unpublished, with no prerequisites or rewards and a
                // cost of 60 of item 6001 over 600 hashes. ApplyEdits later overwrites its text,
                // position, visibility, parents, cost and rewards from the same entry.
                var tech = new TechProto { ID = e.id, Name = "JOSE nueva tecnología " + e.id, Desc = "", Conclusion = "", IconPath = "Icons/Tech/1401", IconTag = "jose-editor-" + e.id, Published = false, IsHiddenTech = true, IsLabTech = true, PreTechs = new int[0], PreTechsImplicit = new int[0], PreItem = new int[0], Items = new[] { 6001 }, ItemPoints = new[] { 60 }, HashNeeded = 600, UnlockRecipes = new int[0], UnlockFunctions = new int[0], UnlockValues = new double[0], AddItems = new int[0], AddItemCounts = new int[0], PropertyOverrideItems = new int[0], PropertyItemCounts = new int[0], PropertyOverrideItemArray = new IDCNT[0], Position = new Vector2(13, 60) };
                LDBTool.PreAddProto(tech);
            }
        }

        /// <summary>
        /// Converts a live proto into a TechEdit with translated name and description, so exported
        /// catalogues show display text and Validate can overlay edits on the same shape.
        /// </summary>
        internal static TechEdit Capture(TechProto t)
        {
            // Null arrays become empty; hidden means either flag hides it; advanced is any nonzero
            // page except IDs 2930 and 2931; parents merges explicit and implicit prerequisites
            // into one distinct list.
            return new TechEdit
            {
                id = t.ID, name = Localization.Translate(t.Name), description = Localization.Translate(t.Desc), x = t.Position.x, y = t.Position.y,
                parentsEdited = applied && pending.technologies.Any(e => e.id == t.ID && e.parentsEdited),
                rewardsEdited = applied && pending.technologies.Any(e => e.id == t.ID && e.rewardsEdited),
                isNew = t.ID >= 1964 && t.ID <= 1987,
                hidden = t.IsHiddenTech || !t.Published, advanced = t.ID != 2930 && t.ID != 2931 && t.page != 0,
                parents = (t.PreTechs ?? new int[0]).Concat(t.PreTechsImplicit ?? new int[0]).Distinct().ToArray(),
                items = t.Items ?? new int[0], points = t.ItemPoints ?? new int[0], hashes = t.HashNeeded, unlocks = t.UnlockRecipes ?? new int[0]
            };
        }

        /// <summary>
        /// Throws on the first problem found and changes no game data, so a rejection leaves the
        /// tree as it was loaded.
        /// </summary>
        internal static void Validate(TechEdit[] edits)
        {
            if (edits == null || edits.Length > 2000) throw new Exception("Demasiadas entradas");
            if (edits.GroupBy(t => t.id).Any(g => g.Count() > 1)) throw new Exception("IDs de tecnología duplicados");
            // Starts from the whole catalogue as captured, and each checked edit then replaces its
            // entry, so the graph checks below see the tree as it would look after applying.
            var all = LDB.techs.dataArray.ToDictionary(t => t.ID, Capture);
            foreach (var e in edits)
            {
                if (!all.ContainsKey(e.id) || Plugin.RetiredTechs.Contains(e.id)) throw new Exception("Tecnología inexistente o retirada: " + e.id);
                if (string.IsNullOrWhiteSpace(e.name) || e.name.Length > 150 || e.description == null || e.description.Length > 4000) throw new Exception("Nombre/descripción no válidos: " + e.id);
                // Coordinates must be finite and within ±200 on each axis.
                if (float.IsNaN(e.x) || float.IsInfinity(e.x) || float.IsNaN(e.y) || float.IsInfinity(e.y) || Math.Abs(e.x) > 200 || Math.Abs(e.y) > 200) throw new Exception("Posición fuera de límites: " + e.id);
                // items and points pair by index, with at most six kinds; hashes must lie between
                // 1 and 10^12.
                if (e.parents == null || e.items == null || e.points == null || e.unlocks == null || e.items.Length != e.points.Length || e.items.Length > 6 || e.hashes < 1 || e.hashes > 1000000000000) throw new Exception("Costes o listas no válidos: " + e.id);
                if (e.items.Distinct().Count() != e.items.Length || e.points.Any(n => n < 1 || n > 1000000)) throw new Exception("Ingredientes de investigación duplicados o cantidades inválidas: " + e.id);
                if (e.items.Any(id => !LDB.items.Exist(id) || Plugin.RetiredItems.Contains(id))) throw new Exception("Coste con objeto inexistente o retirado: " + e.id);
                if (e.unlocks.Any(id => LDB.recipes.Select(id) == null || Plugin.RetiredRecipes.Contains(id))) throw new Exception("Recompensa inexistente o retirada: " + e.id);
                all[e.id] = e;
            }
            // In the visible graph, every non-hidden, non-retired tech needs parents that are
            // themselves visible and not the tech itself, so no shown node depends on a hidden
            // one.
            var visible = all.Values.Where(t => !t.hidden && !Plugin.RetiredTechs.Contains(t.id)).ToDictionary(t => t.id);
            foreach (var e in visible.Values)
                foreach (var parent in e.parents)
                    if (parent == e.id || !visible.ContainsKey(parent)) throw new Exception("Requisito oculto, inexistente o circular: " + e.id + " -> " + parent);
            // Edited entries may still name hidden parents, as long as those parents exist and are
            // not retired.
            var selectable = all.Values.Where(t => !Plugin.RetiredTechs.Contains(t.id)).ToDictionary(t => t.id);
            foreach (var e in edits)
                foreach (var parent in e.parents)
                    if (!selectable.ContainsKey(parent)) throw new Exception("Requisito inexistente o retirado: " + parent);
            // Cycles are searched twice: over all visible techs, then afresh from each edit
            // through the selectable graph, which also reaches hidden edited techs.
            var states = new Dictionary<int, int>();
            foreach (var id in visible.Keys) Visit(id, visible, states);
            states.Clear();
            foreach (var e in edits) Visit(e.id, selectable, states);
            // A recipe may be claimed by at most one visible edit that is new or has edited
            // rewards; the ToDictionary in ApplyEdits depends on this, since a duplicate key would
            // throw there.
            var recipesOwned = new HashSet<int>();
            foreach (var e in edits.Where(e => !e.hidden && (e.rewardsEdited || e.isNew)))
                foreach (var recipe in e.unlocks)
                    if (!recipesOwned.Add(recipe)) throw new Exception("Una receta está asignada a dos tecnologías editadas: " + recipe);
        }
        /// <summary>
        /// Depth-first search where state 1 marks a node on the current path and 2 a finished one.
        /// With A's parent B and B's parent A, Visit(A) marks A as 1, Visit(B) marks B as 1, then
        /// Visit(A) finds 1 and throws. A node already at 2 returns at once, so shared ancestors
        /// are walked only once.
        /// </summary>
        private static void Visit(int id, Dictionary<int, TechEdit> all, Dictionary<int, int> state)
        {
            if (state.TryGetValue(id, out int value))
            {
                if (value == 1) throw new Exception("Ciclo de investigación en " + id);
                return;
            }
            state[id] = 1;
            // Each parent is looked up with all[id], so a parent missing from the dictionary
            // throws KeyNotFoundException rather than the cycle message.
            foreach (var parent in all[id].parents) Visit(parent, all, state);
            state[id] = 2;
        }

        /// <summary>
        /// Validate runs first, so nothing changes unless the whole set passes.
        /// </summary>
        internal static void ApplyEdits(TechEdit[] edits)
        {
            Validate(edits);
            // Maps each recipe claimed by a visible edit that is new or has edited rewards to that
            // tech; if new tech 1970 lists recipe 500, rewardOwners[500] is 1970.
            var rewardOwners = edits.Where(e => !e.hidden && (e.rewardsEdited || e.isNew)).SelectMany(e => e.unlocks.Select(r => new { recipe = r, tech = e.id })).ToDictionary(x => x.recipe, x => x.tech);
            // Removes every claimed recipe from all other technologies, so it unlocks in exactly
            // one place; unclaimed recipes stay where they were.
            foreach (var technology in LDB.techs.dataArray) technology.UnlockRecipes = (technology.UnlockRecipes ?? new int[0]).Where(r => !rewardOwners.ContainsKey(r) || rewardOwners[r] == technology.ID).ToArray();
            foreach (var edit in edits)
            {
                var tech = LDB.techs.Select(edit.id);
                // The key embeds both the ID and the text, so a changed name registers a new key
                // instead of reusing an older translation.
                var nameKey = "JOSE editor " + edit.id + " " + edit.name;
                AstralLocalization.Register(nameKey, edit.name, edit.name, edit.name);
                tech.Name = nameKey;
                var descriptionKey = "JOSE editor desc " + edit.id + " " + edit.description;
                AstralLocalization.Register(descriptionKey, edit.description, edit.description, edit.description);
                tech.Desc = descriptionKey;
                // Only IDs below 2000 are reclassified: a lab tech needs at least one cost item,
                // and every cost item must be in LabComponent.matrixIds.
                if (edit.id < 2000) tech.IsLabTech = edit.items.Length != 0 && edit.items.All(LabComponent.matrixIds.Contains);
                tech.Position = new Vector2(edit.x, edit.y);
                tech.Published = !edit.hidden;
                tech.IsHiddenTech = edit.hidden;
                // Parents are replaced only when edited or new; implicit prerequisites are cleared
                // because the list from Capture already merges them.
                if (edit.parentsEdited || edit.isNew) { tech.PreTechs = edit.parents; tech.PreTechsImplicit = new int[0]; }
                tech.Items = edit.items;
                tech.ItemPoints = edit.points;
                tech.HashNeeded = edit.hashes;
                // A hidden tech gives no rewards; otherwise a tech keeps only the recipes it owns
                // or that no edit claimed.
                tech.UnlockRecipes = edit.hidden ? new int[0] : edit.unlocks.Where(r => !rewardOwners.ContainsKey(r) || rewardOwners[r] == edit.id).ToArray();
            }
            // Every tech is preloaded before any Preload2 runs. postTechArray is cleared first,
            // and BeforeNode in TechNodeCache401 relinks any proto whose array is still null when
            // its node is set.
            foreach (var t in LDB.techs.dataArray) { t.postTechArray = null; t.Preload(); }
            foreach (var t in LDB.techs.dataArray) t.Preload2();
            // Each recipe's preTech becomes the first published, non-hidden tech in catalogue
            // order that unlocks it; when there is none, preTech is left unchanged.
            foreach (var r in LDB.recipes.dataArray)
            {
                var t = LDB.techs.dataArray.FirstOrDefault(x => x.Published && !x.IsHiddenTech && (x.UnlockRecipes ?? new int[0]).Contains(r.ID));
                if (t != null) r.preTech = t;
            }
        }

        /// <summary>
        /// catalogo-base.json is exported with applied false before any edit, and catalogo.json
        /// after, so the two files show the tree before and after the edits.
        /// </summary>
        internal static void Finish()
        {
            Directory.CreateDirectory(Folder);
            applied = false;
            Export(Path.Combine(Folder, "catalogo-base.json"));
            // estado.txt gets APLICADO with the edit count, the base-tree notice when pending is
            // null, or RECHAZADO with the exception message; applied stays false on any exception.
            try { if (pending != null) { ApplyEdits(pending.technologies); applied = true; } File.WriteAllText(Path.Combine(Folder, "estado.txt"), applied ? "APLICADO: " + pending.technologies.Length + " tecnologías editadas." : "Árbol base. No hay cambios.json válido cargado."); }
            catch (Exception e) { File.WriteAllText(Path.Combine(Folder, "estado.txt"), "RECHAZADO: " + e.Message + ". Se conserva el árbol base."); Debug.LogError("JOSE ÁRBOL: cambios rechazados, se conserva el árbol base: " + e.Message); }
            Export(Path.Combine(Folder, "catalogo.json"));
        }

        /// <summary>
        /// Lists published, visible, non-retired techs and, once edits are applied, every edited
        /// one even if hidden. Items with an ID above zero and recipes with a positive GridIndex
        /// are listed under their translated names.
        /// </summary>
        internal static void Export(string path)
        {
            var data = new TreeFile { modifiedIds = applied ? pending.technologies.Select(t => t.id).ToArray() : new int[0],
                technologies = LDB.techs.dataArray.Where(t => !Plugin.RetiredTechs.Contains(t.ID) && ((t.Published && !t.IsHiddenTech) || (applied && pending.technologies.Any(e => e.id == t.ID)))).Select(Capture).ToArray(),
                items = LDB.items.dataArray.Where(i => !Plugin.RetiredItems.Contains(i.ID) && i.ID > 0).Select(i => new NamedId { id = i.ID, name = Localization.Translate(i.Name) }).ToArray(),
                recipes = LDB.recipes.dataArray.Where(r => r.GridIndex > 0 && !Plugin.RetiredRecipes.Contains(r.ID)).Select(r => new NamedId { id = r.ID, name = Localization.Translate(r.Name) }).ToArray() };
            Write(path, data);
        }
    }
    /// <summary>
    /// Inputs maps a recipe ID to two arrays, item IDs and then counts matched by index, and Copy
    /// gives the description for the same ID.
    /// </summary>
    internal static class Release47
    {
        internal static readonly Dictionary<int, int[][]> Inputs = new Dictionary<int, int[][]> { { 9290, new[] { new[] { 1012, 8276 }, new[] { 1, 1 } } }, { 9291, new[] { new[] { 1013, 8277 }, new[] { 1, 1 } } }, { 9292, new[] { new[] { 1011, 8277 }, new[] { 1, 1 } } }, { 9293, new[] { new[] { 1015, 8276 }, new[] { 1, 1 } } }, { 9294, new[] { new[] { 1117, 8363 }, new[] { 1, 2 } } }, { 9296, new[] { new[] { 8376, 8363, 8353 }, new[] { 2, 2, 2 } } }, { 9297, new[] { new[] { 1016, 8377, 1123 }, new[] { 6, 1, 2 } } }, { 9298, new[] { new[] { 8365, 8369, 1302 }, new[] { 2, 1, 4 } } }, { 9455, new[] { new[] { 8375, 1302 }, new[] { 2, 2 } } } };
        internal static readonly Dictionary<int, string> Copy = new Dictionary<int, string> { { 9290, "Produce 16 diamonds from 1 kimberlite and 1 horizonite." }, { 9291, "Produce 16 crystal silicon from 1 fractal silicon and 1 neutronite." }, { 9292, "Produce 16 graphene from 1 fire ice and 1 neutronite." }, { 9293, "Produce 8 carbon nanotubes from 1 spiniform stalagmite crystal and 1 horizonite." }, { 9294, "Produce 8 titanium crystals from 1 organic crystal and 2 refined zirconium." }, { 9296, "Produce 8 photon combiners from 2 germanium circuits, 2 refined zirconium and 2 photoconductive glass." }, { 9297, "Produce 6 particle containers from 6 unipolar magnets, 1 zirconium coating and 2 graphene." }, { 9298, "Produce 16 processors from 2 photonic relays, 1 zirconium alloy and 4 microcrystalline components." }, { 9455, "Produce 10 Gravitonic Resonators from 2 geothermal glass and 2 microcrystalline components in sixteen base seconds. Requires a tier III assembler or higher." } };
        internal static void Apply()
        {
            foreach (var pair in Inputs)
            {
                var recipe = LDB.recipes.Select(pair.Key);
                // Recipes absent from LDB are skipped; every Inputs key has a Copy entry, so the
                // lookup below finds one.
                if (recipe == null) continue;
                // The clones give each recipe its own arrays, so anything later written into
                // recipe.Items cannot change the static table.
                recipe.Items = (int[])pair.Value[0].Clone();
                recipe.ItemCounts = (int[])pair.Value[1].Clone();
                RecipeExecuteData data;
                // When execution data for the recipe is already cached, reflection sets its
                // private requires and requireCounts fields to the new arrays so it matches the
                // proto.
                if (RecipeProto.recipeExecuteData != null && RecipeProto.recipeExecuteData.TryGetValue(recipe.ID, out data))
                {
                    AccessTools.Field(typeof(RecipeExecuteData), "requires").SetValue(data, recipe.Items);
                    AccessTools.Field(typeof(RecipeExecuteData), "requireCounts").SetValue(data, recipe.ItemCounts);
                }
                recipe.Description = Copy[pair.Key];
                // The English text is its own localization key and is registered for all three
                // texts before RefreshTranslation is called.
                AstralLocalization.Register(recipe.Description, recipe.Description, recipe.Description, recipe.Description);
                recipe.RefreshTranslation();
            }
            var gravityResearch = LDB.techs.Select(1986);
            if (gravityResearch != null)
            {
                gravityResearch.Desc = "Produce ten Gravitonic Resonators per batch using geothermal glass and microcrystalline components.";
                AstralLocalization.Register(gravityResearch.Desc, gravityResearch.Desc, gravityResearch.Desc, gravityResearch.Desc);
                gravityResearch.RefreshTranslation();
            }
            // These three calls come last, after every recipe and the technology text have
            // changed.
            RecipeBadges.Invalidate();
            TierAccess35B.RebuildMinimum();
            MachineRecipeTip42.Invalidate();
        }
    }
}
