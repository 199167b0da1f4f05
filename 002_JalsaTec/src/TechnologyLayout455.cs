/*
 * Rearranges the research tree and a few UI details through Harmony patches.
 * TechnologyLayout455.Apply moves the researches listed in Lanes to fixed positions and records
 * each one's matrix band. It also turns prerequisites that need no drawn line into implicit ones.
 * Install patches the tech tree UI so researches 2930 and 2931 count as page 0 and sit in the main
 * graph group, and connection drawing goes through VisibleChildren and ConnectionSpacing.
 * PublishedLayout38C moves recipes to grid slots read from a packed string, VersionLabel38 keeps
 * one label line at the end of the version text, and TabIcons11c replaces the icons of two named
 * tabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using crecheng.DSPModSave;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace JalsaTec
{
    internal static class TechnologyLayout455
    {
        /// <summary>
        /// Apply reads these IDs flattened in lane order, and both of its passes skip IDs that have
        /// no loaded research.
        /// </summary>
        internal static readonly int[][] Lanes = {
            new[]{1964,1992,1991,1997,1985,1969,1998,1989},
            new[]{1970,1980,1981,1983,1986,1984},
            new[]{1982},
            new[]{1971,1973,1976,1977},new[]{1972,1978},new[]{1974,1968},new[]{1975},
            new[]{1202,1995,1988,1999},new[]{1965,1966},new[]{1994,1967},new[]{2930,2931},
            new[]{1901,1902,1903},new[]{1962},new[]{1904,1152}
        };
        private static readonly float[] Rows = { 0, -4, -8, -12, -16, -20, -24, 8, 12, 16, 4, -28, -32, -36 };
        /// <summary>
        /// CubeResearch and CubeItems are parallel arrays of seven entries each: research
        /// CubeResearch[i] opens the band whose item is CubeItems[i].
        /// </summary>
        internal static readonly int[] CubeResearch = { 1964, 1992, 1991, 1997, 1985, 1969, 1998 };
        internal static readonly int[] CubeItems = { 8267, 8268, 8252, 8298, 8370, 8299, 8282 };
        /// <summary>
        /// Maps a research ID to the item of its band. Apply clears and refills it, and researches
        /// left of every CubeResearch position get no entry.
        /// </summary>
        internal static readonly Dictionary<int, int> CubeBand = new Dictionary<int, int>();
        /// <summary>
        /// Returns the researches that id needs on every path through its prerequisites. Results
        /// are memoized in cache, and visiting holds the IDs on the current recursion path. For
        /// example, if PreTechsMax is set and PreTechs is {A, B} where A and B both require C, the
        /// chains {A, C} and {B, C} intersect to {C}. So C is mandatory while A and B are not. An
        /// id missing from map yields an empty set, which is cached too.
        /// </summary>
        private static HashSet<int> Mandatory(int id, Dictionary<int, TechProto> map, Dictionary<int, HashSet<int>> cache, HashSet<int> visiting)
        {
            HashSet<int> found; if (cache.TryGetValue(id, out found)) return found;
            // A second visit inside the same recursion means a cycle. Shared ancestors reached by
            // two branches do not throw, because the id is removed from visiting again before
            // returning.
            if (!visiting.Add(id)) throw new InvalidOperationException("Astral layout: cyclic research prerequisite " + id);
            var result = new HashSet<int>(); TechProto tech;
            if (map.TryGetValue(id, out tech))
            {
                // Mirror TechProto.SetDependencyCountsAndMulti: implicit prerequisites plus the intersection
                // of the required OR group count as mandatory; every other OR member remains optional.
                foreach (var p in tech.PreTechsImplicit ?? new int[0])
                {
                    result.Add(p);
                    result.UnionWith(Mandatory(p, map, cache, visiting));
                }
                var required = tech.PreTechs ?? new int[0];
                HashSet<int> mandatoryOr = null;
                foreach (var candidate in required)
                {
                    // The cached set is copied because IntersectWith and Add below mutate chain,
                    // and changing the cached set would corrupt later lookups.
                    var chain = new HashSet<int>(Mandatory(candidate, map, cache, visiting)); chain.Add(candidate);
                    if (tech.PreTechsMax)
                    {
                        // The first chain becomes the running intersection and each later chain
                        // narrows it. An empty PreTechs leaves mandatoryOr null, and nothing is
                        // added.
                        if (mandatoryOr == null) mandatoryOr = chain; else mandatoryOr.IntersectWith(chain);
                    }
                    else result.UnionWith(chain);
                }
                if (mandatoryOr != null) result.UnionWith(mandatoryOr);
            }
            visiting.Remove(id); cache[id] = result; return result;
        }
        /// <summary>
        /// Decides which prerequisites must stay drawn. For PreTechsMax the whole PreTechs array is
        /// returned unchanged. Otherwise a gate from Plugin.Parents32 is dropped when another gate
        /// already needs it. With gates {A, B} where B mandatorily needs A, only B survives. One
        /// cache is shared across all queries of this call, but each query gets a fresh visiting
        /// set.
        /// </summary>
        internal static int[] EssentialParents(TechProto tech, Dictionary<int, TechProto> map)
        {
            if (tech.PreTechsMax) return tech.PreTechs ?? new int[0];
            var gates = Plugin.Parents32(tech);
            var cache = new Dictionary<int, HashSet<int>>();
            return gates.Where(p => !gates.Any(q => q != p && Mandatory(q, map, cache, new HashSet<int>()).Contains(p))).ToArray();
        }


        /// <summary>
        /// Positions in tech tree coordinates, with one entry for every ID in Lanes. Apply indexes
        /// it directly, so an ID added to Lanes without a position here throws KeyNotFoundException
        /// once that research exists.
        /// </summary>
        private static readonly Dictionary<int, Vector2> AuthoredPositions458 = new Dictionary<int, Vector2> {
            {1964,new Vector2(9,-63)},{1992,new Vector2(17.5f,-63)},{1991,new Vector2(29.5f,-63)},{1997,new Vector2(42.5f,-64)},
            {1985,new Vector2(49,-64)},{1969,new Vector2(59.5f,-82)},{1998,new Vector2(66,-82)},{1989,new Vector2(70,-65.5f)},
            {1970,new Vector2(12,-63)},{1980,new Vector2(15,-70)},{1981,new Vector2(17.5f,-70)},{1983,new Vector2(39,-67)},
            {1986,new Vector2(42.5f,-72)},{1984,new Vector2(46,-64)},{1982,new Vector2(21,-70)},{1971,new Vector2(21,-76)},
            {1973,new Vector2(24.5f,-76)},{1976,new Vector2(27.5f,-76)},{1977,new Vector2(33,-76)},{1972,new Vector2(24.5f,-87)},
            {1978,new Vector2(33,-82)},{1974,new Vector2(12,-79.5f)},{1968,new Vector2(52.5f,-69.5f)},{1975,new Vector2(12,-85.5f)},
            {1202,new Vector2(36,-87)},{1995,new Vector2(52.5f,-52)},{1988,new Vector2(56.5f,-88.5f)},{1999,new Vector2(70,-56.5f)},
            {1965,new Vector2(49,-48)},{1966,new Vector2(70,-48)},{1994,new Vector2(49,-39.5f)},{1967,new Vector2(70,-38.5f)},
            {2930,new Vector2(52.5f,-60)},{2931,new Vector2(62.5f,-60)},{1901,new Vector2(56.5f,-96.5f)},{1902,new Vector2(66,-88.5f)},
            {1903,new Vector2(70,-88.5f)},{1962,new Vector2(66,-96.5f)},{1904,new Vector2(66,-105)},{1152,new Vector2(70,-105)}
        };

        /// <summary>
        /// Places every research of Lanes at its authored position and records its matrix band:
        /// the matrix of the last CubeResearch at or left of it, so 1983 at x 39 falls in the band
        /// of 1991 (x 29.5) and 8252. A drawn prerequisite that another prerequisite already
        /// requires, or that the authored positions leave not left of its child (1985 at x 49 above
        /// 1986 at x 42.5), moves to PreTechsImplicit, so it stays required but draws no line; the
        /// entrance link from 1900 to 1964 stays drawn. A second run changes nothing.
        /// </summary>
        internal static void Apply()
        {
            // Later entries with the same ID overwrite earlier ones.
            var map = new Dictionary<int, TechProto>(); foreach (var t in LDB.techs.dataArray) map[t.ID] = t;
            CubeBand.Clear(); bool changed = false;
            foreach (var id in Lanes.SelectMany(lane => lane))
            {
                TechProto tech; if (!map.TryGetValue(id, out tech)) continue;
                tech.Position = AuthoredPositions458[id];
                // The loop does not stop at the first match, so the last CubeResearch at or left
                // of the research wins. For example, 1999 at x 70 passes all seven positions (9
                // through 66), so band is 6 and its item is 8282.
                int band = -1; for (int i = 0; i < CubeResearch.Length; i++) if (AuthoredPositions458[CubeResearch[i]].x <= tech.Position.x) band = i;
                if (band >= 0) CubeBand[id] = CubeItems[band];
            }
            // This second pass runs only after every position is set, because the test below
            // compares against parent positions written by the first pass. Parents outside Lanes
            // keep their existing position.
            foreach (var id in Lanes.SelectMany(lane => lane))
            {
                TechProto tech; if (!map.TryGetValue(id, out tech)) continue;
                var essential = EssentialParents(tech, map);
                // A prerequisite is redundant when it is not essential, or when it sits at or
                // right of its child. A parent missing from map is kept if it is essential.
                var redundant = (tech.PreTechs ?? new int[0]).Where(p => (!essential.Contains(p) || map.TryGetValue(p, out var from) && from.Position.x >= tech.Position.x) && !(id == 1964 && p == 1900)).ToArray();
                if (redundant.Length == 0) continue;
                // PreTechs is non-null here, because redundant can only be non-empty when PreTechs
                // had entries.
                tech.PreTechs = tech.PreTechs.Where(p => !redundant.Contains(p)).ToArray();
                tech.PreTechsImplicit = (tech.PreTechsImplicit ?? new int[0]).Concat(redundant).Distinct().ToArray();
                changed = true;
            }
            // postTechArray was built from the old PreTechs, so it is dropped.
            if (changed) foreach (var t in LDB.techs.dataArray) t.postTechArray = null;
        }
        /// <summary>
        /// Reflection handles to private UI fields, resolved once when the class is initialized and
        /// read on every patched call.
        /// </summary>
        private static readonly FieldInfo Nodes = AccessTools.Field(typeof(UITechTree), "nodes");
        private static readonly FieldInfo Group = AccessTools.Field(typeof(UITechTree), "graphGroup0");
        private static readonly FieldInfo Arrows = AccessTools.Field(typeof(UITechNode), "arrows");
        private static readonly FieldInfo ArrowPrefab = AccessTools.Field(typeof(UITechNode), "arrowPrefab");
        private static readonly FieldInfo Panel = AccessTools.Field(typeof(UITechNode), "panelRect");
        private static readonly FieldInfo MinWidth = AccessTools.Field(typeof(UITechNode), "minWidth");

        /// <summary>
        /// Frame updates expect two node-key checks and open/page-change expect one
        /// current-research check; each transpiler throws on another count. Priority 0 orders Mount
        /// and ConnectionGraph after patches of higher priority.
        /// </summary>
        internal static void Install(Harmony h)
        {
            foreach (var name in new[] { "_OnUpdate", "_OnLateUpdate" })
                h.Patch(AccessTools.Method(typeof(UITechTree), name), transpiler: new HarmonyMethod(typeof(TechnologyLayout455), nameof(FramePageSelection)));
            foreach (var name in new[] { "_OnOpen", "OnPageChanged" })
                h.Patch(AccessTools.Method(typeof(UITechTree), name), transpiler: new HarmonyMethod(typeof(TechnologyLayout455), nameof(PageSelection)));
            h.Patch(AccessTools.Method(typeof(UITechTree), "_OnInit"), postfix: new HarmonyMethod(typeof(TechnologyLayout455), nameof(Mount)) { priority = 0 });
            h.Patch(AccessTools.Method(typeof(UITechTree), "_OnOpen"), postfix: new HarmonyMethod(typeof(TechnologyLayout455), nameof(Mount)) { priority = 0 });
            h.Patch(AccessTools.Method(typeof(UITechNode), "UpdateConnDynamic"), transpiler: new HarmonyMethod(typeof(TechnologyLayout455), nameof(ConnectionGraph)) { priority = 0 });
        }

        /// <summary>
        /// Moves nodes 2930 and 2931 under graphGroup0. It runs on both init and open, and the
        /// parent check makes repeated calls do nothing. SetParent with false keeps their local
        /// layout values.
        /// </summary>
        private static void Mount(UITechTree __instance)
        {
            if (!Plugin.Ready) return;
            var nodes = Nodes.GetValue(__instance) as Dictionary<int, UITechNode>; var group = Group.GetValue(__instance) as RectTransform; if (nodes == null || group == null) return;
            foreach (var id in new[] { 2930, 2931 }) if (nodes.TryGetValue(id, out var node) && node != null && node.transform.parent != group) node.transform.SetParent(group, false);
        }

        /// <summary>
        /// Values compared against 2000 pass through here, so 2930 and 2931 become 0 and fall with
        /// the IDs below 2000. Other IDs, such as 1964, stay unchanged.
        /// </summary>
        internal static int PageKey(int id) => id == 2930 || id == 2931 ? 0 : id;

        /// <summary>
        /// Finds the get_currentTech call directly followed by the constant 2000 and inserts a
        /// PageKey call between them, so the comparison sees PageKey(currentTech). The
        /// pre-increment steps past the inserted call, and the loop resumes at the constant. Any
        /// match count other than one throws, so a changed game method fails the patch loudly.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<CodeInstruction> PageSelection(System.Collections.Generic.IEnumerable<CodeInstruction> input)
        {
            var code = input.ToList(); int count = 0;
            for (int i = 0; i + 1 < code.Count; i++)
            {
                var method = code[i].operand as MethodInfo;
                if (method != null && method.DeclaringType == typeof(GameHistoryData) && method.Name == "get_currentTech" && code[i + 1].LoadsConstant(2000L))
                {
                    code.Insert(++i, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(TechnologyLayout455), nameof(PageKey))));
                    count++;
                }
            }
            if (count != 1) throw new InvalidOperationException("Astral technology page: expected one current-research classification, found " + count);
            return code;
        }

        /// <summary>
        /// Does the same for KeyValuePair&lt;int, UITechNode&gt;.Key before 2000, and requires
        /// exactly two matches.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<CodeInstruction> FramePageSelection(System.Collections.Generic.IEnumerable<CodeInstruction> input)
        {
            var code = input.ToList(); int count = 0;
            for (int i = 0; i + 1 < code.Count; i++)
            {
                var method = code[i].operand as MethodInfo;
                if (method != null && method.DeclaringType == typeof(KeyValuePair<int, UITechNode>) && method.Name == "get_Key"
                    && code[i + 1].LoadsConstant(2000L))
                { code.Insert(++i, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(TechnologyLayout455), nameof(PageKey)))); count++; }
            }
            if (count != 2) throw new InvalidOperationException("Astral frame page: expected two native node classifications, found " + count);
            return code;
        }

        /// <summary>
        /// Replaces the single read of postTechArray with a call to VisibleChildren(tech, this).
        /// The TechProto already on the stack becomes the first argument, and ldarg_0 supplies the
        /// node. The labels and blocks are moved onto the new instruction so jumps and exception
        /// regions still land here. After the constant 140, the node is pushed and
        /// ConnectionSpacing is called with that constant as its first argument.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<CodeInstruction> ConnectionGraph(System.Collections.Generic.IEnumerable<CodeInstruction> input)
        {
            var code = input.ToList(); var postField = AccessTools.Field(typeof(TechProto), "postTechArray"); int reads = 0;
            for (int i = 0; i < code.Count; i++) if (code[i].opcode == OpCodes.Ldfld && Equals(code[i].operand, postField))
            {
                var labels = code[i].labels; var blocks = code[i].blocks;
                code[i] = new CodeInstruction(OpCodes.Ldarg_0); code[i].labels.AddRange(labels); code[i].blocks.AddRange(blocks);
                code.Insert(i + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(TechnologyLayout455), nameof(VisibleChildren))));
                i++;
                reads++;
            }
            if (reads != 1) throw new InvalidOperationException("Astral connection layout: expected one native successor read, found " + reads);
            int spacing = 0;
            for (int i = 0; i < code.Count; i++)
                if (code[i].LoadsConstant(140.0))
                {
                    code.Insert(++i, new CodeInstruction(OpCodes.Ldarg_0));
                    code.Insert(++i, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(TechnologyLayout455), nameof(ConnectionSpacing))));
                    spacing++;
                }
            if (spacing != 1) throw new InvalidOperationException("Astral connection layout: expected one native branch spacing, found " + spacing);
            return code;
        }

        /// <summary>
        /// Shrinks branch spacing so a connection fits before the nearest child. With normal 140,
        /// minWidth 100, width 160 and nearestLeftOffset 300, the gap from the centre is 140. The
        /// usable space is min(80, min(70, 96)) = 70, so the result is 160 + 70 - 100 = 130. The
        /// first cap makes the result never exceed normal. A gap of zero or less keeps normal.
        /// </summary>
        internal static float CompactSpacing(float normal, float minWidth, float width, float nearestLeftOffset)
        {
            var nearestLeftOffsetFromParentCentre = nearestLeftOffset - width;
            if (nearestLeftOffsetFromParentCentre <= 0f) return normal;
            var usable = Math.Min(minWidth + normal - width, Math.Min(nearestLeftOffsetFromParentCentre * .5f,
                Math.Max(0, nearestLeftOffsetFromParentCentre - 44f)));
            return width + Math.Max(0, usable) - minWidth;
        }

        /// <summary>
        /// Adjusts spacing only for research 1900 and researches with authored positions. It takes
        /// the smallest horizontal offset from this panel to any visible child's panel, and falls
        /// back to normal when no child panel is found. Calling VisibleChildren here also updates
        /// the node's arrows.
        /// </summary>
        private static float ConnectionSpacing(float normal, UITechNode node)
        {
            if (!Plugin.Ready || node == null || node.techProto == null || (node.techProto.ID != 1900 && !AuthoredPositions458.ContainsKey(node.techProto.ID))) return normal; var panel = Panel.GetValue(node) as RectTransform; if (panel == null) return normal;
            var nearest = float.PositiveInfinity;
            foreach (var child in VisibleChildren(node.techProto, node)) {
                var nodes = Nodes.GetValue(node.tree) as Dictionary<int, UITechNode>;
                if (nodes == null || !nodes.TryGetValue(child.ID, out var childNode)) continue;
                var childPanel = Panel.GetValue(childNode) as RectTransform;
                if (childPanel != null) nearest = Math.Min(nearest, childPanel.anchoredPosition.x - panel.anchoredPosition.x);
            }
            return float.IsPositiveInfinity(nearest) ? normal : CompactSpacing(normal, (int)MinWidth.GetValue(node), panel.sizeDelta.x, nearest);
        }

        /// <summary>
        /// Keeps the successors whose node is active, shares this node's parent transform, and is
        /// not in Plugin.HiddenNodes32. When there are more visible children than arrows, new
        /// arrows are instantiated from arrowPrefab under connGroup and stored back. The array is
        /// never shrunk. Before Plugin.Ready, or without a node dictionary, all successors are
        /// returned and the arrows are left alone.
        /// </summary>
        private static TechProto[] VisibleChildren(TechProto tech, UITechNode node)
        {
            var all = tech.postTechArray ?? new TechProto[0]; if (!Plugin.Ready) return all;
            var nodes = Nodes.GetValue(node.tree) as Dictionary<int, UITechNode>; if (nodes == null) return all;
            var visible = all.Where(t => t != null && nodes.TryGetValue(t.ID, out var n) && n != null && n.gameObject.activeSelf
                && n.transform.parent == node.transform.parent && !Plugin.HiddenNodes32.Contains(t.ID)).ToArray();
            var current = Arrows.GetValue(node) as RectTransform[];
            if (current != null && current.Length < visible.Length) { var old = current.Length; Array.Resize(ref current, visible.Length); var prefab = ArrowPrefab.GetValue(node) as RectTransform; if (prefab == null) throw new InvalidOperationException("Astral: missing native connection arrow template");
                for (int i = old; i < current.Length; i++) { current[i] = UnityEngine.Object.Instantiate(prefab, node.connGroup, false); current[i].localRotation = Quaternion.identity; current[i].localScale = Vector3.one; } Arrows.SetValue(node, current); }
            // connectionCount counts hidden direct children; keep only the visible slots native writes.
            if (current != null) for (int i = 0; i < current.Length; i++) if (current[i] != null) current[i].gameObject.SetActive(i < visible.Length);
            return visible;
        }
    }

    /// <summary>
    /// Positions holds semicolon-separated "recipe=grid" pairs. grid / 1000 is the code passed to
    /// DefaultLayout36H.Resolve, and grid % 1000 is the slot.
    /// </summary>
    internal static class PublishedLayout38C
    {
        internal const string Positions = "20=1114;21=1115;28=1606;29=1706;30=1408;31=1603;32=1703;33=1604;34=4309;35=1704;36=1510;37=1602;40=1117;42=1617;51=1609;52=1410;57=1517;60=1601;61=1701;62=1702;68=1607;69=1707;70=1612;73=2112;74=1610;77=2109;78=1611;79=1711;80=1614;81=1613;83=1615;94=1214;96=1215;98=1402;99=1608;100=1708;101=1313;103=1403;104=1509;105=1113;107=1417;112=2111;113=2110;115=1508;123=1213;132=2809;373=3110;375=2417;519=1709;541=1710;547=1717;641=1404;642=1405;643=1406;704=4310;709=1705;714=1605;752=2108;773=4311;775=1309;793=1516;794=1112;795=1411;9254=8303;9261=7302;9262=7304;9264=7301;9265=7303;9266=7404;9267=7501;9268=7502;9269=7503;9270=8301;9271=8302;9290=1801;9291=1802;9292=1803;9293=1804;9294=1805;9295=1806;9296=1807;9297=1808;9298=1809;9299=1810;9301=1712;9307=7706;9312=7507;9313=4802;9314=4803;9315=4804;9321=4805;9322=7806;9330=1713;9333=8304;9340=3401;9343=3407;9344=7107;9345=7108;9361=7106;9362=7109;9363=7305;9364=7604;9365=7209;9366=1501;9367=1504;9368=7401;9372=7206;9373=7212;9374=7306;9375=7213;9380=1503;9382=1603;9383=7506;9384=1605;9400=7112;9401=7312;9402=7113;9403=7116;9404=7110;9407=7313;9409=7115;9410=7111;9411=7109;9412=2708;9413=2808;9414=4406;9415=4405;9416=1604;9418=7514;9419=7515;9420=7516;9421=7301;9430=1404;9431=1504;9432=1714;9440=4801;9441=7207;9442=7114;9443=7314;9445=7515;9446=7315;9447=7516;9448=7207;9449=7508;9450=7311;9451=7413";

        internal static void Apply()
        {
            var plugin = Plugin.Instance; if (plugin == null) return;
            // Tab IDs are looked up by their registered names in the CommonAPI tab system.
            int chemical = CommonAPI.Systems.TabSystem.GetTabId("org.LoShin.GenesisBook:org.LoShin.GenesisBookTab2");
            int defenseTab = CommonAPI.Systems.TabSystem.GetTabId("org.LoShin.GenesisBook:org.LoShin.GenesisBookTab3");
            // The first recipe below ID 9000 that produces item 9488 and passes CatalogGrid21a
            // supplies the mega tab code from its GridIndex / 1000. If no recipe matches, 0 is
            // passed.
            var megaRecipe = LDB.recipes.dataArray.FirstOrDefault(r => r.ID < 9000 && ((r.Results ?? new int[0]).Contains(9488)) && Plugin.CatalogGrid21a(r.GridIndex));
            Apply(plugin.AstralTab29, chemical, plugin.matrixTab, megaRecipe == null ? 0 : megaRecipe.GridIndex / 1000, defenseTab, plugin.FuelTab29);
        }

        internal static void Apply(int astral, int chemical, int matrices, int mega, int defense, int fuel)
        {
            foreach (var part in Positions.Split(';'))
            {
                // For the entry 20=1114, id is 20, the code is 1 and the slot is 114. A malformed
                // entry makes int.Parse throw.
                var kv = part.Split('='); int id = int.Parse(kv[0]), grid = int.Parse(kv[1]);
                var recipe = LDB.recipes.Select(id);
                // Missing recipes, retired recipes and recipes whose current grid fails
                // CatalogGrid21a are left where they are.
                if (recipe == null || Plugin.RetiredRecipes.Contains(id) || !Plugin.CatalogGrid21a(recipe.GridIndex)) continue;
                // Only positive tabs move the recipe, and the slot is kept. If Resolve returns 5
                // for the entry above, the target is 5114.
                var tab = DefaultLayout36H.Resolve(grid / 1000, astral, chemical, matrices, mega, defense, fuel);
                if (tab > 0) LayoutEditor.Move(id, tab * 1000 + grid % 1000);
            }
        }
    }

    /// <summary>The game rewrites version text, so the persistent label belongs at its final write.</summary>
    internal static class VersionLabel38
    {
        /// <summary>
        /// Earlier "Astral " lines and trailing blanks are removed first, so repeated Refresh calls
        /// keep exactly one.
        /// For example, "v1\r\nAstral · 0.9\r\n" becomes "v1\r\nAstral · 1.0.0".
        /// </summary>
        internal static string Append(string text)
        { const string line = "Astral · 1.0.0"; var lines = ((text ?? "").Replace("\r\n", "\n").Split('\n').Where(s => !s.Trim().StartsWith("Astral ", StringComparison.Ordinal)).ToList()); while (lines.Count > 0 && lines[lines.Count - 1] == "") lines.RemoveAt(lines.Count - 1); lines.Add(line); return string.Join("\r\n", lines.ToArray()); }
        /// <summary>
        /// Handle to the private Text component that Refresh writes.
        /// </summary>
        private static readonly System.Reflection.FieldInfo TextField = HarmonyLib.AccessTools.Field(typeof(UIVersionText), "textComp");
        /// <summary>
        /// The postfix runs after each Refresh, and priority 0 orders it after higher-priority
        /// patches, so the label survives the game's rewrite.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony harmony) => harmony.Patch(HarmonyLib.AccessTools.Method(typeof(UIVersionText), "Refresh"), postfix: new HarmonyLib.HarmonyMethod(typeof(VersionLabel38), nameof(After)) { priority = 0 });
        /// <summary>
        /// The whole text, with the label appended, goes through L10n.Text. Vertical overflow lets
        /// the extra line show beyond the component's height.
        /// </summary>
        private static void After(UIVersionText __instance) { var text = TextField.GetValue(__instance) as UnityEngine.UI.Text; if (text == null) return; text.text = MellatiaLocalization.L10n.Text(Append(text.text)); text.verticalOverflow = UnityEngine.VerticalWrapMode.Overflow; }
    }

    /// <summary>
    /// Harmony injects the button's private tabName and icon fields through the triple-underscore
    /// parameters.
    /// </summary>
    [HarmonyPatch(typeof(CommonAPI.Systems.UITabButton), "Init")]
    internal static class TabIcons11c
    {
        /// <summary>
        /// Each sprite is loaded on first use and reused afterwards. If a load returns null, it is
        /// tried again on the next Init.
        /// </summary>
        private static Sprite matrix, fuel;
        [HarmonyPostfix]
        private static void AfterInit(string ___tabName, Image ___icon)
        {
            if (___icon == null) return;
            // "Matrices" and "Matrix" both get the matrix icon. Any other name returns without
            // touching the icon.
            if (___tabName == "Matrices" || ___tabName == "Matrix") { if (matrix == null) matrix = Plugin.LoadIconPng("tab-matrices.png"); ___icon.sprite = matrix; }
            else if (___tabName == "Fuels") { if (fuel == null) fuel = Plugin.LoadIconPng("tab-combustibles.png"); ___icon.sprite = fuel; }
            else return;
            // White removes any tint from the new sprite, and preserveAspect keeps its proportions
            // inside the icon rect.
            ___icon.color = Color.white; ___icon.preserveAspect = true;
        }
    }
}
