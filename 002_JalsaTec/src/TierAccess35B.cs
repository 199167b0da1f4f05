/*
 * Gates recipes by a minimum machine tier and enforces it through Harmony patches. BaseRequired
 * and Required work out each recipe's tier from its outputs, fixed per-recipe overrides and
 * variant labels. Configure or RebuildMinimum then fill the Minimum table that every check reads,
 * so one of them must run before the patched code sees recipes. Prefixes refuse hand-crafting
 * above tier 1, refuse SetRecipe and stall InternalUpdate on machines whose tier is too low, and
 * blank disallowed rows in the assembler's recipe picker. An assembler component does not hold its
 * factory, so weak tables map its served array, and each factory's sign pool, back to the owning
 * factory and entity; these tables are refilled on Import and on any cache miss.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JalsaTec {
    /// <summary>
    /// Source-native material access: the minimum machine tier is declared per recipe/item and enforced through
    /// MechaForge hand-craft tasks, assembler SetRecipe/InternalUpdate and the recipe picker's list fields.
    /// </summary>
    internal static class TierAccess35B {
        /// <summary>
        /// Extra recipe types: Craft and Component count as assembler work, Alloy and Kiln as
        /// furnace work, and Photon is used only in the check for machine 2317.
        /// </summary>
        const ERecipeType Craft = (ERecipeType)9, Component = (ERecipeType)10, Alloy = (ERecipeType)11, Kiln = (ERecipeType)13, Photon = (ERecipeType)16;
        /// <summary>
        /// Minimum tier indexed by recipe ID. Any ID at or beyond Length is treated as ungated by
        /// every check.
        /// </summary>
        internal static int[] Minimum = new int[16000];
        /// <summary>
        /// Item ID mapped to the minimum tier for recipes that produce that item. BaseRequired
        /// takes the largest value over a recipe's outputs.
        /// </summary>
        static readonly Dictionary<int, int> Outputs = new Dictionary<int, int> { {8364,3},{1302,2},{8263,2},{8376,2},{1105,2},{8362,2},{1106,2},{1118,2},{1303,3},{6502,3},{8365,3},{8371,3},{1113,2},{1107,3},{8366,3},{8375,3},{1206,4},{1126,4},{1304,4},{1305,4},{6503,4},{8363,4},{8369,4},{8280,5},{8281,5},{8286,5},{8291,4},{8293,4},{8294,4},{8295,4},{8296,4},{8297,5},{8377,4},{8357,2},{8368,2},{7705,3},{7706,3},{7707,3} };
        /// <summary>
        /// Entries are keyed weakly by an assembler's served array, so each entry lives only as
        /// long as that array; BeforeUpdate uses them to find the factory and entity.
        /// </summary>
        static readonly ConditionalWeakTable<int[], Binding> Bindings = new ConditionalWeakTable<int[], Binding>();
        /// <summary>
        /// Keyed by a factory's entitySignPool, the array SetRecipe receives as its second
        /// argument, so the patches can recover the factory from it.
        /// </summary>
        static readonly ConditionalWeakTable<SignData[], Binding> Factories = new ConditionalWeakTable<SignData[], Binding>();
        /// <summary>
        /// Serialises each Remove-then-Add pair, because ConditionalWeakTable.Add throws if the key
        /// is already present.
        /// </summary>
        static readonly object CacheLock = new object();
        static readonly FieldInfo PickerProtos = AccessTools.Field(typeof(UIRecipePicker), "protoArray");
        static readonly FieldInfo PickerIcons = AccessTools.Field(typeof(UIRecipePicker), "indexArray");
        static readonly FieldInfo PickerCallback = AccessTools.Field(typeof(UIRecipePicker), "onReturn");
        static readonly FieldInfo WindowFactory = AccessTools.Field(typeof(UIAssemblerWindow), "factory");
        static readonly PropertyInfo WindowId = AccessTools.Property(typeof(UIAssemblerWindow), "assemblerId");
        /// <summary>
        /// Factories entries leave Entity at 0.
        /// </summary>
        sealed class Binding { internal PlanetFactory Factory; internal int Entity; }
        /// <summary>
        /// Starts at 1, rises to 5 for any machine output and to any Outputs value. The fixed ID
        /// lists after the loop then replace that result outright. For example, recipe 9432 returns
        /// 4 even if one of its outputs asks for 5. Null, resultless and retired recipes return 1.
        /// </summary>
        static int BaseRequired(RecipeProto r) {
            if (r == null || r.Results == null || Plugin.RetiredRecipes.Contains(r.ID)) return 1;
            int required = 1;
            foreach (int output in r.Results) {
                if (Cosmic46.IsMachine(output)) required = Math.Max(required, 5);
                if (Outputs.TryGetValue(output, out int value)) required = Math.Max(required, value);
            }
            if (new[] {60,61,62,31,32,33,35,9290,9291,9292,9293}.Contains(r.ID)) return 1;
            if (new[] {709,29,9296,9294,9295,9297}.Contains(r.ID)) return 2;
            if (r.ID == 9368 || r.ID == Plugin.ResonatorAdvanced40 || r.ID == 9330) return 3;
            if (r.ID == 9301) return 2;
            if (r.ID == 9432) return 4;
            return required;
        }
        /// <summary>
        /// Applies only to smelting and assembly types. A label of "N" keeps the base tier. "P"
        /// raises the tier to at least 3, and any other label raises it to at least 2. The tier
        /// then rises to the base tier of every non-retired "N" recipe that shares an output.
        /// Example: a "P" recipe with base 2 whose output an "N" recipe of base 4 also makes ends
        /// at 4.
        /// </summary>
        internal static int Required(RecipeProto r) {
            int required = BaseRequired(r);
            if (r == null || r.Results == null || Plugin.RetiredRecipes.Contains(r.ID) || r.Type != ERecipeType.Smelt && r.Type != ERecipeType.Assemble && r.Type != Craft && r.Type != Component && r.Type != Alloy && r.Type != Kiln) return required;
            string seriesState = RecipeBadges.VariantLabel(r.ID);
            if (seriesState == "N") return required;
            required = Math.Max(required, seriesState == "P" ? 3 : 2);
            // Scans every recipe on each call.
            foreach (RecipeProto member in LDB.recipes.dataArray.Where(n => n != null && !Plugin.RetiredRecipes.Contains(n.ID) && n.Results != null && n.Results.Intersect(r.Results).Any() && RecipeBadges.VariantLabel(n.ID) == "N")) required = Math.Max(required, BaseRequired(member));
            return required;
        }
        /// <summary>
        /// Reallocates Minimum to the highest recipe ID plus one, with at least 16000 slots. It
        /// disables hand-crafting for gated types above tier 1 but leaves descriptions unchanged.
        /// </summary>
        internal static void RebuildMinimum() {
            Minimum = new int[Math.Max(16000, LDB.recipes.dataArray.Max(r => r.ID) + 1)];
            foreach (RecipeProto r in LDB.recipes.dataArray) {
                int required = Required(r); Minimum[r.ID] = required;
                if (required > 1 && (r.Type == ERecipeType.Smelt || r.Type == ERecipeType.Assemble || r.Type == Craft || r.Type == Component || r.Type == Alloy || r.Type == Kiln)) r.Handcraft = false;
            }
        }
        /// <summary>
        /// Does the same as RebuildMinimum and also appends explanatory lines to descriptions. The
        /// Contains checks stop a repeat call from appending a line twice.
        /// </summary>
        internal static void Configure() {
            Minimum = new int[Math.Max(16000, LDB.recipes.dataArray.Max(r => r.ID) + 1)];
            foreach (RecipeProto r in LDB.recipes.dataArray) {
                int required = Required(r); Minimum[r.ID] = required;
                if (required > 1 && (r.Type == ERecipeType.Smelt || r.Type == ERecipeType.Assemble || r.Type == Craft || r.Type == Component || r.Type == Alloy || r.Type == Kiln)) {
                    r.Handcraft = false;
                    // The furnace/assembler wording follows the same type split as
                    // AllowedForMachine.
                    string line = "Astral: requires " + (r.Type == ERecipeType.Smelt || r.Type == Alloy || r.Type == Kiln ? "furnace" : "assembler") + " tier " + required + " or higher.";
                    if (!(r.Description ?? "").Contains(line)) r.Description += "\n" + line;
                }
            }
            foreach (var pair in Outputs) {
                ItemProto item = LDB.items.Select(pair.Key); if (item == null) continue;
                // Collects the distinct Minimum values of every non-retired recipe producing the
                // item, sorted ascending (for example "2 / 3"). It relies on the loop above having
                // filled Minimum first.
                int[] machineTiers = LDB.recipes.dataArray.Where(r => !Plugin.RetiredRecipes.Contains(r.ID) && ((r.Results ?? new int[0]).Contains(pair.Key))).Select(r => Minimum[r.ID]).Distinct().OrderBy(x => x).ToArray();
                string line = "Astral: minimum industrial tier for the normal route: " + pair.Value + ". Available recipe tiers: " + string.Join(" / ", machineTiers) + ".";
                if (!(item.Description ?? "").Contains(line)) item.Description += "\n" + line;
            }
        }
        /// <summary>
        /// Returns the position in the first machine line that contains the proto, plus one. A
        /// result of 0 means the proto is in neither line, and AllowedForMachine treats that as
        /// unrestricted.
        /// </summary>
        internal static int MachineTier(int proto) {
            for (int lineIndex = 0; lineIndex < 2; lineIndex++) { int position = Array.IndexOf(Plugin.MachineLines[lineIndex], proto); if (position >= 0) return position + 1; }
            return 0;
        }
        internal static bool AllowedForMachine(int recipe, int proto) {
            // Machines recognised by Cosmic46 skip the tier table: with no recipe they are
            // allowed, otherwise Supports decides.
            if (Cosmic46.IsMachine(proto)) return recipe <= 0 || Cosmic46.Supports(proto, LDB.recipes.Select(recipe));
            if (recipe > 0 && (proto == 2309 || proto == 2317)) { RecipeProto candidate = LDB.recipes.Select(recipe); return candidate != null && (proto == 2309 ? candidate.Type == ERecipeType.Chemical : (candidate.Type == ERecipeType.Chemical || candidate.Type == ERecipeType.Refine || candidate.Type == Photon)); }
            // No recipe, an out-of-range ID or an untiered machine is allowed. A recipe ID that
            // LDB cannot find is refused.
            int tier = MachineTier(proto); if (recipe <= 0 || recipe >= Minimum.Length || tier == 0) return true;
            RecipeProto r = LDB.recipes.Select(recipe); if (r == null) return false;
            // Machines outside the second line accept only Assemble, Craft and Component recipes.
            // Machines in the second line accept only Smelt, Alloy and Kiln recipes.
            if (Array.IndexOf(Plugin.MachineLines[1], proto) < 0 && r.Type != ERecipeType.Assemble && r.Type != Craft && r.Type != Component) return false;
            if (Array.IndexOf(Plugin.MachineLines[1], proto) >= 0 && r.Type != ERecipeType.Smelt && r.Type != Alloy && r.Type != Kiln) return false;
            // Example: a tier-3 recipe on the machine at index 1 of a line (tier 2) is refused.
            return Minimum[recipe] <= tier;
        }
        /// <summary>
        /// Maps speed to a tier. For example, 45000 gives 3 and 29999 gives 1.
        /// </summary>
        internal static int Tier(int speed) { return speed >= 70000 ? 4 : speed >= 45000 ? 3 : speed >= 30000 ? 2 : 1; }
        /// <summary>
        /// Gates only kinds 18 and 19. Every other case returns true.
        /// </summary>
        internal static bool Allowed(int recipe, int speed, int kind) { return !(recipe > 0 && recipe < Minimum.Length && (kind == 18 || kind == 19) && Minimum[recipe] > Tier(speed)); }
        /// <summary>
        /// Skips factories without pools. It rebinds the sign pool, then each live assembler in
        /// slots 1 up to the smaller of pool length and cursor. Slots are skipped when their id
        /// does not match the index, when served is null, or when the entity is out of range.
        /// </summary>
        internal static void RegisterFactory(PlanetFactory factory) {
            if (factory?.factorySystem?.assemblerPool == null || factory.entityPool == null) return;
            lock (CacheLock) {
                // Remove comes before Add so that a stale binding is replaced rather than making
                // Add throw.
                if (factory.entitySignPool != null) { Factories.Remove(factory.entitySignPool); Factories.Add(factory.entitySignPool, new Binding { Factory = factory }); }
                AssemblerComponent[] pool = factory.factorySystem.assemblerPool;
                for (int i = 1; i < Math.Min(pool.Length, factory.factorySystem.assemblerCursor); i++) {
                    int entity = pool[i].entityId;
                    if (pool[i].id != i || pool[i].served == null || entity <= 0 || entity >= factory.entityPool.Length) continue;
                    Bindings.Remove(pool[i].served); Bindings.Add(pool[i].served, new Binding { Factory = factory, Entity = entity });
                }
            }
        }
        internal static void RegisterAll() {
            PlanetFactory[] factories = GameMain.data?.factories; if (factories != null) foreach (PlanetFactory factory in factories) RegisterFactory(factory);
        }
        /// <summary>
        /// Looks in the cache first. On a miss it rescans every factory once and returns null if
        /// the pool is still unknown.
        /// </summary>
        static PlanetFactory Resolve(SignData[] signs) {
            if (signs == null) return null; Binding binding;
            if (Factories.TryGetValue(signs, out binding)) return binding.Factory;
            RegisterAll(); return Factories.TryGetValue(signs, out binding) ? binding.Factory : null;
        }
        /// <summary>
        /// Returns 0 when the entity is out of range or its slot id no longer matches. Proto 0 is
        /// then treated as an untiered machine.
        /// </summary>
        static int Proto(PlanetFactory factory, int entity) { return factory?.entityPool == null || entity <= 0 || entity >= factory.entityPool.Length || factory.entityPool[entity].id != entity ? 0 : factory.entityPool[entity].protoId; }
        /// <summary>
        /// Returning false with __result false skips TryAddTask and refuses hand-crafting any
        /// recipe whose Minimum exceeds 1. Out-of-range IDs let the original run.
        /// </summary>
        static bool BeforeHand(int __0, ref bool __result) {
            if (__0 <= 0 || __0 >= Minimum.Length || Minimum[__0] <= 1) return true;
            __result = false;
            return false;
        }
        static bool BeforeHandNested(RecipeProto __0, ref bool __result) {
            if (__0 == null || __0.ID <= 0 || __0.ID >= Minimum.Length || Minimum[__0.ID] <= 1) return true;
            __result = false;
            return false;
        }
        /// <summary>
        /// A false return stops SetRecipe from running. __1 is the sign pool used to resolve the
        /// factory.
        /// </summary>
        static bool BeforeSet(ref AssemblerComponent __instance, int __0, SignData[] __1) { return AllowedForMachine(__0, Proto(Resolve(__1), __instance.entityId)); }
        /// <summary>
        /// Binds the component's current served array after SetRecipe so BeforeUpdate can find it
        /// without a rescan.
        /// </summary>
        static void AfterSet(ref AssemblerComponent __instance, SignData[] __1) {
            PlanetFactory factory = Resolve(__1);
            if (factory == null || __instance.served == null) return;
            lock (CacheLock) { Bindings.Remove(__instance.served); Bindings.Add(__instance.served, new Binding { Factory = factory, Entity = __instance.entityId }); }
        }
        /// <summary>
        /// An idle component, or one with a null served array, runs normally. So does one still
        /// unbound after a full rescan. A disallowed recipe clears replicating and returns 0 on
        /// every tick while it stays set.
        /// </summary>
        static bool BeforeUpdate(ref AssemblerComponent __instance, ref uint __result) {
            if (__instance.recipeId <= 0 || __instance.served == null) return true;
            Binding binding;
            if (!Bindings.TryGetValue(__instance.served, out binding)) { RegisterAll(); if (!Bindings.TryGetValue(__instance.served, out binding)) return true; }
            if (AllowedForMachine(__instance.recipeId, Proto(binding.Factory, binding.Entity))) return true;
            __instance.replicating = false; __result = 0U; return false;
        }
        /// <summary>
        /// Acts only when the picker's callback target is an assembler window. It reads that
        /// window's factory and assembler id, then nulls the rows and zeroes the icons of
        /// disallowed recipes in place, before SetBufferData runs.
        /// </summary>
        static void Filter(UIRecipePicker __instance) {
            Delegate callback = PickerCallback.GetValue(__instance) as Delegate;
            UIAssemblerWindow window = callback?.Target as UIAssemblerWindow;
            if (window == null) return;
            PlanetFactory factory = WindowFactory.GetValue(window) as PlanetFactory; int assembler = (int)WindowId.GetValue(window, null);
            if (factory?.factorySystem?.assemblerPool == null || assembler <= 0 || assembler >= factory.factorySystem.assemblerPool.Length) return;
            int proto = Proto(factory, factory.factorySystem.assemblerPool[assembler].entityId);
            RecipeProto[] rows = PickerProtos.GetValue(__instance) as RecipeProto[]; uint[] icons = PickerIcons.GetValue(__instance) as uint[];
            if (rows == null || icons == null) return;
            for (int i = 0; i < Math.Min(rows.Length, icons.Length); i++) if (rows[i] != null && !AllowedForMachine(rows[i].ID, proto)) { rows[i] = null; icons[i] = 0U; }
        }
        /// <summary>
        /// Adds prefixes on both hand-craft entry points, on SetRecipe (plus a postfix), on
        /// InternalUpdate and on the picker. A postfix on Import registers factories as they load.
        /// </summary>
        internal static void Install(Harmony h) {
            h.Patch(AccessTools.Method(typeof(MechaForge), "TryAddTask"), new HarmonyMethod(typeof(TierAccess35B), "BeforeHand"), null);
            h.Patch(AccessTools.Method(typeof(MechaForge), "TryAddTaskIterate"), new HarmonyMethod(typeof(TierAccess35B), "BeforeHandNested"), null);
            h.Patch(AccessTools.Method(typeof(AssemblerComponent), "SetRecipe"), new HarmonyMethod(typeof(TierAccess35B), "BeforeSet"), new HarmonyMethod(typeof(TierAccess35B), "AfterSet"), null);
            h.Patch(AccessTools.Method(typeof(AssemblerComponent), "InternalUpdate"), new HarmonyMethod(typeof(TierAccess35B), "BeforeUpdate"), null);
            h.Patch(AccessTools.Method(typeof(UIRecipePicker), "SetBufferData"), new HarmonyMethod(typeof(TierAccess35B), "Filter"), null);
            h.Patch(AccessTools.Method(typeof(PlanetFactory), "Import"), null, new HarmonyMethod(typeof(TierAccess35B), "Imported"), null);
        }
        static void Imported(PlanetFactory __instance) { RegisterFactory(__instance); }
    }
}
