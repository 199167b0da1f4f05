/*
 * Extends Galactic Scale planet generation with vein types 21 to 28, rescales one research
 * requirement, and rewrites machine-source text in item and recipe tips. GSGeneration29E decides
 * which of those veins each planet should carry. It adds matching entries to that planet's vein
 * settings and raises the theme's per-type arrays, then trims, repairs and counts the generated
 * nodes once generation finishes. ResearchPacing40 scales a tech's hash requirement up and its
 * item points down by one whole factor, and Sync later rescales saved progress for tech 1202 using
 * the pair Configure recorded. MachineNames40 replaces the 'produced from' and 'made from' strings
 * with a localized minimum-tier machine name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace JalsaTec
{
    // Adds veins 21-28 through Galactic Scale's own vein settings and theme arrays, and logs the
    // physical node counts after Galactic Scale generates the veins.
    internal static class GSGeneration29E
    {
        /// <summary>
        /// Reflected handles into Galactic Scale types, filled by Install before any patch is
        /// registered; every patch body below reads them.
        /// </summary>
        static FieldInfo PlanetField, SettingsField;
        static MethodInfo Generate;

        /// <summary>
        /// Empty for gas giants or planets without a galaxy, all eight ids 21-28 when
        /// ResourceBalance45 forces them, otherwise the seeded base set plus each of 25-28 whose
        /// own rule passes; Distinct drops repeats.
        /// </summary>
        internal static int[] Targets(PlanetData p) =>
            p?.galaxy == null || p.type == EPlanetType.Gas ? new int[0] :
            ResourceBalance45.ForcedFor(p) ? Enumerable.Range(21, 8).ToArray() :
            OriginalTargets(p)
                .Concat(new[] { 25, 26, 27, 28 }.Where(id =>
                    id == 25 ? Germanium403.FromTheme(p) :
                    id == 26 ? p.id == WorldResources29B.OrePlanet(p, id) :
                    id == 27 ? WorldResources29B.Magma(p) :
                    WorldResources29B.Mercury(p)))
                .Distinct().ToArray();
        /// <summary>
        /// Each roll is seeded from the planet seed XORed with a fixed constant, so a planet gets
        /// the same answer on every call. 21 and 22 are independent 62.5% rolls and are always
        /// present on the birth planet; 23 and 24 follow the system's star types and never appear
        /// on the birth planet.
        /// </summary>
        static IEnumerable<int> OriginalTargets(PlanetData p)
        {
            Type boot = AccessTools.TypeByName("Astral.GenesisBridge.BridgeBootstrap");
            bool birth = p.id == p.galaxy.birthPlanetId;
            if (birth || new DotNet35Random(p.seed ^ 0x4A4F5345).NextDouble() < 0.625) yield return 21;
            if (birth || new DotNet35Random(p.seed ^ 0x41555241).NextDouble() < 0.625) yield return 22;
            if (!birth && ResourceBalance45.HasStarType(p, EStarType.BlackHole)) yield return 23;
            if (!birth && ResourceBalance45.HasStarType(p, EStarType.NeutronStar)) yield return 24;
        }

        /// <summary>
        /// Returns without patching when the Galactic Scale planet type isn't found. Settings runs
        /// both after InitializeFromVeinSettings and before DistributeVeinTypes, the latter ordered
        /// after the named compatibility patch.
        /// </summary>
        internal static void Install(Harmony h)
        {
            Type planet = AccessTools.TypeByName("GalacticScale.GSPlanet");
            if (planet == null) return;
            PlanetField = AccessTools.Field(planet, "planetData");
            SettingsField = AccessTools.Field(planet, "veinSettings");
            Type type = AccessTools.TypeByName("GalacticScale.GSVeinType");
            // Single throws unless exactly one declared Generate takes eight parameters, so
            // Install fails at once rather than invoking an unexpected overload later.
            Generate = AccessTools.GetDeclaredMethods(type).Single(m => m.Name == "Generate" && m.GetParameters().Length == 8);
            Type alg = AccessTools.TypeByName("GalacticScale.VeinAlgorithms");
            h.Patch(AccessTools.Method(alg, "InitializeFromVeinSettings"), null,
                new HarmonyMethod(typeof(GSGeneration29E), nameof(Settings)) { priority = Priority.Last }, null, null, null);
            h.Patch(AccessTools.Method(alg, "DistributeVeinTypes"),
                new HarmonyMethod(typeof(GSGeneration29E), nameof(Settings))
                { priority = Priority.Last, after = new[] { "ProjectGenesis.Compatibility.dsp.galactic-scale.2" } }, null, null, null, null);
            h.Patch(AccessTools.Method(alg, "InitializeFromThemeProto"), null,
                new HarmonyMethod(typeof(GSGeneration29E), nameof(ThemeArrays)) { priority = Priority.Last }, null, null, null);
            foreach (string m in new[] { "GenerateVeinsGS2Locked", "GenerateVeinsGS2WLocked", "GenerateVeinsVanillaLocked" })
                h.Patch(AccessTools.Method(alg, m), null, new HarmonyMethod(typeof(GSGeneration29E), nameof(Generated)) { priority = Priority.Last }, null, null, null);
            UnityEngine.Debug.Log("ASTRAL29E GEO | installed native Galactic Scale vein-settings and theme-array bridge (25-28)");
        }
        static void Settings(object __0) => Inject(__0);
        /// <summary>
        /// Adds a generator entry to the planet's VeinTypes list for each target id not already
        /// there. Ids already listed are skipped, so running from both hooks adds no duplicates.
        /// </summary>
        internal static void Inject(object gsPlanet)
        {
            if (!Plugin.Ready || gsPlanet == null) return;
            PlanetData p = (PlanetData)PlanetField.GetValue(gsPlanet);
            object settings = SettingsField.GetValue(gsPlanet);
            if (settings == null) return;
            FieldInfo veinTypesField = AccessTools.Field(settings.GetType(), "VeinTypes");
            IList vList = (IList)veinTypesField.GetValue(settings);
            // siliconOrTitanium is true when the list already has type 3 or 4; Germanium403 uses
            // it when deciding on vein 25.
            bool clone = false, siliconOrTitanium = vList.Cast<object>().Any(v => {
                int t = (int)(EVeinType)AccessTools.Field(v.GetType(), "type").GetValue(v);
                return t == 3 || t == 4;
            });
            if (p != null && p.id != Zirconite441.Planet(p) && vList.Cast<object>().Any(v =>
                    (int)(EVeinType)AccessTools.Field(v.GetType(), "type").GetValue(v) == 26))
            {
                // The settings object may be shared with the Zirconite planet. Do not mutate that
                // instance; remove the inherited 26 generator from a copy for every other world.
                settings = AccessTools.Method(settings.GetType(), "Clone").Invoke(settings, null);
                // The copy is stored back on the planet before editing, so later reads of
                // veinSettings see the edited list.
                SettingsField.SetValue(gsPlanet, settings);
                vList = (IList)veinTypesField.GetValue(settings);
                clone = true;
                for (int i = vList.Count - 1; i >= 0; i--)
                    if ((int)(EVeinType)AccessTools.Field(vList[i].GetType(), "type").GetValue(vList[i]) == 26)
                        vList.RemoveAt(i);
            }
            // Vein 25 from Targets is replaced by Germanium403.IsTarget's verdict, which also sees
            // the existing 3/4 entries.
            int[] targets = Targets(p).Where(id => id != 25).Concat(Germanium403.IsTarget(p, siliconOrTitanium) ? new[] { 25 } : new int[0]).Distinct().ToArray();
            if (targets.Length == 0) return;
            foreach (int id in targets)
            {
                // 26 is never skipped: existing 26 entries are removed below and one fresh entry
                // added, leaving exactly one.
                if (id != 26 && vList.Cast<object>().Any(v => (int)(EVeinType)AccessTools.Field(v.GetType(), "type").GetValue(v) == id)) continue;
                // Cloning happens only at the first real change, so when every target is already
                // listed the original settings object stays untouched; later ids go into the same
                // copy.
                if (!clone)
                {
                    settings = AccessTools.Method(settings.GetType(), "Clone").Invoke(settings, null);
                    SettingsField.SetValue(gsPlanet, settings);
                    vList = (IList)veinTypesField.GetValue(settings);
                    clone = true;
                }
                if (id == 26)
                    for (int i = vList.Count - 1; i >= 0; i--)
                        if ((int)(EVeinType)AccessTools.Field(vList[i].GetType(), "type").GetValue(vList[i]) == 26)
                            vList.RemoveAt(i);
                // Example: vein 22 on a non-birth planet gets 6 groups, 23 or 24 get 3, and 21-24
                // on the birth planet get 1; 25 gets 3, 26 gets 1, 27 and 28 get 2.
                int groups = id == 26 ? 1 : id < 25
                    ? (p.id == p.galaxy.birthPlanetId ? 1 : (id == 21 || id == 22 ? 6 : 3)) : id < 27 ? 3 : 2;
                float density = id < 27 ? .7f : .55f;
                // Groups and density are each passed twice; the next pair is 16/16 for 21-24, 8/12
                // for 25, 6/6 for 26 and 1/1 for 27-28.
                object vein = Generate.Invoke(null, new object[] { (EVeinType)(byte)id, groups, groups, density, density,
                    id >= 27 ? 1 : id == 26 ? 6 : id < 25 ? 16 : 8, id >= 27 ? 1 : id == 26 ? 6 : id < 25 ? 16 : 12, false });
                vList.Add(vein);
                UnityEngine.Debug.Log("ASTRAL29E GEO | configured planet=" + p.id + " name=" + p.name + " vein=" + id + " groups=" + groups);
            }
        }
        static void ThemeArrays(object __0, ref int[] __2, ref float[] __3, ref float[] __4)
        { if (Plugin.Ready) ApplyArrays((PlanetData)PlanetField.GetValue(__0), ref __2, ref __3, ref __4); }
        internal static void ApplyArrays(PlanetData p, ref int[] spots, ref float[] counts, ref float[] opacity)
        {
            // Grows each array to at least 29 entries so indices 21-28 are valid; a null array
            // becomes a new zero-filled one, and longer arrays keep their length and contents.
            Array.Resize(ref spots, Math.Max(29, spots?.Length ?? 0));
            Array.Resize(ref counts, Math.Max(29, counts?.Length ?? 0));
            Array.Resize(ref opacity, Math.Max(29, opacity?.Length ?? 0));
            // Every planet except the Zirconite one gets zero spots, count and opacity for 26,
            // matching the 26 removal in Inject.
            if (p != null && p.id != Zirconite441.Planet(p)) { spots[26] = 0; counts[26] = 0; opacity[26] = 0; }
            // spots[3] and spots[4] play the same role as siliconOrTitanium in Inject.
            foreach (int id in Targets(p).Where(id => id != 25).Concat(Germanium403.IsTarget(p, spots[3] > 0 || spots[4] > 0) ? new[] { 25 } : new int[0]))
            {
                // Spots only rise, except 26, which is set to exactly 1. For example, a theme
                // value of 2 for vein 21 on a non-birth planet becomes 6, and 27 or 28 become at
                // least 2. Unlike Inject, 21 and 22 on the birth planet get 3 here.
                spots[id] = id == 26 ? 1 : Math.Max(spots[id], (id == 21 || id == 22) && p.id != p.galaxy.birthPlanetId ? 6 : id < 27 ? 3 : 2);
                counts[id] = Math.Max(counts[id], 0.8f);
                opacity[id] = Math.Max(opacity[id], id < 27 ? .7f : .55f);
            }
        }
        /// <summary>
        /// Runs after each of the three locked generators. Node counts are taken after
        /// LimitGenerated and Repair, so the log shows what those two calls left.
        /// </summary>
        static void Generated(object __0)
        {
            if (!Plugin.Ready) return;
            PlanetData p = (PlanetData)PlanetField.GetValue(__0);
            // Skips planets whose vein pool doesn't exist yet and planets with no targets.
            if (p?.data?.veinPool == null || Targets(p).Length == 0) return;
            Zirconite441.LimitGenerated(p);
            PhysicalVeins29F.Repair(p);
            string counts = string.Join(" ", Targets(p).Select(id => id + ":" + WorldResources29B.Loaded(p).Count(v => (int)v.type == id)));
            UnityEngine.Debug.Log("ASTRAL29E GEO | generated planet=" + p.id + " nodes " + counts);
        }
        /// <summary>
        /// Lists every planet with targets, with its expected ids and, where vein data exists, the
        /// loaded node count per id; planets without a vein pool are marked not loaded rather than
        /// counted as zero.
        /// </summary>
        internal static string Diagnostic()
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder("ASTRAL29E GEO DIAGNOSTIC | expected locations versus loaded physical nodes; unloaded planets are not proof of absence.\n");
            // The Zirconite line is appended even when no galaxy is loaded.
            GalaxyData g = GameMain.galaxy; s.AppendLine(Zirconite441.Diagnostic(g)); if (g?.stars == null) return s.Append("No galaxy loaded").ToString();
            foreach (StarData star in g.stars) { if (star?.planets == null) continue; foreach (PlanetData p in star.planets) {
                int[] ts = Targets(p); if (ts.Length == 0) continue;
                s.Append("star ").Append(star.id).Append(" planet ").Append(p.id).Append(' ').Append(p.name).Append(" expected ").Append(string.Join(",", ts));
                if (p.data?.veinPool == null) s.Append(" | physical data not loaded/generated");
                else foreach (int id in ts)
                    s.Append(" | ").Append(id).Append(" nodes=").Append(WorldResources29B.Loaded(p).Count(v => (int)v.type == id));
                s.AppendLine(); } }
            return s.ToString();
        }
    }

    internal static class ResearchPacing40
    {
        /// <summary>
        /// Last pair recorded by Configure; Sync needs both, and a later Configure call overwrites
        /// them.
        /// </summary>
        internal static long OldHashes, NewHashes;
        /// <summary>
        /// Example: HashNeeded 20000 with points {12, 24} gives gcd 12 and 240000, capped to
        /// 144000, so factor 7. 7 doesn't divide 12, so factor drops to 6, giving 120000 hashes and
        /// points {2, 4}. Nothing changes when HashNeeded is already 144000 or more.
        /// </summary>
        internal static void Configure(TechProto tech)
        {
            long old = tech.HashNeeded; int[] points = tech.ItemPoints;
            if (old <= 0 || points == null || points.Length == 0) return;
            // Keep the integer progress ledger exact by scaling with a whole factor that divides
            // every entry of the item-point row.
            int gcd = points.Aggregate(Gcd);
            // checked makes an overflowing product throw instead of wrapping.
            long desired = Math.Max(old, Math.Min(144000L, checked(old * gcd)));
            long factor = Math.Max(1L, desired / old);
            while (factor > 1 && points.Any(p => p % factor != 0)) factor--;
            if (factor <= 1) return;
            OldHashes = old; NewHashes = checked(old * factor);
            tech.HashNeeded = NewHashes;
            tech.ItemPoints = points.Select(p => (int)(p / factor)).ToArray();
        }
        /// <summary>
        /// Euclid's algorithm; Abs keeps the result non-negative. A zero entry yields the other
        /// value, so an all-zero row gives 0, the factor stays 1 and Configure returns.
        /// </summary>
        static int Gcd(int a, int b) { while (b != 0) { int r = a % b; a = b; b = r; } return Math.Abs(a); }
        /// <summary>
        /// Skipped on network clients, before any Configure, when 1202 is unlocked, or when its
        /// hashNeeded no longer equals OldHashes, so an already converted state isn't scaled twice.
        /// </summary>
        internal static void Sync(GameHistoryData history)
        {
            if (history?.techStates == null || DifficultyNetwork29B.IsClient || NewHashes <= 0) return;
            if (!history.techStates.TryGetValue(1202, out TechState state) || state.unlocked || state.hashNeeded != OldHashes) return;
            // Rescale uploaded progress proportionally, capped at the new requirement.
            state.hashUploaded = Math.Min(NewHashes, (long)((decimal)Math.Max(0, state.hashUploaded) * NewHashes / OldHashes));
            state.hashNeeded = NewHashes; history.techStates[1202] = state;
        }
    }

    internal static class MachineNames40
    {
        internal static void Install(Harmony h)
        {
            // AutoRow is a transpiler that rewrites SetTip's reads of produceFrom.
            h.Patch(AccessTools.Method(typeof(UIItemTip), "SetTip"), null, null,
                new HarmonyMethod(typeof(MachineNames40), nameof(AutoRow)));
            h.Patch(AccessTools.PropertyGetter(typeof(ItemProto), nameof(ItemProto.produceFrom)), null,
                new HarmonyMethod(typeof(MachineNames40), nameof(Produced)) { priority = Priority.Last });
            // Run after GenesisBook, which also rewrites RecipeProto.madeFromString.
            h.Patch(AccessTools.PropertyGetter(typeof(RecipeProto), nameof(RecipeProto.madeFromString)), null,
                new HarmonyMethod(typeof(MachineNames40), nameof(MadeFrom))
                { priority = Priority.Last, after = new[] { "org.LoShin.GenesisBook" } });
        }
        /// <summary>
        /// Returns null, keeping the game's text, for recipe types other than Smelt, Assemble and
        /// raw types 9, 10, 11 and 13. The TierAccess35B tier is clamped to 1-5 (0 becomes 1, 7
        /// becomes 5) and selects entry tier-1 of MachineLines row 1 for smelting types or row 0
        /// otherwise. Null is also returned when LDB has no item with that id.
        /// </summary>
        internal static string Label(RecipeProto r)
        {
            if (r == null) return null;
            int type = (int)r.Type;
            bool smelter = r.Type == ERecipeType.Smelt || type == 11 || type == 13;
            if (!smelter && r.Type != ERecipeType.Assemble && type != 9 && type != 10) return null;
            int tier = Math.Max(1, Math.Min(5, TierAccess35B.Required(r)));
            int id = Plugin.MachineLines[smelter ? 1 : 0][tier - 1];
            ItemProto item = LDB.items.Select(id);
            return item == null ? null : MellatiaLocalization.L10n.Text(item.name + " or higher");
        }
        /// <summary>
        /// Blank when the item has a main recipe and its DescFields include 1; otherwise the normal
        /// getter, which still passes through the Produced postfix.
        /// </summary>
        internal static string AutoProduceFrom(ItemProto item)
        {
            return item != null && item.maincraft != null && (item.DescFields ?? new int[0]).Contains(1)
                ? "" : item?.produceFrom;
        }
        internal static IEnumerable<CodeInstruction> AutoRow(IEnumerable<CodeInstruction> input)
        {
            MethodInfo getter = AccessTools.PropertyGetter(typeof(ItemProto), nameof(ItemProto.produceFrom));
            foreach (CodeInstruction i in input)
            {
                // The replacement is static with one ItemProto parameter, so it consumes the same
                // stack value the instance getter did; the opcode becomes call because the target
                // is no longer an instance method.
                if (i.Calls(getter))
                {
                    i.opcode = System.Reflection.Emit.OpCodes.Call;
                    i.operand = AccessTools.Method(typeof(MachineNames40), nameof(AutoProduceFrom));
                }
                yield return i;
            }
        }
        /// <summary>
        /// A non-null label overrides the result; otherwise the value from earlier postfixes stays.
        /// </summary>
        static void Produced(ItemProto __instance, ref string __result)
        { if (Plugin.Ready && Label(__instance.maincraft) is string s) __result = s; }
        static void MadeFrom(RecipeProto __instance, ref string __result)
        { if (Plugin.Ready && Label(__instance) is string s) __result = s; }
    }
}
