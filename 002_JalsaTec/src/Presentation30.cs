/*
 * Keeps retired recipes out of item data and tooltips, throttles recipe badge refreshes in the
 * replicator and recipe picker windows, and adds vein types 25–28 to the GalacticScale vein tip
 * table. Items are cleaned when each prototype preloads and again before any tooltip opens once
 * Plugin.Ready is set. For a recipe tooltip, every result item of that recipe is cleaned.
 * Per-window throttle state lives in a ConditionalWeakTable, so destroyed UI components do not
 * keep their entries alive.
 */
using HarmonyLib; using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Runtime.CompilerServices; using UnityEngine;
namespace JalsaTec { internal static class Presentation30 { static readonly ConditionalWeakTable<Component,Tick> Ticks=new ConditionalWeakTable<Component,Tick>(); sealed class Tick{internal float Next;}
 /// <summary>
 /// The GalacticScale VeinTips getter is patched only when that type and property are present.
 /// </summary>
 internal static void Install(Harmony h){h.Patch(AccessTools.Method(typeof(ItemProto),"Preload"),postfix:new HarmonyMethod(typeof(Presentation30),nameof(ItemPreloaded)){priority=Priority.Last});h.Patch(AccessTools.Method(typeof(UIItemTip),"SetTip"),prefix:new HarmonyMethod(typeof(Presentation30),nameof(BeforeTooltip)){priority=Priority.First});h.Patch(AccessTools.Method(typeof(UIReplicatorWindow),"_OnUpdate"),postfix:new HarmonyMethod(typeof(Presentation30),nameof(ReplicatorTick)){priority=Priority.Last});h.Patch(AccessTools.Method(typeof(UIRecipePicker),"_OnUpdate"),postfix:new HarmonyMethod(typeof(Presentation30),nameof(PickerTick)){priority=Priority.Last}); var gs=AccessTools.TypeByName("GalacticScale.GS2MainSettings"); var veins=gs==null?null:AccessTools.PropertyGetter(gs,"VeinTips"); if(veins!=null)h.Patch(veins,postfix:new HarmonyMethod(typeof(Presentation30),nameof(VeinTips)));}
 /// <summary>
 /// Existing entries keep their values; only missing vein ids are added, as true.
 /// </summary>
 internal static void IncludeAstralVeins(Dictionary<int,bool> tips){ if(tips==null)return; foreach(int vein in new[]{25,26,27,28}) if(!tips.ContainsKey(vein))tips[vein]=true;}
 static void VeinTips(Dictionary<int,bool> __result)=>IncludeAstralVeins(__result);
 /// <summary>
 /// A null recipe counts as inactive, so nulls are removed along with retired recipes.
 /// </summary>
 internal static bool ActiveRecipe(RecipeProto recipe)=>recipe!=null&&!Plugin.RetiredRecipes.Contains(recipe.ID);
 /// <summary>
 /// Lists are rebuilt only when they hold an inactive recipe. A retired main recipe is replaced by
 /// the first non-explicit recipe, otherwise by the first remaining one, and the product count is
 /// read at this item's position in its results.
 /// </summary>
 internal static void CleanRecipes(ItemProto item){if(item==null)return; if(item.recipes!=null&&item.recipes.Any(r=>!ActiveRecipe(r)))item.recipes=item.recipes.Where(ActiveRecipe).ToList(); if(item.makes!=null&&item.makes.Any(r=>!ActiveRecipe(r)))item.makes=item.makes.Where(ActiveRecipe).ToList(); if(item.maincraft!=null&&!ActiveRecipe(item.maincraft)){item.maincraft=item.recipes?.FirstOrDefault(r=>!r.Explicit)??item.recipes?.FirstOrDefault(); item.maincraftProductCount=item.maincraft==null?0:item.maincraft.ResultCounts[Array.IndexOf(item.maincraft.Results,item.ID)];}}
 /// <summary>
 /// The first SetTip argument is a positive item id or the negated id of a recipe; zero does
 /// nothing.
 /// </summary>
 static void ItemPreloaded(ItemProto __instance)=>CleanRecipes(__instance); static void BeforeTooltip(int __0){if(!Plugin.Ready)return;if(__0>0)CleanRecipes(LDB.items.Select(__0));else if(__0<0){var recipe=LDB.recipes.Select(-__0); if(recipe?.Results!=null)foreach(int item in recipe.Results)CleanRecipes(LDB.items.Select(item));}}
 /// <summary>
 /// Allows one refresh per component every 0.25 s of unscaled time. A new entry has Next = 0, so
 /// the first call is always due.
 /// </summary>
 static bool Due(Component component){var tick=Ticks.GetOrCreateValue(component);if(Time.unscaledTime<tick.Next)return false;tick.Next=Time.unscaledTime+.25f;return true;}
 /// <summary>
 /// The triple-underscore parameters are private fields of the window, injected by Harmony.
 /// </summary>
 static void ReplicatorTick(UIReplicatorWindow __instance,UnityEngine.UI.Image ___recipeBg,RecipeProto[] ___recipeProtoArray){if(!Due(__instance))return;if(___recipeBg==null)return;RecipeBadges.Refresh(___recipeBg.rectTransform,___recipeProtoArray);}
 static void PickerTick(UIRecipePicker __instance,UnityEngine.UI.RawImage ___iconImage,RecipeProto[] ___protoArray){if(___iconImage!=null&&Due(__instance))RecipeBadges.Refresh(___iconImage.rectTransform,___protoArray);}
}}
