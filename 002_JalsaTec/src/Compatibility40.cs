/*
 * Holds Harmony patches and helpers that adapt native lab, assembler, statistics and star-detail
 * code to extra matrix and item ids. Lab matrix effects get their cube and flag arrays grown once
 * per instance, with the new cubes tinted through per-renderer property blocks. Assembler imports
 * are peeked before the native read. Afterwards, inputs and outputs are remapped to the current
 * recipe order, and any unmatched stock is queued as refunds; these refunds are delivered to the
 * player's package in a throttled loop and persisted through Export/Import. Statistics relation
 * tables are rebuilt lazily whenever a shared revision counter moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using MellatiaLocalization;
using UnityEngine;

namespace JalsaTec
{
    /// <summary>Expose matrix inputs on labs without recolouring native matrix warping.</summary>
    internal static class MatrixVisuals42
    {
        /// <summary>
        /// Keyed by matrix item id. PrepareEffect uses white for any id missing here, and feeds the
        /// same colour to _Color and _TintColor and at 0.4 strength to _EmissionColor.
        /// </summary>
        internal static readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>{
            {6278,new Color(1f,.40f,.10f)},{6279,new Color(1f,.20f,.65f)},{6280,new Color(.80f,.70f,1f)},
            {8252,new Color(.45f,.85f,1f)},{8267,new Color(.90f,.75f,.15f)},{8268,new Color(.10f,1f,.40f)},
            {8282,new Color(1f,.50f,.15f)},{8298,new Color(.80f,.86f,.95f)},{8299,new Color(1f,.15f,.12f)},
            {8370,new Color(.15f,.95f,.60f)}
        };
        /// <summary>
        /// Private bool array read and written by reflection. PrepareEffect resizes it in step with
        /// techCubes so both arrays keep one slot per matrix id.
        /// </summary>
        private static readonly FieldInfo Flags=AccessTools.Field(typeof(LabMatrixEffect),"techMatUse");
        /// <summary>
        /// Attaches a flag to each effect instance without keeping that instance alive, so cube
        /// cloning happens once per effect.
        /// </summary>
        private static readonly ConditionalWeakTable<LabMatrixEffect,State> States=new ConditionalWeakTable<LabMatrixEffect,State>();
        private sealed class State{internal bool extended;}
        /// <summary>
        /// Always passes enabled=true, so only the id and a null descriptor can stop the glow.
        /// </summary>
        internal static void Descriptor(int id,IconToolNew.IconDesc desc)
        {
            TrySubtleGlow(id,desc,true);
        }
        internal static void TrySubtleGlow(int id,IconToolNew.IconDesc desc,bool enabled)
        {
            // Use a readable low-intensity glow on the extended matrix icons.
            if(!enabled||desc==null||!Plugin.ExtendedMatrices.Contains(id)) return;
            // Example: face colour (1, .40, .10) gives faceEmission (.015, .006, .0015, 0);
            // Clamp01 keeps channels above 1 from brightening the glow further.
            Color face=desc.faceColor;
            Color side=desc.sideColor;
            desc.faceEmission=new Color(Mathf.Clamp01(face.r)*.015f,Mathf.Clamp01(face.g)*.015f,Mathf.Clamp01(face.b)*.015f,0f);
            desc.sideEmission=new Color(Mathf.Clamp01(side.r)*.008f,Mathf.Clamp01(side.g)*.008f,Mathf.Clamp01(side.b)*.008f,0f);
        }
        internal static int NativeState(int id)
        {
            // Gravity and CyberMatrix29B map to 5, OverchargedGravity25 to 2, Photon to 3,
            // Singularity to 7, and every other id to 6.
            return id==Plugin.Gravity||id==Plugin.CyberMatrix29B?5:id==Plugin.OverchargedGravity25?2:id==Plugin.Photon?3:id==Plugin.Singularity?7:6;
        }
        internal static int NativeMask(int id)
        {
            // State 6 gives 32 and state 7 gives 3 (bits 0 and 1); other states give bit state-1,
            // e.g. state 5 gives 16 and state 3 gives 4.
            int state=NativeState(id);return state==6?32:state==7?3:1<<(state-1);
        }
        internal static Color Emission(Color color,float strength)
        {
            return new Color(color.r*strength,color.g*strength,color.b*strength,0f);
        }
        internal static void Install(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(LabMatrixEffect),"Update"),prefix:new HarmonyMethod(typeof(MatrixVisuals42),nameof(PrepareEffect)));
        }
        private static void PrepareEffect(LabMatrixEffect __instance)
        {
            // Runs before every Update, so it returns early until the plugin is ready and the
            // native cubes exist, because cubes[0] is the clone source.
            if(!Plugin.Ready || __instance.techCubes==null || __instance.techCubes.Length==0) return;
            // The flag is set only after both new arrays are assigned, so a completed instance
            // skips all work on later frames.
            State state=States.GetOrCreateValue(__instance);if(state.extended)return;
            // Slots old..count-1 are filled below; with 7 native cubes and 10 matrix ids, three
            // clones are made.
            int count=LabComponent.matrixIds.Length;
            Transform[] cubes=__instance.techCubes;
            int old=cubes.Length;
            Array.Resize(ref cubes,count);
            // Array.Resize pads the new flag slots with false.
            bool[] flags=(bool[])Flags.GetValue(__instance);
            Array.Resize(ref flags,count);
            for(int i=old;i<count;i++)
            {
                // Copy the native first cube's whole hierarchy/materials. Only then change its input colour.
                cubes[i]=UnityEngine.Object.Instantiate(cubes[0],__instance.techGroup,false);
                cubes[i].name="astral-matrix-effect-"+LabComponent.matrixIds[i];
                Color target;if(!Colors.TryGetValue(LabComponent.matrixIds[i],out target))target=Color.white;
                foreach(Renderer renderer in cubes[i].GetComponentsInChildren<Renderer>(true))
                {
                    // Reading the renderer's current block first keeps existing overrides; setting
                    // colours on a block changes only this renderer and leaves the shared
                    // materials used by native cubes untouched.
                    MaterialPropertyBlock block=new MaterialPropertyBlock();renderer.GetPropertyBlock(block);
                    foreach(Material material in renderer.sharedMaterials)
                    {
                        if(material.HasProperty("_Color")) block.SetColor("_Color",target);
                        if(material.HasProperty("_EmissionColor")) block.SetColor("_EmissionColor",Emission(target,.4f));
                        if(material.HasProperty("_TintColor")) block.SetColor("_TintColor",target);
                    }
                    renderer.SetPropertyBlock(block);
                }
            }
            // Array.Resize returns new arrays, so both must be written back to the instance for
            // Update to see the extra slots.
            __instance.techCubes=cubes;Flags.SetValue(__instance,flags);state.extended=true;
        }
    }

    /// <summary>Copy missing recipe inputs when an old assembler is loaded with another recipe's counts.</summary>
    internal static class IngredientMigration37G
    {
        /// <summary>
        /// Products and Produced are filled only for the reconstructed recipe case in Capture;
        /// otherwise they stay null and Remap skips output remapping.
        /// </summary>
        internal sealed class Snapshot{internal int Recipe;internal int[] Items;internal int[] Counts;internal int[] Inc;internal int[] Products;internal int[] Produced;}
        private sealed class Refund{internal int Item;internal int Count;internal int Inc;}
        /// <summary>
        /// Shared by all assemblers. Remap fills it, and Deliver, Reset and Import empty it.
        /// </summary>
        private static readonly List<Refund> Pending=new List<Refund>();
        internal static void Install(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(AssemblerComponent),"Import"),prefix:new HarmonyMethod(typeof(IngredientMigration37G),nameof(Before)),postfix:new HarmonyMethod(typeof(IngredientMigration37G),nameof(After)));
        }
        internal static Snapshot Capture(System.IO.BinaryReader reader)
        {
            // Seeking is required because the stream position is restored after the peek, leaving
            // native Import to read the same bytes.
            if(reader==null||!reader.BaseStream.CanSeek)return null;
            long start=reader.BaseStream.Position;
            try
            {
                // Versions outside 1..6 yield null, so Remap does nothing for that component.
                int version=reader.ReadInt32();if(version<1||version>6)return null;
                // These skips must match the native record layout for each version byte for byte;
                // otherwise the recipe id and arrays are read from wrong offsets.
                reader.ReadInt32();reader.ReadInt32();reader.ReadInt32();reader.ReadBoolean();
                if(version<6) reader.ReadBoolean();
                reader.ReadInt32();reader.ReadInt32();
                if(version>=2)
                {
                    for(int i=0;i<4;i++) reader.ReadInt32();
                    if(version<6) reader.ReadBoolean();
                    if(version>=3) reader.ReadBoolean();
                    if(version>=4) reader.ReadBoolean();
                }
                if(version>=5){reader.ReadInt32();reader.ReadInt32();}
                int oldRecipe=reader.ReadInt16();
                RecipeProto proto=LDB.recipes.Select(oldRecipe);
                // True only when the current recipe takes exactly item 9500 and yields exactly
                // 8274; only that case also captures products.
                bool reconstructed=proto!=null && proto.Items!=null && proto.Items.SequenceEqual(new[]{9500}) &&
                                  proto.Results!=null && proto.Results.SequenceEqual(new[]{8274});
                // Native Import already reads an unknown item id's table but discards the data
                // when recipeId is zero. Preserve exactly that known blast-furnace machine case.
                if(!reconstructed && !new[]{9290,9291,9292,9293,9294,9297,416,417,542,9296,9432,9298,9370,794,9314,9321,46,116,47,9282,9284,153,9272,9256,9280,9281,9417,9455,89,9309,9310,9311,9408,9250}.Contains(oldRecipe)) return null;
                reader.ReadByte();
                if(version<6){reader.ReadInt32();if(version>=2)reader.ReadInt32();} // pcId/techId
                // Item ids are stored as a byte count followed by Int16 values.
                int n=reader.ReadByte();int[] items=new int[n];for(int i=0;i<n;i++)items[i]=reader.ReadInt16();
                if(version<6){n=reader.ReadByte();for(int i=0;i<n;i++)reader.ReadInt16();} // incNeeds
                n=reader.ReadByte();int[] counts=new int[n];for(int i=0;i<n;i++)counts[i]=reader.ReadInt32();
                // For version 1 there is no inc table, so inc stays zero-filled with the counts'
                // length.
                int[] inc=new int[n];if(version>=2){n=reader.ReadByte();inc=new int[n];for(int i=0;i<n;i++)inc[i]=reader.ReadInt32();}
                var snap=new Snapshot{Recipe=oldRecipe,Items=items,Counts=counts,Inc=inc};
                if(reconstructed)
                {
                    n=reader.ReadByte();for(int i=0;i<n;i++)reader.ReadInt16(); // speeds
                    n=reader.ReadByte();snap.Products=new int[n];for(int i=0;i<n;i++)snap.Products[i]=reader.ReadInt16();
                    if(version<6){n=reader.ReadByte();for(int i=0;i<n;i++)reader.ReadInt16();} // incProducts
                    n=reader.ReadByte();snap.Produced=new int[n];for(int i=0;i<n;i++)snap.Produced[i]=reader.ReadInt32();
                }
                return snap;
            }
            finally{reader.BaseStream.Position=start;}
        }
        private static void Before(System.IO.BinaryReader __0,out Snapshot __state){__state=Capture(__0);}
        internal static void Remap(ref AssemblerComponent component,Snapshot old)
        {
            // Acts only when the imported component kept the peeked recipe id.
            if(old==null || component.recipeId!=old.Recipe)return;
            RecipeProto proto=LDB.recipes.Select(old.Recipe);if(proto==null)return;
            // Preserve already completed outputs. Totals are add-only so changing output display order
            // cannot reduce, invert or duplicate the old progress.
            if(old.Products!=null && old.Produced!=null && !old.Products.SequenceEqual(proto.Results))
            {
                int[] produced=new int[proto.Results.Length];
                for(int i=0;i<Math.Min(old.Products.Length,old.Produced.Length);i++)
                {
                    int amount=old.Produced[i];if(amount<=0)continue;
                    int match=Array.IndexOf(proto.Results,old.Products[i]);
                    if(match>=0)produced[match]=checked(produced[match]+amount);
                    else if(!DifficultyNetwork29B.IsClient)Pending.Add(new Refund{Item=old.Products[i],Count=amount,Inc=0});
                }
                component.produced=produced;
            }
            // If the inputs already match in order, the imported served, needs and type stay as
            // they are.
            if(old.Items.SequenceEqual(proto.Items)) return;
            // Example: old items [X,Y] counts [5,2] and new items [Y,Z] give served [2,0]; X's 5
            // units and their inc are queued as a refund.
            int[] served=new int[proto.Items.Length],inc=new int[proto.Items.Length];
            for(int i=0;i<Math.Min(old.Items.Length,old.Counts.Length);i++)
            {
                int count=old.Counts[i],quality=i<old.Inc.Length?old.Inc[i]:0;if(count<=0)continue;
                int match=Array.IndexOf(proto.Items,old.Items[i]);
                if(match>=0){served[match]=checked(served[match]+count);inc[match]=checked(inc[match]+quality);}
                else if(!DifficultyNetwork29B.IsClient)Pending.Add(new Refund{Item=old.Items[i],Count=count,Inc=quality});
            }
            // needs is a clone, so the component does not share the prototype's array.
            component.served=served;component.incServed=inc;component.needs=(int[])proto.Items.Clone();component.recipeType=proto.Type;
        }
        private static void After(ref AssemblerComponent __instance,Snapshot __state){Remap(ref __instance,__state);}
        /// <summary>
        /// Starting at -120 lets the first Deliver pass the 120-frame gate immediately.
        /// </summary>
        private static int lastFrame=-120;
        internal static void Deliver()
        {
            // Clients drop queued refunds instead of delivering them.
            if(DifficultyNetwork29B.IsClient){Pending.Clear();return;}
            if(Pending.Count==0 || GameMain.mainPlayer?.package==null || Time.frameCount-lastFrame<120)return;
            lastFrame=Time.frameCount;int delivered=0;
            foreach(Refund item in Pending)
            {
                // The undelivered remainder stays queued with the out value as its inc, and is
                // retried at least 120 frames later; fully delivered entries are removed below.
                int unused=0;int added=GameMain.mainPlayer.package.AddItemStacked(item.Item,item.Count,item.Inc,out unused);
                item.Count-=added;item.Inc=unused;delivered+=added;
            }
            Pending.RemoveAll(x=>x.Count<=0);
            if(delivered>0)UIRealtimeTip.Popup(L10n.Text("Astral: previous recipe ingredients returned to your inventory."),true,0);
        }
        internal static void Reset(){Pending.Clear();lastFrame=-120;}
        /// <summary>
        /// Format is an Int32 count followed by Item, Count and Inc as Int32 each; Import reads
        /// them in the same order.
        /// </summary>
        internal static void Export(System.IO.BinaryWriter writer)
        {
            // Migration can occur while the delayed refund list is non-empty.
            writer.Write(Pending.Count);
            foreach(Refund item in Pending)
            {
                writer.Write(item.Item);writer.Write(item.Count);writer.Write(item.Inc);
            }
        }
        internal static void Import(System.IO.BinaryReader reader)
        {
            // Reset runs first, so loaded refunds replace the current queue and the delivery timer
            // restarts.
            Reset();int count=reader.ReadInt32();
            if(count<0||count>1000000) throw new System.IO.InvalidDataException("Invalid Astral ingredient refund count");
            for(int i=0;i<count;i++)
            {
                Refund item=new Refund{Item=reader.ReadInt32(),Count=reader.ReadInt32(),Inc=reader.ReadInt32()};
                if(item.Item<=0 || item.Count<0 || item.Inc<0) throw new System.IO.InvalidDataException("Invalid Astral ingredient refund");
                // Zero-count entries are accepted but not queued.
                if(item.Count>0) Pending.Add(item);
            }
        }
    }

    /// <summary>Make product-entry filtering efficient and give every item's reverse relation a stable target.</summary>
    internal static class StatisticsRelations40
    {
        /// <summary>
        /// A new Stamp starts at 0 while revision starts at 1, so each list rebuilds on its first
        /// filter.
        /// </summary>
        private sealed class Stamp{internal int Revision;}
        private static readonly ConditionalWeakTable<UIProductEntryList,Stamp> Stamps=new ConditionalWeakTable<UIProductEntryList,Stamp>();
        private static readonly FieldInfo Raw=AccessTools.Field(typeof(UIProductEntryList),"rawMaterialTable");
        private static readonly FieldInfo End=AccessTools.Field(typeof(UIProductEntryList),"endProductTable");
        private static int revision=1;
        /// <summary>
        /// Makes every list rebuild its tables on its next FilterEntries call.
        /// </summary>
        internal static void Invalidate(){revision++;}
        internal static void Install(Harmony h)
        {
            // Run after other mods' prefixes that repair the same tables.
            h.Patch(AccessTools.Method(typeof(UIProductEntryList),"FilterEntries"),prefix:new HarmonyMethod(typeof(StatisticsRelations40),nameof(BeforeFilter)){priority=Priority.Last});
        }
        /// <summary>
        /// raw[r] lists the sorted distinct inputs of recipes that produce r, and end[i] lists the
        /// sorted distinct outputs of recipes that consume i. Example: inputs {3,5} with result {7}
        /// give raw[7]={3,5} and end[3]=end[5]={7}. Ids without relations stay null, and the size
        /// covers both the minimum and the largest id plus one.
        /// </summary>
        internal static void Build(IEnumerable<RecipeProto> recipes,int minimum,out int[][] raw,out int[][] end)
        {
            RecipeProto[] valid=recipes.Where(r=>r!=null && !Plugin.RetiredRecipes.Contains(r.ID) && r.Items!=null && r.Results!=null).ToArray();
            int size=Math.Max(minimum,(valid.SelectMany(r=>r.Items.Concat(r.Results)).DefaultIfEmpty(0).Max()+1));
            Dictionary<int,HashSet<int>> rawTmp=new Dictionary<int,HashSet<int>>(),endTmp=new Dictionary<int,HashSet<int>>();
            foreach(RecipeProto proto in valid)foreach(int result in proto.Results)foreach(int input in proto.Items)
            {
                if(result<=0||input<=0)continue;
                HashSet<int> set;if(!rawTmp.TryGetValue(result,out set))rawTmp[result]=set=new HashSet<int>();set.Add(input);
                if(!endTmp.TryGetValue(input,out set))endTmp[input]=set=new HashSet<int>();set.Add(result);
            }
            raw=new int[size][];end=new int[size][];
            foreach(var item in rawTmp)raw[item.Key]=item.Value.OrderBy(x=>x).ToArray();
            foreach(var item in endTmp)end[item.Key]=item.Value.OrderBy(x=>x).ToArray();
        }
        private static void BeforeFilter(UIProductEntryList __instance)
        {
            if(!Plugin.Ready)return;
            Stamp stamp=Stamps.GetOrCreateValue(__instance);
            if(stamp.Revision==revision)return;
            int[][] oldRaw=Raw.GetValue(__instance) as int[][];
            // The minimum is 12000 or the existing table length, whichever is larger, so the
            // rebuilt table never becomes shorter.
            Build(LDB.recipes.dataArray,Math.Max(12000,oldRaw==null?0:oldRaw.Length),out int[][] raw,out int[][] end);
            Raw.SetValue(__instance,raw);End.SetValue(__instance,end);stamp.Revision=revision;
        }
    }

    /// <summary>Insert Astral vein types in the star-summary table even when Galactic Scale reaches it first.</summary>
    internal static class StarSummary40
    {
        internal static void Install(Harmony h)
        {
            Type gsType=AccessTools.TypeByName("GalacticScale.PatchOnUIStarDetail");
            // If Galactic Scale's type or method is absent, nothing is patched.
            MethodInfo original=gsType==null?null:AccessTools.Method(gsType,"OnStarDataSet2");if(original==null)return;
            // Patch after the Galactic Scale and GenesisBook compatibility patches so Astral's
            // widened vein loop is applied last.
            h.Patch(original,transpiler:new HarmonyMethod(typeof(StarSummary40),nameof(Widen)){priority=Priority.Last,
                after=new[]{"ProjectGenesis.Compatibility.dsp.galactic-scale.2","org.LoShin.GenesisBook"}});
        }
        internal static IEnumerable<CodeInstruction> Widen(IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> code=source.ToList();int changed=0;
            // Matches a `local < constant` test whose bound is 15, 21, 25 or 29 and rewrites the
            // bound to a plain Ldc_I4 29, so the result does not depend on the original short or
            // long encoding.
            for(int i=1;i+1<code.Count;i++)
                if((code[i].LoadsConstant(15)||code[i].LoadsConstant(21)||code[i].LoadsConstant(25)||code[i].LoadsConstant(29)) && code[i-1].IsLdloc() && code[i+1].opcode==OpCodes.Clt)
                {code[i].opcode=OpCodes.Ldc_I4;code[i].operand=29;changed++;}
            // Zero or several matches throw, which makes the patch fail instead of rewriting the
            // wrong comparison.
            if(changed!=1)throw new InvalidOperationException("Astral star summary: expected one vein loop, found "+changed);
            return code;
        }
    }

    /// <summary>Refresh derived full-speed, wind and mining-machine speed caches after save/membership import.</summary>
    [HarmonyPatch(typeof(FactorySystem),"Import")]
    internal static class FactorySpeedImport29
    {
        [HarmonyPostfix]
        private static void After(FactorySystem __instance){if(Plugin.Ready){Plugin.RefreshFactorySpeeds29(__instance);Comfort34C.RefreshMining(__instance);}}
    }
}
