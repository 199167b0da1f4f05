/*
 * Sets stack sizes for item ids 8250 to 8377 and keeps StorageComponent.itemStackCount and storage
 * grids matched to them. ApplyCatalog writes item protos and the cache and remembers the cache
 * array, so the LoadStatic postfix reapplies only when a different array is in place. Loaded
 * storages have their grid limits refreshed, and SetFilterDirect gets the filtered item's limit.
 */
using System;
using HarmonyLib;
namespace JalsaTec{
 [HarmonyPatch]
 internal static class StackSizes16{static int[] lastCache;
  /// <summary>
  /// Ids with no reference item get 100; otherwise they copy the reference item's stack size, at
  /// least 1, or 100 if that item is missing.
  /// </summary>
  internal static int DefaultForAstral(int id){int referenceId=id==8269?2303:id==8270?2303:id==8253||id==8271?2302:id==8272?2302:id==8273?2003:id==8274?2003:id==8275?2014:id==8283?2307:id==8284||id==8372||id==8373?2308:id==8285?2310:0;return referenceId==0?100:Math.Max(1,LDB.items.Select(referenceId)?.StackSize??100);}
  internal static int StackLimit(int id){return Math.Max(1,LDB.items.Select(id)?.StackSize??1);}
  internal static void ApplyCatalog(){var items=LDB.items;var data=items==null?null:items.dataArray;if(data==null)return;var cache=StorageComponent.itemStackCount;foreach(var proto in data){if(proto==null)continue;if(proto.ID>=8250&&proto.ID<=8377)proto.StackSize=DefaultForAstral(proto.ID);if(cache!=null&&proto.ID>0&&proto.ID<cache.Length)cache[proto.ID]=proto.StackSize;}lastCache=cache;}
  /// <summary>
  /// The id comes from the item, or else from the filter, and want is never below the current
  /// count, so stacks already over the limit keep their size.
  /// </summary>
  internal static void RefreshStorage(StorageComponent storage){if(storage==null||storage.grids==null)return;bool changed=false;for(int j=0;j<storage.grids.Length;j++){int id=storage.grids[j].itemId>0?storage.grids[j].itemId:storage.grids[j].filter;if(id<=0)continue;int want=Math.Max(StackLimit(id),storage.grids[j].count);if(storage.grids[j].stackSize!=want){storage.grids[j].stackSize=want;changed=true;}}if(changed){storage.ResetOptimizationFlags();storage.changed=true;}SafeStackLimits43.Track(storage);}
  [HarmonyPatch(typeof(StorageComponent),"LoadStatic"),HarmonyPostfix,HarmonyPriority(Priority.Last)]static void AfterStaticLoad(){if(lastCache!=StorageComponent.itemStackCount)ApplyCatalog();}
  [HarmonyPatch(typeof(StorageComponent),"Import"),HarmonyPostfix,HarmonyPriority(Priority.Last)]static void AfterImport(StorageComponent __instance){RefreshStorage(__instance);}
  /// <summary>
  /// Replaces the stack size argument with the item's limit whenever the filter id is positive.
  /// </summary>
  [HarmonyPatch(typeof(StorageComponent),"SetFilterDirect"),HarmonyPrefix]static void FilterLimit(int __1,ref int __2){if(__1>0)__2=StackLimit(__1);}}}
