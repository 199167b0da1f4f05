/*
 * Keeps tech-tree nodes consistent with their protos by running prefixes before UITechNode sets a
 * proto and before it updates its info. Both prefixes first call RefreshCosts, which normalises
 * the cost arrays and rebuilds the cached item and property arrays only when they no longer match.
 * BeforeNode also fills in missing prerequisite and successor links, rebuilding them for the whole
 * catalogue through Rebuild.
 */
using BepInEx; using CommonAPI; using CommonAPI.Systems; using crecheng.DSPModSave; using HarmonyLib; using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Runtime.CompilerServices; using System.Runtime.Serialization; using System.Runtime.Serialization.Json; using System.Text; using UnityEngine; using UnityEngine.UI; using xiaoye97;
namespace JalsaTec {
    internal static partial class TechNodeCache401
    {
        internal static void Install(Harmony h)
        {
            // Priority 800 is Harmony's First, so this prefix runs ahead of other prefixes on
            // SetTechProto.
            h.Patch(AccessTools.Method(typeof(UITechNode), "SetTechProto"), new HarmonyMethod(typeof(TechNodeCache401), "BeforeNode") { priority = 800 });

            // Priority 0 is Harmony's Last, so BeforeInfo runs after other prefixes on
            // UpdateInfoComplete.
            h.Patch(AccessTools.Method(typeof(UITechNode), "UpdateInfoComplete"), new HarmonyMethod(typeof(TechNodeCache401), "BeforeInfo") { priority = 0 });
        }

        /// <summary>
        /// Null Items or ItemPoints become empty arrays written back to the proto; mismatched
        /// lengths throw instead of drawing a wrong cost.
        /// </summary>
        internal static void RefreshCosts(TechProto tech)
        {
            if (tech == null) return;
            var ids = tech.Items ?? new int[0];
            var points = tech.ItemPoints ?? new int[0];
            if (ids.Length != points.Length) throw new InvalidOperationException("Astral: invalid research cost table for technology " + tech.ID + ": " + ids.Length + " items / " + points.Length + " points");
            if (tech.Items == null) tech.Items = ids;
            if (tech.ItemPoints == null) tech.ItemPoints = points;
            var items = LDB.items;
            // itemArray is rebuilt from LDB.items when it is null, has a different length, or any
            // slot differs from the lookup of the matching ID; otherwise the cached array is kept.
            if (tech.itemArray == null || tech.itemArray.Length != ids.Length || tech.itemArray.Where((item, i) => item != items.Select(ids[i])).Any()) tech.itemArray = ids.Select(id => items.Select(id)).ToArray();
            var propertyItems = tech.PropertyOverrideItems ?? new int[0];
            var propertyCounts = tech.PropertyItemCounts ?? new int[0];
            // With no property override items, the cached array is cleared and the method ends.
            if (propertyItems.Length == 0) { tech.PropertyOverrideItemArray = null; return; }
            if (propertyItems.Length != propertyCounts.Length) throw new InvalidOperationException("Astral: invalid property cost table for technology " + tech.ID);
            // Entries are compared pairwise by id and count, and only a difference creates a new
            // IDCNT array.
            bool same = tech.PropertyOverrideItemArray != null && tech.PropertyOverrideItemArray.Length == propertyItems.Length;
            if (same)
                for (int i = 0; i < propertyItems.Length; i++) if (tech.PropertyOverrideItemArray[i].id != propertyItems[i] || tech.PropertyOverrideItemArray[i].count != propertyCounts[i]) { same = false; break; }
            if (!same) tech.PropertyOverrideItemArray = propertyItems.Select((id, i) => new IDCNT(id, propertyCounts[i])).ToArray();
        }

        /// <summary>
        /// Harmony injects the node's private techProto field through the three-underscore name.
        /// </summary>
        private static void BeforeInfo(TechProto ___techProto) => RefreshCosts(___techProto);

        /// <summary>
        /// Rebuilds the link arrays of every technology in the catalogue from PreTechs, as the
        /// fallback in BeforeNode does: preTechArray holds the listed prerequisites found in the
        /// catalogue, and postTechArray every technology that lists this one, in catalogue order.
        /// Implicit prerequisites draw no line, so they are ignored.
        /// </summary>
        internal static void Rebuild(TechProto[] catalog)
        {
            var map = new Dictionary<int, TechProto>(); var post = new Dictionary<int, List<TechProto>>();
            // Null entries in the catalogue are skipped; every other tech gets an empty successor
            // list.
            foreach (var t in catalog) if (t != null) { map[t.ID] = t; post[t.ID] = new List<TechProto>(); }
            // Distinct keeps a tech that lists a prerequisite twice from appearing twice among
            // that prerequisite's successors; IDs not in the catalogue are ignored.
            foreach (var t in catalog) if (t != null) foreach (var id in (t.PreTechs ?? new int[0]).Distinct()) if (post.TryGetValue(id, out var children)) children.Add(t);
            foreach (var t in catalog) if (t != null)
            {
                t.preTechArray = (t.PreTechs ?? new int[0]).Where(map.ContainsKey).Select(id => map[id]).ToArray();
                t.postTechArray = post[t.ID].ToArray();
            }
        }

        /// <summary>
        /// __0 is the first argument of SetTechProto.
        /// </summary>
        private static void BeforeNode(TechProto __0)
        {
            if (__0 == null) return;
            RefreshCosts(__0);
            // Links are rebuilt only when either array is missing; when both are present, they are
            // kept.
            if (__0.preTechArray != null && __0.postTechArray != null) return;
            var catalog = LDB.techs == null ? null : LDB.techs.dataArray;
            if (catalog == null) throw new InvalidOperationException("Astral: technology catalog unavailable before node " + __0.ID);
            Rebuild(catalog);
            // A proto whose ID is in the catalogue takes the freshly built arrays. One outside the
            // catalogue gets links computed directly: its prerequisites by ID lookup, and as
            // successors every catalogue tech that lists it.
            var catalogued = catalog.FirstOrDefault(t => t != null && t.ID == __0.ID);
            if (catalogued != null) { __0.preTechArray = catalogued.preTechArray; __0.postTechArray = catalogued.postTechArray; return; }
            __0.preTechArray = (__0.PreTechs ?? new int[0]).Select(id => catalog.FirstOrDefault(t => t != null && t.ID == id)).Where(t => t != null).ToArray();
            __0.postTechArray = catalog.Where(t => t != null && (t.PreTechs ?? new int[0]).Contains(__0.ID)).ToArray();
        }
    }
}
