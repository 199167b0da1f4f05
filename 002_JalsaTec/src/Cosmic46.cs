/*
 * Gathers game-data edits and Harmony patches for a BepInEx plugin. Cosmic46 limits five machine
 * items to certain recipe types and tiers, appends two-language descriptions and rewires some
 * recipe items and results. Belt15_35B rewrites the IL of CargoPath.Update and changes one item
 * tooltip. PolicyHooks blocks retired recipes, hides retired tech-tree nodes and resyncs component
 * stats after an entity upgrade. The DataContract classes lay out a serialized tech-tree edit
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using CommonAPI;
using CommonAPI.Patches;
using CommonAPI.Systems;
using CommonAPI.Systems.ModLocalization;
using crecheng.DSPModSave;
using HarmonyLib;
using NebulaAPI;
using UnityEngine;
using UnityEngine.UI;
using xiaoye97;

namespace JalsaTec {
    internal static class Cosmic46 {
        /// <summary>
        /// IsMachine does a linear search of this array, so these five ids are the only machines it
        /// accepts.
        /// </summary>
        internal static readonly int[] Machines = { 6257, 6258, 6259, 6260, 6265 };
        /// <summary>
        /// Each value is an English line followed by a Chinese line; Apply uses index 0 as the text
        /// and its localization key.
        /// </summary>
        private static readonly Dictionary<int,string[]> Descriptions = new Dictionary<int,string[]>{
            {6257,new[]{"Final assembly plant: all assembly recipes through tier V. Production speed: 30x.","终局装配厂：支持最高 V 级的全部装配配方，生产速度为 30 倍。"}},
            {6258,new[]{"Final furnace: all smelting recipes through tier V. Production speed: 30x.","终局熔炉：支持最高 V 级的全部冶炼配方，生产速度为 30 倍。"}},
            {6259,new[]{"Final chemical plant: all chemical, refining and polymer recipes. Production speed: 30x.","终局化工厂：支持全部化工、精炼和高分子化工配方，生产速度为 30 倍。"}},
            {6260,new[]{"Final precision plant: all high-precision assembly recipes through tier V. Production speed: 30x.","终局精密加工厂：支持最高 V 级的全部高精度加工配方，生产速度为 30 倍。"}},
            {6265,new[]{"Final particle accelerator: all particle recipes. Production speed: 30x.","终局粒子加速器：支持全部粒子配方，生产速度为 30 倍。"}}
        };
        internal static bool IsMachine(int id) { return Array.IndexOf(Machines,id)>=0; }
        /// <summary>
        /// A null recipe gives false. Each machine id maps to a set of numeric recipe-type codes,
        /// and any id outside the five fails at the last branch. A recipe must also need tier 5 or
        /// lower, so id 6257 with type 9 passes at tier 3 and fails at tier 6.
        /// </summary>
        internal static bool Supports(int id,RecipeProto recipe) {
            if(recipe==null) return false;
            int t=(int)recipe.Type;
            bool ok=id==6257 ? t==4 || t==9 || t==10 :
                id==6258 ? t==1 || t==11 || t==13 :
                id==6259 ? t==2 || t==3 || t==16 :
                id==6260 ? t==10 :
                id==6265 && t==5;
            return ok && TierAccess35B.Required(recipe)<=5;
        }
        /// <summary>
        /// Swaps every occurrence of item id `before` in the recipe's Items with `after`; an
        /// unknown recipe or a null Items array is skipped without error.
        /// </summary>
        static void ReplaceMachine(int recipe,int before,int after) { var r=LDB.recipes.Select(recipe); if(r==null || r.Items==null) return; for(int i=0;i<r.Items.Length;i++) if(r.Items[i]==before) r.Items[i]=after; }
        internal static void Apply() {
            ReplaceMachine(416,2304,2305); ReplaceMachine(542,2315,8272); ReplaceMachine(417,2310,8285);
            foreach(var e in Descriptions) {
                var it=LDB.items.Select(e.Key); if(it==null) continue;
                // Registers the English line under itself, with the Chinese line in the third
                // slot.
                string text=e.Value[0]; AstralLocalization.Register(text,text,e.Value[1],text);
                // The Contains check keeps a second Apply from appending the same line again.
                if(!(it.Description ?? "").Contains(text)) it.Description=it.Description+"\n"+text;
                // The merged description becomes a key that maps to itself in all four slots, so
                // it shows unchanged whatever the language.
                AstralLocalization.Register(it.Description,it.Description,it.Description,it.Description);
                it.RefreshTranslation();
            }
            // Selects recipes with the single input 9500 and a single result of 2003 or 8274;
            // including 8274 lets a rerun rebind recipes that were already converted.
            var rows=LDB.recipes.dataArray.Where(r=>r!=null && r.Items!=null && r.Items.Length==1 && r.Items[0]==9500 && r.Results!=null && r.Results.Length==1 && (r.Results[0]==2003 || r.Results[0]==8274));
            // ToArray takes a snapshot first, because the filter reads Results[0], which the loop
            // then overwrites.
            foreach(var row in rows.ToArray()) { row.Results[0]=8274; RebindFastConversion(row.ID); }
            // These caches hold recipe-derived data, so they are rebuilt after the edits above.
            RecipeBadges.Invalidate(); TierAccess35B.RebuildMinimum(); MachineRecipeTip42.Invalidate();
        }
        /// <summary>
        /// Finds the type by name in every loaded assembly, so a missing type or field only skips
        /// the mapping step. A 2003 entry is removed only when it points at this recipe. The cached
        /// recipe lists of both items are then cleared and rebuilt through the non-public
        /// FindRecipes.
        /// </summary>
        static void RebindFastConversion(int recipe) {
            Type t=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetType("ProjectGenesis.Compatibility.MoreMegaStructure",false)).FirstOrDefault(x=>x!=null);
            FieldInfo f=t==null?null:t.GetField("FastAssembleItems",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic);
            IDictionary<int,int> mapping=f==null?null:f.GetValue(null) as IDictionary<int,int>;
            if(mapping!=null) { int old; if(mapping.TryGetValue(2003,out old) && old==recipe) mapping.Remove(2003); mapping[8274]=recipe; }
            foreach(int itemId in new[]{2003,8274}) {
                var item=LDB.items.Select(itemId); if(item==null) continue;
                item.recipes=null; typeof(ItemProto).GetMethod("FindRecipes",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance).Invoke(item,null);
            }
        }
    }
    internal static class Belt15_35B {
        /// <summary>
        /// Only a speed value of 2 changes, to 3; for example 1 stays 1.
        /// </summary>
        internal static int Step(int speed) { return speed==2 ? 3 : speed; }
        /// <summary>
        /// Caps the requested count at the room left before updateEnd, never below zero: requested
        /// 10, updateEnd 50, chunkStart 45 gives 5, and chunkStart 60 gives 0.
        /// </summary>
        internal static int ScanWindow(int requested,int updateEnd,int chunkStart) { return Math.Min(requested,Math.Max(0,updateEnd-chunkStart)); }
        /// <summary>
        /// Matches ldloc and ldloc.s by LocalBuilder index or, failing that, by a raw numeric
        /// operand.
        /// </summary>
        static bool Local(CodeInstruction c,int index) { if(c.opcode!=OpCodes.Ldloc_S && c.opcode!=OpCodes.Ldloc) return false; var b=c.operand as LocalBuilder; return b!=null ? b.LocalIndex==index : Convert.ToInt32(c.operand)==index; }
        internal static IEnumerable<CodeInstruction> Movement(IEnumerable<CodeInstruction> source) {
            var code=source.ToList(); int changed=0,bounded=0;
            // A first pass counts the compare of local 20 against local 14 minus local 15. Any
            // count other than one throws, so an unknown layout fails the patch instead of being
            // half-rewritten.
            for(int i=3;i+1<code.Count;i++) if(code[i].opcode==OpCodes.Sub && Local(code[i-3],20) && Local(code[i-2],14) && Local(code[i-1],15) && (code[i+1].opcode==OpCodes.Blt_S || code[i+1].opcode==OpCodes.Blt)) bounded++;
            if(bounded!=1) throw new InvalidOperationException("Astral 1.0.0: unsupported CargoPath scan layout ("+bounded+")");
            for(int i=0;i<code.Count;i++) {
                yield return code[i];
                // A speed read is an ldelem.i4 whose index is either something plus 2 or the
                // constant 2 on a field named chunks. The Step call that follows takes the loaded
                // value and leaves its mapped value on the stack.
                bool speed=code[i].opcode==OpCodes.Ldelem_I4 && ((i>=2 && code[i-1].opcode==OpCodes.Add && code[i-2].opcode==OpCodes.Ldc_I4_2) || (i>=2 && code[i-1].opcode==OpCodes.Ldc_I4_2 && code[i-2].operand is FieldInfo && ((FieldInfo)code[i-2].operand).Name=="chunks"));
                if(speed) { changed++; yield return new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(Belt15_35B),nameof(Step))); }
                // After the sub, the stack holds local 20 and (local 14 − local 15). Loading
                // locals 10 and 13 and calling ScanWindow clamps that difference, so the branch
                // compares local 20 against the bounded window.
                if(i>=3 && i+1<code.Count && code[i].opcode==OpCodes.Sub && Local(code[i-3],20) && Local(code[i-2],14) && Local(code[i-1],15) && (code[i+1].opcode==OpCodes.Blt_S || code[i+1].opcode==OpCodes.Blt)) {
                    yield return new CodeInstruction(OpCodes.Ldloc_S,(byte)10);
                    yield return new CodeInstruction(OpCodes.Ldloc_S,(byte)13);
                    yield return new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(Belt15_35B),nameof(ScanWindow)));
                }
            }
            // Because this is an iterator, the check runs only after Harmony has read every
            // instruction; exactly three speed reads must have been wrapped.
            if(changed!=3) throw new InvalidOperationException("Astral: expected 3 native cargo speed reads, got "+changed);
        }
        /// <summary>
        /// A postfix: for item 2001, a description field equal to 15 at the requested index has its
        /// text replaced by "15/s".
        /// </summary>
        static void Tooltip(ItemProto __instance,int __0,ref string __result) { if(__instance.ID==2001 && __instance.DescFields!=null && __0>=0 && __0<__instance.DescFields.Length && __instance.DescFields[__0]==15) __result="15/s"; }
        internal static void Install(Harmony h) {
            h.Patch(AccessTools.Method(typeof(CargoPath),"Update"),null,null,new HarmonyMethod(typeof(Belt15_35B),nameof(Movement)),null);
            h.Patch(AccessTools.Method(typeof(ItemProto),"GetPropValue"),null,new HarmonyMethod(typeof(Belt15_35B),nameof(Tooltip)),null);
        }
    }
    internal static class PolicyHooks {
        internal static void Install(Harmony h) {
            h.Patch(AccessTools.Method(typeof(GameHistoryData),"RecipeUnlocked"),new HarmonyMethod(typeof(PolicyHooks),nameof(RecipeAllowed)),null,null,null,null);
            // Each method is patched only if it exists. Priority.Last runs the hider after other
            // postfixes, so nodes they show stay hidden.
            foreach(string name in new[]{"OnPageChanged","_OnOpen","OnTechUnlocked"}) { MethodInfo m=AccessTools.Method(typeof(UITechTree),name); if(m!=null) h.Patch(m,null,new HarmonyMethod(typeof(PolicyHooks),nameof(HideMilitary)){priority=Priority.Last},null,null,null); }
            h.Patch(AccessTools.Method(typeof(PlanetFactory),nameof(PlanetFactory.UpgradeEntityWithComponents)),null,new HarmonyMethod(typeof(PolicyHooks),nameof(AfterUpgrade)),null,null);
        }
        /// <summary>
        /// A prefix: returning false skips the original method and forces false for recipes in
        /// RetiredRecipes; any other recipe runs the original.
        /// </summary>
        static bool RecipeAllowed(int __0,ref bool __result) { if(!Plugin.RetiredRecipes.Contains(__0)) return true; __result=false; return false; }
        /// <summary>
        /// Every instruction that loads the constant 120 is rewritten to load 160; all other
        /// instructions pass through unchanged.
        /// </summary>
        internal static IEnumerable<CodeInstruction> ExpandArrays(IEnumerable<CodeInstruction> instructions) { foreach(var i in instructions) { if(i.LoadsConstant(120L)) { i.opcode=OpCodes.Ldc_I4; i.operand=160; } yield return i; } }
        static void HideMilitary(UITechTree __instance) {
            // Hides the node of every retired tech and the third page button, each time the tree
            // opens, changes page or unlocks a tech.
            var nodes=AccessTools.Field(typeof(UITechTree),"nodes").GetValue(__instance) as Dictionary<int,UITechNode>; if(nodes!=null) foreach(var item in nodes) if(Plugin.RetiredTechs.Contains(item.Key)) item.Value.gameObject.SetActive(false);
            var button=AccessTools.Field(typeof(UITechTree),"pageBtn3").GetValue(__instance) as UIButton; if(button!=null) button.gameObject.SetActive(false);
        }
        static void AfterUpgrade(PlanetFactory __instance,int __0,ItemProto __1) {
            // Returns early unless the entity index is in range and still live (its id equals its
            // slot) and the factory system exists.
            if(__instance==null || __instance.entityPool==null || __1==null || __1.prefabDesc==null || __0<=0 || __0>=__instance.entityPool.Length || __instance.entityPool[__0].id!=__0 || __instance.factorySystem==null) return;
            int assembler=__instance.entityPool[__0].assemblerId;
            // Copies the new prefab's assembler speed only for the listed upgrade items and for
            // items in either machine line.
            if(assembler>0 && (__1.ID==8284 || __1.ID==8285 || __1.ID==2317 || Array.IndexOf(Plugin.MachineLines[0],__1.ID)>=0 || Array.IndexOf(Plugin.MachineLines[1],__1.ID)>=0)) __instance.factorySystem.assemblerPool[assembler].speed=__1.prefabDesc.assemblerSpeed;
            int miner=__instance.entityPool[__0].minerId; if(miner>0 && (__1.ID==8283 || __1.ID==2307)) __instance.factorySystem.minerPool[miner].period=__1.prefabDesc.minerPeriod;
            Industry35B.RefreshHealth(__instance,__0);
            int consumer=__instance.entityPool[__0].powerConId;
            // The consumer index is bounds-checked before the work and idle energy are copied from
            // the new prefab.
            if(consumer>0 && __instance.powerSystem!=null && consumer<__instance.powerSystem.consumerPool.Length) { var d=__1.prefabDesc; __instance.powerSystem.consumerPool[consumer].workEnergyPerTick=d.workEnergyPerTick; __instance.powerSystem.consumerPool[consumer].idleEnergyPerTick=d.idleEnergyPerTick; }
        }
    }
    /// <summary>
    /// The initializers give an empty file with schema 1 and empty arrays.
    /// </summary>
    [DataContract] internal class TreeFile { [DataMember] public int schema=1; [DataMember] public TechEdit[] technologies=new TechEdit[0]; [DataMember] public int[] modifiedIds=new int[0]; [DataMember] public NamedId[] items=new NamedId[0]; [DataMember] public NamedId[] recipes=new NamedId[0]; }
    [DataContract] internal class NamedId { [DataMember] public int id; [DataMember] public string name; }
    /// <summary>
    /// One tech-tree change: position, texts, flags for new, hidden, advanced and which parts were
    /// edited, plus parallel arrays of parents, items, points and unlocks.
    /// </summary>
    [DataContract] internal class TechEdit { [DataMember] public int id; [DataMember] public string name; [DataMember] public string description; [DataMember] public float x; [DataMember] public float y; [DataMember] public bool isNew; [DataMember] public bool hidden; [DataMember] public bool advanced; [DataMember] public bool parentsEdited; [DataMember] public bool rewardsEdited; [DataMember] public long hashes; [DataMember] public int[] parents=new int[0]; [DataMember] public int[] items=new int[0]; [DataMember] public int[] points=new int[0]; [DataMember] public int[] unlocks=new int[0]; }
}
