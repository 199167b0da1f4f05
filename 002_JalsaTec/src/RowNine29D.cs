/*
 * Adds a ninth icon row to the replicator window and the recipe and item pickers. Transpilers
 * raise the icon array size from 120 to 160, row limits from 8 to 9, and the float 8 in
 * SetMaterialProps to 9. Postfixes on init and open grow each window downward by one 46-pixel row
 * while keeping its top edge fixed, and add a row label IX. The init postfixes are ordered after
 * another owner's patches so they see that layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using MellatiaLocalization;
using UnityEngine;
using UnityEngine.UI;

namespace JalsaTec;
/// <summary>Extra fixed row for Matrices and 3.7E's wider selection tables.</summary>
internal static class RowNine29D
{
    /// <summary>
    /// Per-rect flag held weakly, so a window grows only once however often Layout runs, and the
    /// entry goes away with the rect.
    /// </summary>
    private sealed class Expanded { internal bool Done; }
    private static readonly ConditionalWeakTable<RectTransform, Expanded> ExpandedRects = new();

    internal static void Install(Harmony h)
    {
        h.Patch(AccessTools.Method(typeof(UIGame), "_OnInit"), postfix: new HarmonyMethod(typeof(RowNine29D), nameof(AfterGame)) { priority = Priority.Last, after = new[] { "org.LoShin.GenesisBook" } });
        foreach (Type type in new[] { typeof(UIReplicatorWindow), typeof(UIRecipePicker), typeof(UIItemPicker) })
        {
            h.Patch(AccessTools.Method(type, "_OnCreate"), transpiler: new HarmonyMethod(typeof(RowNine29D), nameof(Arrays)) { priority = Priority.Last });
            foreach (string method in type == typeof(UIReplicatorWindow) ? new[] { "RefreshRecipeIcons", "TestMouseRecipeIndex", "SetSelectedRecipe" } : new[] { "RefreshIcons", "TestMouseIndex" })
                h.Patch(AccessTools.Method(type, method), transpiler: new HarmonyMethod(typeof(RowNine29D), nameof(Bounds)) { priority = Priority.Last });
            h.Patch(AccessTools.Method(type, "SetMaterialProps"), transpiler: new HarmonyMethod(typeof(RowNine29D), nameof(Material)) { priority = Priority.Last });
        }
        h.Patch(AccessTools.Method(typeof(UIReplicatorWindow), "_OnInit"), postfix: new HarmonyMethod(typeof(RowNine29D), nameof(Layout)) { priority = Priority.Last, after = new[] { "org.LoShin.GenesisBook" } });
        h.Patch(AccessTools.Method(typeof(UIReplicatorWindow), "_OnOpen"), postfix: new HarmonyMethod(typeof(RowNine29D), nameof(Layout)) { priority = Priority.Last });
        foreach (Type type in new[] { typeof(UIRecipePicker), typeof(UIItemPicker) })
            h.Patch(AccessTools.Method(type, "_OnInit"), postfix: new HarmonyMethod(typeof(RowNine29D), nameof(Picker)) { priority = Priority.Last, after = new[] { "org.LoShin.GenesisBook" } });
    }
    /// <summary>
    /// Every 120 constant in _OnCreate becomes 160.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Arrays(IEnumerable<CodeInstruction> src)
    { foreach (CodeInstruction c in src) { if (c.LoadsConstant(120)) { c.opcode = OpCodes.Ldc_I4; c.operand = 160; } yield return c; } }
    /// <summary>
    /// Only an 8 immediately followed by a bge branch is changed, so a test like row &gt;= 8
    /// becomes row &gt;= 9 and other eights stay.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Bounds(IEnumerable<CodeInstruction> src)
    {
        System.Collections.Generic.List<CodeInstruction> code = src.ToList();
        for (int i = 0; i < code.Count; i++)
        { if (code[i].LoadsConstant(8) && i + 1 < code.Count && (code[i + 1].opcode == OpCodes.Bge || code[i + 1].opcode == OpCodes.Bge_S)) { code[i].opcode = OpCodes.Ldc_I4; code[i].operand = 9; } yield return code[i]; }
    }
    /// <summary>
    /// Every float literal 8 becomes 9, for any purpose it serves in SetMaterialProps.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Material(IEnumerable<CodeInstruction> src)
    { foreach (CodeInstruction c in src) { if (c.opcode == OpCodes.Ldc_R4 && (float)c.operand == 8f) c.operand = 9f; yield return c; } }
    /// <summary>
    /// Applies the layout to the windows UIGame owns once its init has run.
    /// </summary>
    private static void AfterGame(UIGame __instance) { Layout(__instance.replicator); Picker(__instance.recipePicker); Picker(__instance.itemPicker); }
    /// <summary>
    /// Does nothing for null or a height already within 0.01; otherwise records the top edge in
    /// world space, resizes, then shifts the rect back by the drift so growth goes downward.
    /// </summary>
    internal static void HeightFromTop(RectTransform rect, float height)
    { if (rect == null || Mathf.Abs(rect.rect.height - height) < .01f) return; Vector3 top = rect.TransformPoint(new Vector3(0, rect.rect.yMax, 0)); rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height); rect.position += top - rect.TransformPoint(new Vector3(0, rect.rect.yMax, 0)); }
    /// <summary>
    /// Adds 46 to the current height, recorded per rect so reopening never stacks rows.
    /// </summary>
    private static void AddRowOnce(RectTransform rect)
    { if (rect == null) return; Expanded ex = ExpandedRects.GetOrCreateValue(rect); if (ex.Done) return; HeightFromTop(rect, rect.rect.height + 46f); ex.Done = true; }
    /// <summary>
    /// Group positions are saved before the window grows and restored after, so they keep their
    /// place; the recipe areas are then set to 414 on each call, which changes nothing once
    /// applied.
    /// </summary>
    internal static void Layout(UIReplicatorWindow __instance)
    { if (__instance == null) return; Vector3 r = __instance.recipeGroup.position, q = __instance.queueGroup.position; AddRowOnce(__instance.windowRect); __instance.recipeGroup.position = r; __instance.queueGroup.position = q; HeightFromTop(__instance.recipeGroup, 414); HeightFromTop(__instance.recipeBg.rectTransform, 414); HeightFromTop(__instance.recipeIcons.rectTransform, 414);
        // An existing IX label is reactivated; otherwise a VIII label is cloned 46 below, or
        // failing that a VII label 92 below, and nothing is added if neither exists.
        Text[] labels = __instance.recipeGroup.GetComponentsInChildren<Text>(true); Text marker = labels.FirstOrDefault(t => t.text.Trim() == "IX"); if (marker != null) marker.gameObject.SetActive(true); else { Text source = labels.FirstOrDefault(t => t.text.Trim() == "VIII") ?? labels.FirstOrDefault(t => t.text.Trim() == "VII"); if (source == null) return; GameObject gameObject = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent, false); gameObject.name = "Astral row IX"; gameObject.GetComponent<Text>().text = L10n.Text("IX"); gameObject.GetComponent<RectTransform>().anchoredPosition = source.rectTransform.anchoredPosition + new Vector2(0, source.text.Trim() == "VIII" ? -46 : -92); gameObject.SetActive(true); } }
    /// <summary>
    /// A missing "content" child gives null, which HeightFromTop ignores.
    /// Any other component falls back to its own transform.
    /// </summary>
    private static void Picker(Component __instance) { RectTransform panel = __instance.transform.Find("content") as RectTransform; HeightFromTop(panel, 414); RectTransform rect = __instance is UIRecipePicker rp ? rp.pickerTrans : __instance is UIItemPicker ip ? ip.pickerTrans : __instance.transform as RectTransform; HeightFromTop(rect, 568); }
}
