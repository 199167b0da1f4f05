/*
 * Lets storage grids hold more than an item's stack size without AddItem treating the excess as
 * negative space. Track flags a storage whose grids exceed their item's stack size; Changed, after
 * each storage change, resizes flagged grids and re-checks the flag. The transpiler rewrites each
 * AddItem overload so the capacity it subtracts the count from comes from Capacity. Storages are
 * kept in a ConditionalWeakTable, so tracking does not keep them alive.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace JalsaTec
{
    internal static class SafeStackLimits43
    {
        private static readonly ConditionalWeakTable<StorageComponent, State> Tracked = new ConditionalWeakTable<StorageComponent, State>();
        private sealed class State { internal bool overflow; }

        internal static void Install(Harmony h)
        {
            // Patches every public AddItem overload with four or more parameters.
            foreach (MethodInfo m in typeof(StorageComponent).GetMethods().Where(m => m.Name.StartsWith("AddItem", StringComparison.Ordinal) && m.GetParameters().Length >= 4))
                h.Patch(m, transpiler: new HarmonyMethod(typeof(SafeStackLimits43), "Capacities"));
            h.Patch(AccessTools.Method(typeof(StorageComponent), "NotifyStorageChange"),
                postfix: new HarmonyMethod(typeof(SafeStackLimits43), "Changed"));
        }
        internal static void Track(StorageComponent s)
        {
            // The proto's StackSize is the limit, or the grid's own stackSize when the proto is
            // missing.
            if (s?.grids != null) Tracked.GetOrCreateValue(s).overflow = s.grids.Any(g => g.itemId > 0 && g.count > (LDB.items.Select(g.itemId)?.StackSize ?? g.stackSize));
        }
        private static void Changed(StorageComponent __instance)
        {
            State state;
            if (!Tracked.TryGetValue(__instance, out state) || !state.overflow) return;
            // Each used grid gets stackSize max(1, default, count): default 100 with count 150
            // gives 150, and after the count drops to 80 it returns to 100.
            for (int i = 0; i < __instance.grids.Length; i++) { var g = __instance.grids[i]; if (g.itemId <= 0) continue; int def = LDB.items.Select(g.itemId)?.StackSize ?? g.stackSize; __instance.grids[i].stackSize = Math.Max(Math.Max(1, def), g.count); }
            // Re-checking clears the flag once no grid exceeds its default, so later changes
            // return early.
            Track(__instance);
        }
        /// <summary>
        /// Empty grids use their filter item's stack size, and the result is never below the
        /// current count, so free space never goes negative.
        /// </summary>
        internal static int Capacity(StorageComponent s, int index) { var g = s.grids[index]; int def = LDB.items.Select(g.itemId > 0 ? g.itemId : g.filter)?.StackSize ?? g.stackSize; return Math.Max(Math.Max(1, def), g.count); }
        /// <summary>
        /// Turns a local load into the store for the same local, using the short forms for locals 0
        /// to 3.
        /// </summary>
        private static CodeInstruction Store(CodeInstruction load)
        {
            if (load.opcode == OpCodes.Ldloc_0) return new CodeInstruction(OpCodes.Stloc_0);
            if (load.opcode == OpCodes.Ldloc_1) return new CodeInstruction(OpCodes.Stloc_1);
            if (load.opcode == OpCodes.Ldloc_2) return new CodeInstruction(OpCodes.Stloc_2);
            if (load.opcode == OpCodes.Ldloc_3) return new CodeInstruction(OpCodes.Stloc_3);
            return new CodeInstruction(OpCodes.Stloc, load.operand);
        }
        internal static IEnumerable<CodeInstruction> Capacities(IEnumerable<CodeInstruction> source)
        {
            var code = source.ToList();
            for (int i = 0; i + 6 < code.Count; i++)
            {
                // Matches the sequence that loads a local and subtracts grids[index].count from
                // it.
                if (!code[i].IsLdloc(null) || code[i + 1].opcode != OpCodes.Ldarg_0 || !code[i + 2].LoadsField(AccessTools.Field(typeof(StorageComponent), "grids")) ||
                    !code[i + 3].IsLdloc(null) || code[i + 4].opcode != OpCodes.Ldelema || !(code[i + 5].operand is FieldInfo f) ||
                    f.Name != "count" || f.DeclaringType != typeof(StorageComponent.GRID) || code[i + 6].opcode != OpCodes.Sub) continue;
                // Before that load, inserts code storing Capacity(this, index) into the same
                // local, so the subtraction uses the safe capacity.
                var injected = new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(code[i + 3].opcode, code[i + 3].operand), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SafeStackLimits43), "Capacity")), Store(code[i]) };
                // Labels move to the first inserted instruction so jumps to the original load also
                // run the inserted code.
                injected[0].labels.AddRange(code[i].labels); code[i].labels.Clear();
                // Skips the four inserted and seven matched instructions.
                code.InsertRange(i, injected); i += injected.Length + 6;
            }
            return code;
        }
    }
}
