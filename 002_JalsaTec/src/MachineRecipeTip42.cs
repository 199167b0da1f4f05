/*
 * Adds a side panel to the game's item tooltip that lists, as a grid of result icons, the recipes
 * a production machine can make that the machine before it cannot. A Harmony postfix on
 * UIItemTip.SetTip turns the hovered item or recipe into a building ID and reads that building's
 * cached recipe sets. It then builds a panel object, or reuses the one stored for that tooltip in
 * a weak table. The cached sets come from Supports and are diffed against Previous; Invalidate
 * clears them and bumps a revision, so every panel rebuilds the next time it is shown. After
 * drawing, the tooltip is widened to the right and pushed back inside its parent rect, and
 * RecipeTipScroll42 lets the mouse wheel scroll grids with more rows than fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace JalsaTec
{
    internal static class MachineRecipeTip42
    {
        /// <summary>
        /// Per-tooltip state: proto, revision, history, unlocks and height record what the current
        /// root was built from, so Tip can reuse it while none of them has changed.
        /// </summary>
        private sealed class Panel { internal GameObject root; internal int proto; internal int revision; internal int unlocks; internal GameHistoryData history; internal float height; }
        /// <summary>
        /// all holds every supported recipe for one machine; added is the subset that the previous
        /// machine in its line cannot make.
        /// </summary>
        private sealed class Access { internal RecipeProto[] all; internal RecipeProto[] added; }
        /// <summary>
        /// Keyed weakly, so a panel record goes away with its tooltip and needs no explicit
        /// cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<UIItemTip, Panel> Panels = new ConditionalWeakTable<UIItemTip, Panel>();
        private static readonly Dictionary<int, Access> Cache = new Dictionary<int, Access>();
        private static int revision;
        /// <summary>
        /// Clearing the cache alone would leave already-built panels showing old data; bumping
        /// revision makes each panel's stored revision stale, which forces a rebuild.
        /// </summary>
        internal static void Invalidate() { Cache.Clear(); revision++; }
        /// <summary>
        /// Priority.Last makes this postfix run after higher-priority postfixes on SetTip.
        /// </summary>
        internal static void Install(Harmony h) { h.Patch(AccessTools.Method(typeof(UIItemTip), "SetTip"), postfix: new HarmonyMethod(typeof(MachineRecipeTip42), "Tip") { priority = Priority.Last }); }
        /// <summary>
        /// For a machine of tier 2 or higher, returns the member one slot earlier in the line that
        /// contains it, assuming tier p sits at index p-1 (tier 3 gives line[1]). First throws if
        /// no line contains the ID. Tier 0 or 1 falls to a fixed ID table, and any other ID gives
        /// 0, which Supports rejects.
        /// </summary>
        internal static int Previous(int proto)
        {
            int p = TierAccess35B.MachineTier(proto);
            if (p > 1) { var line = Plugin.MachineLines.First(l => l.Contains(proto)); return line[p - 2]; }
            return proto == 2317 ? 2309 : proto == 8284 ? 2308 : proto == 8285 ? 2310 : 0;
        }
        /// <summary>
        /// Non-positive IDs and null recipes never match. Machines that Cosmic46 recognises defer
        /// to it. For tiered machines, membership in MachineLines[1] picks one set of recipe type
        /// numbers and any other line picks the other set, and the recipe's required tier must not
        /// exceed the machine's tier. The remaining IDs map to fixed recipe types.
        /// </summary>
        internal static bool Supports(int proto, RecipeProto recipe)
        {
            if (proto <= 0 || recipe == null) return false;
            if (Cosmic46.IsMachine(proto)) return Cosmic46.Supports(proto, recipe);
            int type = (int)recipe.Type, tier = TierAccess35B.MachineTier(proto);
            if (tier > 0)
            {
                bool value = Plugin.MachineLines[1].Contains(proto) ? (type == 1 || type == 11 || type == 13) : (type == 4 || type == 9 || type == 10);
                return value && TierAccess35B.Required(recipe) <= tier;
            }
            if (proto == 2309) return type == 2;
            if (proto == 2317) return type == 2 || type == 3 || type == 16;
            if (proto == 2308 || proto == 8284) return type == 3;
            if (proto == 2310 || proto == 8285) return type == 5;
            return false;
        }
        private static Access For(int proto)
        {
            Access value;
            if (Cache.TryGetValue(proto, out value)) return value;
            // Only recipes that are not retired and have a positive grid index and at least one
            // result are counted; ordering by first result, then by recipe ID, gives a stable icon
            // order.
            RecipeProto[] all = LDB.recipes.dataArray.Where(r => r != null && !Plugin.RetiredRecipes.Contains(r.ID) && r.GridIndex > 0 && r.Results != null && r.Results.Length > 0 && Supports(proto, r)).OrderBy(r => r.Results[0]).ThenBy(r => r.ID).ToArray();
            int previous = Previous(proto);
            // When Previous returns 0, Supports is false for every recipe, so added equals all.
            value = new Access { all = all, added = all.Where(r => !Supports(previous, r)).ToArray() };
            Cache[proto] = value;
            return value;
        }
        internal static RecipeProto[] RecipesFor(int proto) { return For(proto).added; }
        internal static RecipeProto[] AllRecipesFor(int proto) { return For(proto).all; }
        /// <summary>
        /// A non-recipe tip with a non-negative id is already the building ID. Otherwise the sign
        /// is dropped and id is read as a recipe, whose single result is the building; recipes with
        /// zero or several results give 0.
        /// </summary>
        internal static int BuildingForTip(int id, bool isRecipe)
        {
            if (!isRecipe && id >= 0) return id;
            RecipeProto r = LDB.recipes.Select(Math.Abs(id));
            return r != null && r.Results != null && r.Results.Length == 1 ? r.Results[0] : 0;
        }
        /// <summary>
        /// Clamps grid width to 1..4: 0 recipes give 1 column, 3 give 3, 10 give 4. Rows is a
        /// ceiling division, so 10 recipes give (10+3)/4 = 3 rows and 0 give 0.
        /// </summary>
        internal static int Columns(int count) { return Math.Max(1, Math.Min(4, count)); }
        internal static int Rows(int count) { int w = Columns(count); return (count + w - 1) / w; }

        /// <summary>
        /// Anchors and pivot sit at the top-left, so pos is an offset from the parent's top-left
        /// corner with y negative going down; SetParent(parent, false) keeps these local values.
        /// </summary>
        private static RectTransform Rect(GameObject go, Transform parent, Vector2 pos, Vector2 size)
        {
            go.layer = parent.gameObject.layer;
            RectTransform r = go.GetComponent<RectTransform>();
            r.SetParent(parent, false); r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f); r.anchoredPosition = pos; r.sizeDelta = size; return r;
        }
        private static void Label(UIItemTip tip, Transform parent, string text, Vector2 pos, Vector2 size, int font = 11)
        {
            GameObject label = new GameObject("label", typeof(RectTransform), typeof(Text));
            Rect(label, parent, pos, size);
            Text control = label.GetComponent<Text>();
            control.font = tip.descText.font; control.fontSize = font; control.color = Color.white; control.text = text; control.raycastTarget = false;
        }
        private static string T(string text) { return MellatiaLocalization.L10n.Text(text); }
        /// <summary>
        /// Every early exit destroys any existing root, so a tooltip reused for a non-matching item
        /// shows no stale panel.
        /// </summary>
        private static void Tip(UIItemTip __instance, int __0, bool isRecipe = false)
        {
            Panel panel;
            if (!Panels.TryGetValue(__instance, out panel)) { panel = new Panel(); Panels.Add(__instance, panel); }
            if (!Plugin.Ready) { if (panel.root != null) { UnityEngine.Object.Destroy(panel.root); panel.root = null; } return; }
            int proto = BuildingForTip(__0, isRecipe), tier = TierAccess35B.MachineTier(proto);
            // ID 2303 is excluded; untiered IDs other than 2309 and 2317 also get no panel.
            if (proto == 2303 || (tier == 0 && proto != 2309 && proto != 2317)) { if (panel.root != null) { UnityEngine.Object.Destroy(panel.root); panel.root = null; } return; }
            RecipeProto[] recipes = RecipesFor(proto); int total = AllRecipesFor(proto).Length;
            // Only an empty full set hides the panel. If added is empty but total is not, the
            // panel still shows with a header count of 0 and no grid.
            if (total == 0) { if (panel.root != null) { UnityEngine.Object.Destroy(panel.root); panel.root = null; } return; }

            const int iconSize = 32;
            int columns = Columns(recipes.Length), rows = Rows(recipes.Length);
            float width = 188f, originalWidth = __instance.trans.sizeDelta.x, originalHeight = __instance.trans.sizeDelta.y;
            RectTransform parentRect = __instance.trans.parent as RectTransform;
            float canvasHeight = parentRect == null ? Screen.height : parentRect.rect.height;
            // Visible rows fit the canvas after a 100-unit margin at 44 units per row, clamped to
            // 1..8 and to the row count. On a 1080 canvas, (1080-100)/44 = 22 is capped at 8; with
            // 3 rows, visible is 3 and panelHeight is 36+132 = 168.
            int visible = Math.Min(Math.Max(1, rows), Math.Max(1, Math.Min(8, (int)((canvasHeight - 100f) / 44f))));
            float panelHeight = recipes.Length == 0 ? 36 : 36 + visible * 44;
            int unlocks = 0;
            // Folds each unlock flag into a base-31 hash, so unlocking a recipe changes the value
            // and forces a rebuild. Overflow wraps, which is harmless because only equality is
            // tested. With no history loaded the value stays 0.
            if (GameMain.history != null) foreach (RecipeProto r in recipes) unlocks = unlocks * 31 + (GameMain.history.RecipeUnlocked(r.ID) ? 1 : 0);
            // Height is compared with a tolerance because a canvas resize changes visible and
            // therefore panelHeight.
            bool rebuild = panel.root == null || panel.proto != proto || panel.revision != revision || !ReferenceEquals(panel.history, GameMain.history) || panel.unlocks != unlocks || Mathf.Abs(panel.height - panelHeight) > .1f;
            if (rebuild)
            {
                if (panel.root != null) UnityEngine.Object.Destroy(panel.root);
                panel.proto = proto; panel.revision = revision; panel.history = GameMain.history; panel.unlocks = unlocks; panel.height = panelHeight;
                panel.root = new GameObject("astral-new-recipes", typeof(RectTransform), typeof(Image));
                // Placed just right of the tooltip's pre-widening width with a 6-unit gap,
                // top-aligned.
                Rect(panel.root, __instance.trans, new Vector2(originalWidth + 6f, 0f), new Vector2(width, panelHeight));
                panel.root.GetComponent<Image>().color = new Color(.025f, .075f, .10f, .98f);
                panel.root.GetComponent<Image>().raycastTarget = false;
                string header = T("New recipes") + ": " + recipes.Length;
                Label(__instance, panel.root.transform, header, new Vector2(7f, -5f), new Vector2(width - 14f, 24f), 13);
                if (recipes.Length > 0)
                {
                    GameObject viewport = new GameObject("viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
                    RectTransform viewportRect = Rect(viewport, panel.root.transform, new Vector2(6, -32), new Vector2(width - 12, panelHeight - 36));
                    viewport.GetComponent<Image>().color = Color.clear;
                    GameObject content = new GameObject("content", typeof(RectTransform));
                    RectTransform contentRect = Rect(content, viewportRect, Vector2.zero, new Vector2(width - 12, rows * 44));
                    ScrollRect scroll = viewport.GetComponent<ScrollRect>();
                    scroll.viewport = viewportRect;
                    scroll.content = contentRect;
                    scroll.horizontal = false;
                    scroll.scrollSensitivity = 30;
                    scroll.movementType = ScrollRect.MovementType.Clamped;
                    RecipeTipScroll42 wheel;
                    // The wheel helper is added only when rows overflow the viewport.
                    if (rows > visible) { wheel = panel.root.AddComponent<RecipeTipScroll42>(); wheel.target = scroll; wheel.rows = rows; wheel.visible = visible; }
                    for (int i = 0; i < recipes.Length; i++)
                    {
                        RecipeProto recipe = recipes[i];
                        ItemProto item = LDB.items.Select(recipe.Results[0]);
                        if (item == null) continue;
                        // With no history loaded every recipe counts as unlocked; locked ones are
                        // greyed and marked with "*".
                        bool locked = GameMain.history != null && !GameMain.history.RecipeUnlocked(recipe.ID);
                        GameObject icon = new GameObject("recipe-" + recipe.ID, typeof(RectTransform), typeof(Image));
                        // Columns step 43 units (icon 32 + gap 11) and rows step 44. For example,
                        // i=5 with 4 columns lands in column 1, row 1, at (48, -44).
                        Rect(icon, contentRect, new Vector2(5 + (i % columns) * (iconSize + 11), -(i / columns) * 44), new Vector2(iconSize, iconSize));
                        Image img = icon.GetComponent<Image>(); img.sprite = item.iconSprite; img.color = locked ? new Color(.65f, .65f, .65f, 1f) : Color.white; img.raycastTarget = false;
                        Sprite variant = RecipeBadges.BadgeFor(recipe.ID);
                        if (variant != null) { GameObject badge = new GameObject("variant", typeof(RectTransform), typeof(Image)); Rect(badge, icon.transform, new Vector2(-2, 2), new Vector2(12, 12)); badge.GetComponent<Image>().sprite = variant; badge.GetComponent<Image>().raycastTarget = false; }
                        if (locked) Label(__instance, icon.transform, "*", new Vector2(24f, -20f), new Vector2(12, 15));
                    }
                }
            }
            else panel.root.GetComponent<RectTransform>().anchoredPosition = new Vector2(originalWidth + 6f, 0f);
            // Keep the existing tip's own left edge. Widen it to the right and avoid overlapping the game's panel.
            __instance.trans.sizeDelta = new Vector2(originalWidth + width + 6f, Mathf.Max(originalHeight, panelHeight));
            // Shifting by the growth times the pivot fraction keeps the left and bottom edges
            // fixed for any pivot: left = pos - p*w is unchanged after adding p*d to pos and d to
            // w. Height grows only when the panel is taller than the tooltip.
            __instance.trans.anchoredPosition += new Vector2((width + 6f) * __instance.trans.pivot.x, Mathf.Max(0f, panelHeight - originalHeight) * __instance.trans.pivot.y);
            if (parentRect != null)
            {
                Vector3[] corners = new Vector3[4];
                __instance.trans.GetWorldCorners(corners);
                // Corners are converted to the parent's local space so they can be compared with
                // parentRect.rect.
                Vector3[] local = corners.Select(c => parentRect.InverseTransformPoint(c)).ToArray();
                float bottom = local.Min(c => c.y), top = local.Max(c => c.y), left = local.Min(c => c.x), right = local.Max(c => c.x);
                float dx = 0f, dy = 0f;
                const float edge = 8f;
                // Keeps an 8-unit margin inside the parent. Top is tested before bottom and right
                // before left, so an oversized tooltip is aligned to its top and right edges.
                if (top > parentRect.rect.yMax - edge) dy = parentRect.rect.yMax - edge - top;
                else if (bottom < parentRect.rect.yMin + edge) dy = parentRect.rect.yMin + edge - bottom;
                if (right > parentRect.rect.xMax - edge) dx = parentRect.rect.xMax - edge - right;
                else if (left < parentRect.rect.xMin + edge) dx = parentRect.rect.xMin + edge - left;
                __instance.trans.anchoredPosition += new Vector2(dx, dy);
            }
        }
    }
    /// <summary>
    /// Scrolls the grid with the mouse wheel only while the pointer is over the viewport, using the
    /// overlay canvas camera for the hit test. Each wheel unit moves 1/(rows-visible) of the range:
    /// with 12 rows and 8 visible, one unit moves a quarter, which is one hidden row.
    /// </summary>
    public sealed class RecipeTipScroll42 : MonoBehaviour
    {
        internal ScrollRect target;
        internal int rows, visible;
        private void Update()
        {
            if (target == null || rows <= visible) return;
            RectTransform rect = target.transform as RectTransform;
            if (rect == null || !RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, UIRoot.instance.overlayCanvas.worldCamera)) return;
            float wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) > .01f) target.verticalNormalizedPosition = Mathf.Clamp01(target.verticalNormalizedPosition + wheel / Math.Max(1, rows - visible));
        }
    }
}
