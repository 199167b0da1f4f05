using CommonAPI.Systems;
using HarmonyLib;
using MellatiaLocalization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace JalsaTec {
    internal static class WorldChecks37D {
        /// <summary>
        /// Holds the last galaxy generated or shown in the selector. A start is checked only when its
        /// seed matches this one.
        /// </summary>
        private static volatile GalaxyData preview;
        /// <summary>
        /// Returns "" when nothing is missing or there are no stars. Otherwise the missing types are
        /// joined with " and ".
        /// </summary>
        internal static string Missing(GalaxyData galaxy) {
            // An empty result means no warning is shown.
            if (galaxy?.stars == null || ResourceBalance45.ForceRare) return "";
            var missing = new List<string>();
            if (!galaxy.stars.Any(s => s != null && s.type == EStarType.BlackHole)) missing.Add("a black hole (Horizonite)");
            if (!galaxy.stars.Any(s => s != null && s.type == EStarType.NeutronStar)) missing.Add("a neutron star (Neutronite)");
            return string.Join(" and ", missing);
        }
        /// <summary>
        /// The hash gives a raw value of 4 to 20, scaled by oilSpeedMultiplier. Raw 10 with a multiplier
        /// of 2 gives 5. The conversion throws instead of wrapping.
        /// </summary>
        internal static int FluidAmount(int seed, int type, int vein) {
            uint h = unchecked((uint)seed * 747796405U + (uint)type * 2891336453U + (uint)vein * 277803737U);
            h ^= h >> 16; h *= 2246822519U; h ^= h >> 13;
            // stored ranges from 4 to 20. Math.Round rounds halves to even, and the checked cast
            // throws on overflow.
            int stored = 4 + (int)(h % 17U);
            return checked((int)Math.Round(stored / (double)VeinData.oilSpeedMultiplier));
        }
        internal static void Install(Harmony h) {
            h.Patch(AccessTools.Method(typeof(UniverseGen), "CreateGalaxy", new Type[] { typeof(GameDesc) }), postfix: new HarmonyMethod(typeof(WorldChecks37D), "Generated"));
            h.Patch(AccessTools.Method(typeof(UIGalaxySelect), "UpdateUIDisplay", new Type[] { typeof(GalaxyData) }), postfix: new HarmonyMethod(typeof(WorldChecks37D), "Preview"));
            foreach (var n in new[] { "StartGame", "StartGameSkipPrologue" })
                h.Patch(AccessTools.Method(typeof(DSPGame), n, new Type[] { typeof(GameDesc) }), prefix: new HarmonyMethod(typeof(WorldChecks37D), "BeforeStart"));
        }
        private static void Generated(GalaxyData __result) { if (__result != null) preview = __result; }
        private static void Preview(GalaxyData __0) { preview = __0; }
        /// <summary>
        /// Returning false cancels this start. "Start anyway" records the seed and calls the original
        /// method again, and the matching acceptedSeed then lets that call through.
        /// </summary>
        private static bool BeforeStart(GameDesc __0, MethodBase __originalMethod) {
            // Starts are checked only when the previewed galaxy matches the seed being started.
            if (preview == null || preview.seed != __0.galaxySeed) return true;
            string missing = Missing(preview);
            // A missing Zirconite target blocks the start with no override.
            if (Zirconite441.Targets(preview).Length == 0) {
                UIMessageBox.Show(L10n.Text("Astral: galaxy resource check"), L10n.Text("Astral needs a solid planet outside the starting star system for Zirconite. Change the generator settings."), L10n.Text("Back"), UIMessageBox.WARNING);
                return false;
            }
            if (missing.Length == 0 || acceptedSeed == __0.galaxySeed) return true;
            // Only with Galactic Scale loaded can the player start without these stars.
            bool galactic = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("dsp.galactic-scale.2");
            string text = "WARNING: THIS GALAXY IS MISSING " + missing.ToUpperInvariant() + ".\n\nYOU CANNOT COMPLETE ASTRAL WITHOUT THESE STARS.\n\nTheir exclusive minerals, Horizonite and Neutronite, are required for Astral's final production chains.";
            if (!galactic) {
                UIMessageBox.Show(L10n.Text("Astral: galaxy resource check"), L10n.Text(text + "\nChoose another seed before starting. No stars or planets were changed."), L10n.Text("Back"), UIMessageBox.WARNING);
                return false;
            }
            UIMessageBox.Show(L10n.Text("Astral: Galactic Scale configuration"), L10n.Text(text + "\n\nContinue only if this absence is intentional. Your progression will be blocked without another way to obtain these minerals."),
                L10n.Text("Back"), L10n.Text("Start anyway"), UIMessageBox.WARNING, null, new UIMessageBox.Response(() => { acceptedSeed = __0.galaxySeed; __originalMethod.Invoke(null, new object[] { __0 }); }));
            return false;
        }
        /// <summary>
        /// The seed the player confirmed with "Start anyway". int.MinValue means none.
        /// </summary>
        private static int acceptedSeed = int.MinValue;
    }

    internal static class Comfort34C {
        internal static readonly Dictionary<PrefabDesc, int> MiningPeriods = new Dictionary<PrefabDesc, int>();
        internal static int BoostedPeriod(int period) {
            // Shortens the period by a factor of 1.5, never below 1. For example, 600 becomes 400.
            return Math.Max(1, (int)Math.Round(period / 1.5));
        }
        internal static void ConfigureMining() {
            foreach (var proto in LDB.items.dataArray) {
                var desc = proto.prefabDesc;
                // The dictionary holds the original period, so a second call never boosts a prefab
                // twice.
                if (desc == null || !desc.veinMiner || desc.minerPeriod <= 0 || MiningPeriods.ContainsKey(desc)) continue;
                MiningPeriods[desc] = desc.minerPeriod;
                desc.minerPeriod = BoostedPeriod(desc.minerPeriod);
            }
        }
        internal static void RefreshMining(FactorySystem system) {
            var factory = system?.factory;
            if (factory?.entityPool == null || system.minerPool == null) return;
            // Miners keep their own copy of the period, so live ones are refreshed from the
            // boosted prefab. Freed slots, where id != i, are skipped.
            for (int i = 1; i < Math.Min(system.minerCursor, system.minerPool.Length); i++) {
                int entity = system.minerPool[i].entityId;
                if (system.minerPool[i].id != i || entity <= 0 || entity >= factory.entityPool.Length) continue;
                PrefabDesc desc = LDB.items.Select(factory.entityPool[entity].protoId)?.prefabDesc;
                if (desc != null && MiningPeriods.ContainsKey(desc)) system.minerPool[i].period = desc.minerPeriod;
            }
        }
        internal static int[] TabOrder(int[] existing, int astral, int chemical, int matrices, int mega, int defense, int fuel) {
            var desired = new[] { 1, astral, 2, chemical, matrices, mega, defense, fuel };
            // Listed ids come first in the given order, dropping non-positive, absent and repeated
            // ones. Remaining tabs follow in ascending order. For example, existing {1,2,5,7} with
            // astral 7 and the rest 0 gives [1,7,2,5].
            return desired.Where(id => id > 0 && existing.Contains(id)).Distinct().Concat(existing.Where(id => !desired.Contains(id)).OrderBy(id => id)).ToArray();
        }
        internal static void SortTabs(Component window, UIButton first, UIButton second) {
            var plugin = Plugin.Instance;
            if (plugin == null || first == null || second == null) return;
            var field = AccessTools.Field(typeof(UITabButton), "tabIndex");
            var nodes = new Dictionary<int, RectTransform> { { 1, first.GetComponent<RectTransform>() }, { 2, second.GetComponent<RectTransform>() } };
            // Tab buttons are keyed by tabIndex, and a later button with the same index replaces
            // an earlier one.
            foreach (var tab in window.GetComponentsInChildren<UITabButton>(true)) nodes[(int)field.GetValue(tab)] = tab.GetComponent<RectTransform>();
            int fertilizer = TabSystem.GetTabId("org.LoShin.GenesisBook:org.LoShin.GenesisBookTab2");
            int matrix = TabSystem.GetTabId("org.LoShin.GenesisBook:org.LoShin.GenesisBookTab3");
            var chemicalRecipe = LDB.recipes.dataArray.FirstOrDefault(r => r.ID < 9000 && r.Results.Contains(9488) && Plugin.CatalogGrid21a(r.GridIndex));
            // GridIndex / 1000 is the tab of that recipe. With no such recipe, 0 is passed and
            // TabOrder drops it.
            var order = TabOrder(nodes.Keys.ToArray(), plugin.AstralTab29, fertilizer, plugin.matrixTab, chemicalRecipe == null ? 0 : chemicalRecipe.GridIndex / 1000, matrix, plugin.FuelTab29);
            TabGeometry35.Align(nodes[1], order.Select(id => nodes[id]).ToArray());
        }
        internal static void Install(Harmony h) {
            h.PatchAll(typeof(PickerTabs34C));
            // Runs last so it sees the factory as other postfixes left it.
            h.Patch(AccessTools.Method(typeof(GameData), "GetOrCreateFactory"), postfix: new HarmonyMethod(typeof(StarterResources34C), "Created") { priority = Priority.Last });
        }
    }

    [HarmonyPatch]
    internal static class PickerTabs34C {
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> Targets() {
            foreach (var t in new[] { typeof(UIRecipePicker), typeof(UIItemPicker) })
                foreach (var method in new[] { "_OnInit", "_OnOpen" }) yield return AccessTools.Method(t, method);
        }
        /// <summary>
        /// Runs after other postfixes so this order is the one that remains.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Sort(Component __instance) {
            Type type = __instance.GetType();
            Comfort34C.SortTabs(__instance, (UIButton)AccessTools.Field(type, "typeButton1").GetValue(__instance), (UIButton)AccessTools.Field(type, "typeButton2").GetValue(__instance));
        }
    }

    internal static class StarterResources34C {
        internal const int Minimum = 50, FeatureBase = 1948343100;
        internal static long AdditionalBudget(long current) { return current > 0 ? current : 3000000L; }
        /// <summary>
        /// Splits total evenly, and the first total % count entries get one extra. For example, 10
        /// over 3 gives 4, 3, 3. count must be above zero, and the checked cast throws if one share
        /// exceeds int.MaxValue.
        /// </summary>
        internal static int Share(long total, int count, int index) { return checked((int)(total / count + (index < total % count ? 1 : 0))); }
        internal static void Created(PlanetData __0) { Apply(__0); }

        internal static bool Clear(Vector3 pos, PlanetFactory f, IEnumerable<Vector3> planned) {
            // Keeps clear of live veins within about 2.3, entities and prebuilds within 15, and
            // vegetation within 3.
            for (int i = 1; i < Math.Min(f.veinCursor, f.veinPool.Length); i++) if (f.veinPool[i].id == i && f.veinPool[i].amount > 0 && (f.veinPool[i].pos - pos).sqrMagnitude < 5.3f) return false;
            if (f.entityPool != null) for (int i = 1; i < Math.Min(f.entityCursor, f.entityPool.Length); i++) if (f.entityPool[i].id == i && (f.entityPool[i].pos - pos).sqrMagnitude < 225f) return false;
            if (f.prebuildPool != null) for (int i = 1; i < Math.Min(f.prebuildCursor, f.prebuildPool.Length); i++) if (f.prebuildPool[i].id == i && (f.prebuildPool[i].pos - pos).sqrMagnitude < 225f) return false;
            if (f.vegePool != null) for (int i = 1; i < Math.Min(f.vegeCursor, f.vegePool.Length); i++) if (f.vegePool[i].id == i && (f.vegePool[i].pos - pos).sqrMagnitude < 9f) return false;
            return !planned.Any(v => (v - pos).sqrMagnitude < 5.3f);
        }
        internal static List<Vector3> Plan(PlanetData p, PlanetFactory f, int type, int needed, Func<Vector3, float> height) {
            // The random is seeded from the planet seed and the vein type. A retry therefore
            // proposes the same positions.
            var result = new List<Vector3>(); var random = new System.Random(unchecked(p.seed ^ type * 731)); var seeds = WorldResources29B.Active(f.veinPool, f.veinCursor).Where(v => (int)v.type == type).Select(v => v.pos).ToArray();
            var centres = new List<Vector3>();
            while (result.Count < needed) {
                bool found = false; int group = Math.Min(10, needed - result.Count);
                for (int attempt = 0; attempt < 500; attempt++) {
                    Vector3 candidate;
                    // The first 250 attempts orbit an existing vein of this type at an arc of 25
                    // to 125. Later attempts, or a planet without such veins, use random
                    // directions.
                    if (seeds.Length > 0 && attempt < 250) {
                        Vector3 a = seeds[random.Next(seeds.Length)].normalized, b = Vector3.Cross(a, Vector3.up).normalized;
                        // When a points almost straight up, the cross with up is near zero, so
                        // right is used instead.
                        if (b.sqrMagnitude < .1f) b = Vector3.Cross(a, Vector3.right).normalized;
                        Vector3 c = Vector3.Cross(a, b).normalized; double angle = random.NextDouble() * Math.PI * 2; float arc = 25f + (float)random.NextDouble() * 100f;
                        candidate = (a * p.radius + (b * (float)Math.Cos(angle) + c * (float)Math.Sin(angle)) * arc).normalized;
                    } else candidate = new Vector3((float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1).normalized;
                    // Rejects points at or below sea level, with a 0.05 margin. A negative
                    // waterHeight counts as zero.
                    float h0 = height(candidate); if (h0 < p.radius + Math.Max(0, p.waterHeight) + .05f) continue;
                    // Group centres stay at least 15 apart.
                    Vector3 center = candidate * h0; if (centres.Any(c => (c - center).sqrMagnitude < 225f)) continue;
                    Vector3 side = Vector3.Cross(candidate, Vector3.up).normalized; if (side.sqrMagnitude < .1f) side = Vector3.Cross(candidate, Vector3.right).normalized;
                    Vector3 across = Vector3.Cross(candidate, side).normalized; var local = new List<Vector3>();
                    for (int i = 0; i < group; i++) {
                        // Lays a group out four across in 2.8-unit steps. Columns sit at -4.2 to
                        // 4.2 and rows at -2.8, 0 or 2.8.
                        Vector3 pos = (center + side * ((i % 4 - 1.5f) * 2.8f) + across * ((i / 4 - 1) * 2.8f)).normalized; float h = height(pos);
                        if (h < p.radius + Math.Max(0, p.waterHeight) + .05f) { local = null; break; }
                        // Checks against veins already planned and those earlier in this group.
                        Vector3 final = pos * h; if (!Clear(final, f, result.Concat(local))) { local = null; break; }
                        local.Add(final);
                    }
                    if (local == null || local.Count != group) continue;
                    result.AddRange(local); centres.Add(center); found = true; break;
                }
                // If any group fails all 500 attempts, the whole plan is dropped and the caller
                // leaves the planet untouched.
                if (!found) return null;
            }
            return result;
        }
        internal static void Apply(PlanetData p) {
            var f = p?.factory; var h = GameMain.history;
            // Acts only on the birth planet, and never on a network client.
            if (f?.veinPool == null || f.hashSystemStatic == null || p.data == null || p.galaxy == null || p.id != p.galaxy.birthPlanetId || h == null || DifficultyNetwork29B.IsClient) return;
            foreach (int type in new[] { 21, 22 }) {
                // The feature key is registered only after the vein type is done, so a skipped or
                // failed type is tried again on a later call.
                int key = FeatureBase + type; if (h.HasFeatureKey(key)) continue; var vein = LDB.veins.Select(type); if (vein == null) continue;
                try {
                    var nodes = WorldResources29B.Active(f.veinPool, f.veinCursor).Where(v => (int)v.type == type).ToArray(); int additional = Math.Max(0, Minimum - nodes.Length); long old = nodes.Sum(v => (long)v.amount);
                    var positions = Plan(p, f, type, additional, n => p.data.QueryHeight(n));
                    if (positions == null) { Debug.LogWarning("ASTRAL34C: no hay espacio seguro para ampliar el mineral " + type + "; no se modifica, se reintentará al cargar."); continue; }
                    // Makes room for every new vein plus one before AddVeinData. Doubling keeps
                    // repeated growth cheap.
                    int required = f.veinCursor + additional + 1; if (f.veinPool.Length < required) f.SetVeinCapacity(Math.Max(required, f.veinPool.Length * 2));
                    // The planet already has Minimum veins, so existing amounts are doubled
                    // instead, clamped to int.MaxValue.
                    if (additional == 0) {
                        foreach (var node in nodes) f.veinPool[node.id].amount = (int)Math.Min(int.MaxValue, node.amount * 2L);
                    } else {
                    // The budget is capped so every share fits in an int, and raised to at least
                    // one unit per new vein. For example, an empty starting amount gives 3,000,000
                    // over 7 veins: 428,572 for the first three and 428,571 for the rest.
                    long budget = Math.Min(AdditionalBudget(old), (long)int.MaxValue * additional); if (budget < additional) budget = additional;
                    // groups is the ceiling of additional / 10, so 23 veins take 3 groups. This
                    // matches Plan, which places groups of at most ten.
                    int first = Math.Max(1, f.veinGroups?.Length ?? 1), groups = (additional + 9) / 10;
                    Array.Resize(ref f.veinGroups, first + groups);
                    for (int i = 0; i < additional; i++) {
                        int group = first + i / 10;
                        f.veinGroups[group].type = (EVeinType)(byte)type;
                        var vd = new VeinData { type = (EVeinType)(byte)type, groupIndex = checked((short)group), pos = positions[i], amount = Share(budget, additional, i), productId = vein.MiningItem, modelIndex = (short)(vein.ModelIndex + i % Math.Max(1, vein.ModelCount)) };
                        f.AddVeinData(vd);
                    }
                    }
                    foreach (int group in WorldResources29B.Active(f.veinPool, f.veinCursor).Where(v => (int)v.type == type).Select(v => (int)v.groupIndex).Distinct()) f.RecalculateVeinGroup(group);
                    // Miners cache vein totals, so they are recomputed after the amounts change in
                    // place.
                    if (additional == 0 && f.factorySystem?.minerPool != null) {
                        var miners = f.factorySystem.minerPool;
                        for (int i = 1; i < Math.Min(f.factorySystem.minerCursor, miners.Length); i++) if (miners[i].id == i && miners[i].veins != null && miners[i].veinCount > 0) { miners[i].GetTotalVeinAmount(f.veinPool); miners[i].GetMinimumVeinAmount(f, f.veinPool); }
                    }
                    // Array.Resize replaced the array, so the planet must point at the new one.
                    p.veinGroups = f.veinGroups; h.RegFeatureKey(key);
                    Debug.Log("ASTRAL34C STARTER | planet=" + p.id + " vein=" + type + " nodes=" + nodes.Length + "->" + WorldResources29B.Active(f.veinPool, f.veinCursor).Count(v => (int)v.type == type) + " amount=" + old + "->" + WorldResources29B.Active(f.veinPool, f.veinCursor).Where(v => (int)v.type == type).Sum(v => (long)v.amount));
                } catch (Exception e) { Debug.LogError("ASTRAL34C starter resource migration: " + e); }
            }
        }
    }
}
