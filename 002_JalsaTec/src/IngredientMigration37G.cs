using System.Collections.Generic;
using System.Linq;
using System.IO;
using HarmonyLib;
using UnityEngine;
namespace JalsaTec {
internal static class IngredientMigration37G {
 /// <summary>
 /// A refund holds an ingredient whose slot vanished from its recipe. It stays pending until the
 /// inventory takes it all.
 /// </summary>
 sealed class Refund{internal int Item,Count,Inc;}internal sealed class Snapshot{internal int Recipe;internal int[] Items,Counts,Inc;}
 static readonly List<Refund> Pending=new List<Refund>();static int lastFrame;
 internal static void Install(Harmony h){h.Patch(AccessTools.Method(typeof(AssemblerComponent),nameof(AssemblerComponent.Import)),new HarmonyMethod(typeof(IngredientMigration37G),nameof(Before)),new HarmonyMethod(typeof(IngredientMigration37G),nameof(After)),null,null,null);}
 /// <summary>
 /// Peeks at the saved record without consuming it. The position is restored even if a read throws,
 /// so the game's Import reads from the start. Only versions 1–6 and the listed recipes are
 /// captured, and the version branches skip the fields for each layout.
 /// </summary>
 internal static Snapshot Capture(BinaryReader reader){if(reader==null||!reader.BaseStream.CanSeek)return null;long start=reader.BaseStream.Position;try{int version=reader.ReadInt32();if(version<1||version>6)return null;reader.ReadInt32();reader.ReadInt32();reader.ReadInt32();reader.ReadBoolean();if(version<6)reader.ReadBoolean();reader.ReadInt32();reader.ReadInt32();if(version>=2){for(int skip=0;skip<4;skip++)reader.ReadInt32();if(version<6)reader.ReadBoolean();if(version>=3)reader.ReadBoolean();if(version>=4)reader.ReadBoolean();}if(version>=5){reader.ReadInt32();reader.ReadInt32();}int id=reader.ReadInt16();if(new[]{9314,9321,46,116,47,9282,9284,153,9272,9256,9280,9281,9417}.Contains(id))reader.ReadByte();else return null;if(version<6){reader.ReadInt32();if(version>=2)reader.ReadInt32();}int inputs=reader.ReadByte();var oldItems=new int[inputs];for(int i=0;i<inputs;i++)oldItems[i]=reader.ReadInt16();if(version<6){int b=reader.ReadByte();for(int skip=0;skip<b;skip++)reader.ReadInt16();}inputs=reader.ReadByte();var served=new int[inputs];for(int i=0;i<inputs;i++)served[i]=reader.ReadInt32();var inc=new int[inputs];if(version>=2){int incCount=reader.ReadByte();inc=new int[incCount];for(int i=0;i<incCount;i++)inc[i]=reader.ReadInt32();}return new Snapshot{Recipe=id,Items=oldItems,Counts=served,Inc=inc};}finally{reader.BaseStream.Position=start;}}
 static void Before(BinaryReader __0,out Snapshot __state){__state=Capture(__0);}
 /// <summary>
 /// Acts only when the recipe ID is unchanged and its ingredient list differs. Stock of kept items
 /// moves to their new slot, and checked additions throw on overflow. Removed items are queued for
 /// refund.
 /// </summary>
 internal static void Remap(ref AssemblerComponent component,Snapshot old){if(old==null||component.recipeId!=old.Recipe)return;var recipe=LDB.recipes.Select(old.Recipe);if(recipe==null||System.Linq.Enumerable.SequenceEqual(old.Items,recipe.Items))return;var served=new int[recipe.Items.Length];var inc=new int[recipe.Items.Length];int n=Mathf.Min(old.Items.Length,old.Counts.Length);for(int i=0;i<n;i++){int count=old.Counts[i],accels=i<old.Inc.Length?old.Inc[i]:0;if(count<=0)continue;int newIndex=System.Array.IndexOf(recipe.Items,old.Items[i]);if(newIndex>=0){served[newIndex]=checked(served[newIndex]+count);inc[newIndex]=checked(inc[newIndex]+accels);}else Pending.Add(new Refund{Item=old.Items[i],Count=count,Inc=accels});}component.served=served;component.incServed=inc;component.needs=recipe.Items.ToArray();component.recipeType=recipe.Type;}
 static void After(ref AssemblerComponent __instance,Snapshot __state){Remap(ref __instance,__state);}
 /// <summary>
 /// Runs at most once every 120 frames. A partial store leaves the rest pending, and entries
 /// reaching zero are dropped.
 /// </summary>
 internal static void Deliver(){if(Pending.Count==0||GameMain.mainPlayer?.package==null)return;if(Time.frameCount-lastFrame<120)return;lastFrame=Time.frameCount;int returned=0;int ignored;foreach(var refund in Pending){int stored=GameMain.mainPlayer.package.AddItemStacked(refund.Item,refund.Count,refund.Inc,out ignored);refund.Count-=stored;refund.Inc=ignored;returned+=stored;}Pending.RemoveAll(x=>x.Count<=0);if(returned>0)UIRealtimeTip.Popup("Astral: previous recipe ingredients returned to your inventory.");}
 /// <summary>
 /// -120 means the first Deliver after a reset is not throttled.
 /// </summary>
 internal static void Reset(){Pending.Clear();lastFrame=-120;}
 /// <summary>
 /// Format: count, then item, count and inc per refund. Import must read the same order.
 /// </summary>
 internal static void Export(BinaryWriter writer){writer.Write(Pending.Count);foreach(var item in Pending){writer.Write(item.Item);writer.Write(item.Count);writer.Write(item.Inc);}}
 /// <summary>
 /// Reset first so a load replaces refunds instead of appending. Counts outside 0–1,000,000 and
 /// negative fields abort the load.
 /// </summary>
 internal static void Import(BinaryReader reader){Reset();int count=reader.ReadInt32();if(count<0||count>1000000)throw new InvalidDataException("Invalid Astral ingredient refund count");for(int i=0;i<count;i++){var item=new Refund{Item=reader.ReadInt32(),Count=reader.ReadInt32(),Inc=reader.ReadInt32()};if(item.Item<=0||item.Count<0||item.Inc<0)throw new InvalidDataException("Invalid Astral ingredient refund");if(item.Count>0)Pending.Add(item);}}
}
}
