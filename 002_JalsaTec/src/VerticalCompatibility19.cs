/*
 * Extends the AssemblerVerticalConstruction plugin's stacking settings to this mod's assembler
 * families by editing its static ModelSettingDict through reflection. For each family, the
 * template's alternative IDs and the family's own IDs are merged, and every member gets its own
 * cloned setting listing the whole set. A first pass builds and validates all clones. A second
 * pass writes them into the dictionary and onto each item's PrefabDesc, so a validation exception
 * leaves both untouched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace JalsaTec
{
    /// <summary>
    /// Applies the installed AVC engine to the mod's assembler families.
    /// The external DLL is not recompiled or replaced.
    /// </summary>
    internal static class VerticalCompatibility19
    {
        // Assembler families that stack together; the first ID of each is the AVC template.
        private static readonly int[][] Families = new[]
        {
            new[] { 2303, 8269, 2304, 8270, 2305 }, new[] { 2302, 8253, 2315, 8271, 8272 },
            new[] { 2308, 8284 }, new[] { 2310, 8285 },
        };
        /// <summary>
        /// BepInEx GUID used to find the plugin in Chainloader.PluginInfos. Without it,
        /// TryConfigure does nothing.
        /// </summary>
        private const string Guid = "lltcggie.DSP.plugin.AssemblerVerticalConstruction";
        /// <summary>
        /// Includes NonPublic because the settings fields and MemberwiseClone are not public.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Every failure, including a missing template or field, is reported through warning and
        /// not rethrown.
        /// </summary>
        internal static void TryConfigure(Action<string> info, Action<string> warning)
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo avc)) return;
            try
            {
                int configured = Configure(avc.Instance.GetType().Assembly,
                    id => LDB.items.Select(id)?.prefabDesc);
                info("JOSE19 VERTICAL READY | AVC=" + avc.Metadata.Version + " | edificios configurados=" + configured + " | sin modificar la DLL externa");
            }
            catch (Exception ex) { warning("JOSE19 VERTICAL NO APLICADO | " + ex); }
        }

        /// <summary>
        /// Throws with type and field name, so a changed plugin layout stops configuration before
        /// anything is written.
        /// </summary>
        private static FieldInfo Field(Type type, string name)
        {
            var f = type.GetField(name, Flags);
            if (f == null) throw new InvalidOperationException("AVC: falta campo " + type.Name + "." + name);
            return f;
        }

        private static object CloneSetting(object source)
        {
            // The exported ID lists must not alias another family template, otherwise
            // adding one building would mutate several settings.
            object clone = typeof(object).GetMethod("MemberwiseClone", Flags).Invoke(source, null);
            foreach (FieldInfo f in source.GetType().GetFields(Flags).Where(f => !f.IsStatic && !f.IsInitOnly))
            {
                object value = f.GetValue(source);
                // Array.Clone and the rebuilt list copy only the containers; the elements are
                // shared. The list needs a parameterless constructor on its runtime type.
                if (value is Array values) f.SetValue(clone, values.Clone());
                else if (value is IList) { var list = (IList)Activator.CreateInstance(value.GetType()); foreach (var item in (IList)value) list.Add(item); f.SetValue(clone, list); }
            }
            return clone;
        }

        internal static int Configure(Assembly assembly, Func<int, PrefabDesc> getDesc)
        {
            Type patches = assembly.GetType("AssemblerVerticalConstruction.AssemblerPatches", true);
            IDictionary dict = (IDictionary)Field(patches, "ModelSettingDict").GetValue(null);
            var prepared = new List<Tuple<int, object, PrefabDesc>>();
            foreach (var family in Families)
            {
                // Each family's first ID must already have a setting, which serves as the
                // template.
                if (!dict.Contains(family[0])) throw new InvalidOperationException("AVC: falta plantilla " + family[0]);
                object source = dict[family[0]];
                Type st = source.GetType();
                FieldInfo ids = Field(st, "multiLevelAlternativeIds"), turns = Field(st, "multiLevelAlternativeYawTransposes"),
                    lap = Field(st, "lapJoint"), ports = Field(st, "multiLevelAllowPortsOrSlots"), counts = Field(st, "multiLevelMaxBuildCount");
                if (((int[])counts.GetValue(source)).Length < 7) throw new InvalidOperationException("AVC: tabla de alturas incompatible");
                // Template IDs come first, then new family IDs. Duplicates, retired items and
                // items without a PrefabDesc are dropped; e.g. template [2308] with family {2308,
                // 8284} gives [2308, 8284].
                int[] set = ((IEnumerable<int>)ids.GetValue(source)).Concat(family).Distinct()
                    .Where(id => !Plugin.RetiredItems.Contains(id) && getDesc(id) != null).ToArray();
                foreach (int id in set)
                {
                    PrefabDesc desc = getDesc(id);
                    if (!desc.isAssembler) throw new InvalidOperationException("JOSE: edificio no ensamblador " + id);
                    // A building with its own entry keeps its other fields, and the rest copy the
                    // template.
                    object setting = dict.Contains(id) ? dict[id] : source;
                    var cloned = CloneSetting(setting);
                    // lapJoint always comes from the family template, not the building's own
                    // setting. Yaw transposes are all false, one per ID.
                    ids.SetValue(cloned, set.ToList()); turns.SetValue(cloned, set.Select(_ => false).ToList()); lap.SetValue(cloned, (Vector3)lap.GetValue(source));
                    // Only 8253 stacks with a taller joint, e.g. y 4 becomes 5.
                    if (id == 8253) { Vector3 tallerLap = (Vector3)lap.GetValue(source); tallerLap.y *= 1.25f; lap.SetValue(cloned, tallerLap); }
                    _ = ports.GetValue(cloned);
                    prepared.Add(Tuple.Create(id, cloned, desc));
                }
            }
            foreach (var p in prepared)
            {
                int id = p.Item1; object setting = p.Item2; PrefabDesc desc = p.Item3; Type st = setting.GetType();
                // Each PrefabDesc lists every family member except itself.
                int[] others = ((IEnumerable<int>)Field(st, "multiLevelAlternativeIds").GetValue(setting)).Where(other => other != id).ToArray();
                dict[id] = setting; desc.multiLevel = true;
                desc.multiLevelAllowPortsOrSlots = (bool)Field(st, "multiLevelAllowPortsOrSlots").GetValue(setting);
                desc.lapJoint = (Vector3)Field(st, "lapJoint").GetValue(setting);
                desc.multiLevelAlternativeIds = others; desc.multiLevelAlternativeYawTransposes = others.Select(_ => false).ToArray();
            }
            // Counts configured buildings across all families.
            return prepared.Count;
        }
    }
}
