/*
 * Postfixes on the replicator window's open and selection methods move the selection highlight
 * onto the recipe background and snap it to the selected recipe's grid cell.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace JalsaTec;
internal static class Selection34{
internal static void Install(Harmony h){foreach(string c in new[]{"_OnOpen","SetSelectedRecipeIndex","SetSelectedRecipe"})h.Patch(AccessTools.Method(typeof(UIReplicatorWindow),c),postfix:new HarmonyMethod(typeof(Selection34),"Align"){priority=0});}
/// <summary>
/// Indices fill rows left to right, and y is negated because the anchor is top-left.
/// </summary>
internal static Vector2 CellPosition(int index){return new Vector2((index%EightRows403.Columns)*46-1,-(index/EightRows403.Columns)*46+1);}
/// <summary>
/// A negative index falls back to cell 0, and SetAsLastSibling draws the highlight above the cells.
/// </summary>
private static void Align(UIReplicatorWindow __instance,Image ___recipeSelImage,int ___selectedRecipeIndex,RecipeProto ___selectedRecipe){if(___recipeSelImage==null||__instance.recipeBg==null)return;___recipeSelImage.raycastTarget=false;RectTransform t=___recipeSelImage.rectTransform;t.SetParent(__instance.recipeBg.transform,false);t.anchorMin=t.anchorMax=new Vector2(0,1);t.pivot=new Vector2(0,1);t.localScale=Vector3.one;t.sizeDelta=new Vector2(48,48);t.anchoredPosition=CellPosition(Mathf.Max(0,___selectedRecipeIndex));t.SetAsLastSibling();}}
