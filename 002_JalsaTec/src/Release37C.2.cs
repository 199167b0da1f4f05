using HarmonyLib;
using UnityEngine;
namespace JalsaTec {
internal static class Release37C {
 static bool mirroring;
 internal static void Install(Harmony h){h.Patch(AccessTools.Method(typeof(GameHistoryData),"NotifyTechUnlock"),null,new HarmonyMethod(typeof(Release37C),nameof(Unlocked)),null,null,null);h.Patch(AccessTools.Method(typeof(GameHistoryData),"RecipeUnlocked"),null,new HarmonyMethod(typeof(Release37C),nameof(RocketAllowed)),null,null,null);h.Patch(AccessTools.Method(typeof(AssemblerComponent),"SetRecipe"),new HarmonyMethod(typeof(Release37C),nameof(BeforeSet)),null,null,null,null);}
 /// <summary>
 /// Only techs 1988, 1203 and 1987 trigger a sync. The flag stops a nested NotifyTechUnlock during
 /// the sync from syncing again.
 /// </summary>
 static void Unlocked(GameHistoryData __instance,int __0){if(mirroring||(__0!=1988&&__0!=1203&&__0!=1987))return;try{mirroring=true;Plugin.SyncRelease37C(__instance);}finally{mirroring=false;}}
 /// <summary>
 /// IDs with no stellar original are always available. Mapped ones need tech 1967 and the original
 /// recipe unlocked, and a null history fails.
 /// </summary>
 internal static bool RocketAvailable(GameHistoryData history,int id){int original;return!Plugin.StellarOriginals37C.TryGetValue(id,out original)||(history!=null&&history.TechUnlocked(1967)&&history.RecipeUnlocked(original));}
 static void RocketAllowed(GameHistoryData __instance,int __0,ref bool __result){if(__result&&Plugin.IsStellarRocket37C(__0))__result=RocketAvailable(__instance,__0);}
 /// <summary>
 /// Returning false skips SetRecipe, so a locked rocket recipe is never assigned.
 /// </summary>
 static bool BeforeSet(int __0){return !Plugin.IsStellarRocket37C(__0)||RocketAvailable(GameMain.history,__0);}
}
}
