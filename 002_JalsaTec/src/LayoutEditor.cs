/*
 * Lets the player rearrange recipes in the replicator window and keeps those moves across
 * sessions. Initialize parses a stored "id=grid" list into saved, and it must run before
 * ApplySaved, which reads that list. ApplySaved runs the base layouts, records each catalog
 * recipe's slot as baseline, then replays saved through Move. Harmony patches on
 * UIReplicatorWindow add a toggle button, turn recipe clicks into a pick-then-drop pair while
 * editing, block the OK button and reset the mode on close. After each successful drop, Save keeps
 * only the recipes whose slot differs from baseline and writes them back to the config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JalsaTec
{
    [HarmonyPatch]
    internal static class LayoutEditor
    {
        /// <summary>
        /// Ends up bound to the newer key; the first binding is only read as a fallback, and Save
        /// writes to this one.
        /// </summary>
        private static ConfigEntry<string> setting;
        /// <summary>
        /// True when stored values are full grid codes including the tab; false when they came from
        /// the older key, whose tab part is replaced on replay.
        /// </summary>
        private static bool crossTabFormat;
        private static bool editing;
        /// <summary>
        /// ID of the recipe chosen as move source; 0 means nothing is picked yet.
        /// </summary>
        private static int picked;
        /// <summary>
        /// Text of the toggle button created in Init; null until the window has initialised.
        /// </summary>
        private static Text label;

        internal static void Initialize(ConfigFile config)
        {
            setting = config.Bind("Catalogo", "OrdenPersonalizado", "",
                "Receta=casilla; se conserva entre versiones. Vaciar para restablecer el orden base. Edición dentro de cada pestaña.");
            // Keeps the first binding so its value can still be read after setting is rebound to
            // the newer key.
            ConfigEntry<string> legacy = setting;
            setting = config.Bind("Catalogo", "OrdenEntrePestanas29", "",
                "Formato v2: receta=casilla completa; conserva el destino entre categorías.");
            // The newer key wins as soon as it holds anything; otherwise the older value is
            // parsed.
            crossTabFormat = !string.IsNullOrEmpty(setting.Value);
            string text = crossTabFormat ? setting.Value : legacy.Value;
            saved.Clear();
            // Entries look like "id=grid" joined by ';'. Malformed or empty pieces and grids
            // rejected by Valid are skipped, and a repeated id keeps its last grid.
            foreach (string entry in text.Split(';'))
            {
                string[] parts = entry.Split('=');
                int id, grid;
                if (parts.Length == 2 && int.TryParse(parts[0], out id)
                    && int.TryParse(parts[1], out grid) && Valid(grid))
                    saved[id] = grid;
            }
        }

        /// <summary>
        /// A grid code is tab*1000 + row*100 + column. This accepts tab 1 or more, row 1 to 9 and
        /// column 1 to 17, so 2204 is tab 2, row 2, column 4.
        /// </summary>
        private static bool Valid(int grid)
        {
            return grid / 1000 > 0 && grid % 1000 / 100 >= 1 && grid % 1000 / 100 <= 9
                && grid % 100 >= 1 && grid % 100 <= 17;
        }

        /// <summary>
        /// Puts recipe id at grid and swaps it with a non-retired recipe already there, which takes
        /// the mover's old slot. Nothing changes for an unknown or retired recipe, one
        /// Plugin.CatalogGrid21a rejects, or an invalid target.
        /// </summary>
        internal static bool Move(int id, int grid)
        {
            RecipeProto recipe = LDB.recipes.Select(id);
            if (recipe == null || !Plugin.CatalogGrid21a(recipe.GridIndex) || !Valid(grid)
                || Plugin.RetiredRecipes.Contains(id))
                return false;
            int previous = recipe.GridIndex;
            // Only the first match is swapped; retired recipes sharing the slot stay where they
            // are.
            RecipeProto occupant = LDB.recipes.dataArray.FirstOrDefault(
                r => r.ID != id && r.GridIndex == grid && !Plugin.RetiredRecipes.Contains(r.ID));
            if (occupant != null)
            {
                occupant.GridIndex = previous;
                // For a recipe with one result that is not Explicit, the result item's GridIndex
                // is kept equal to the recipe's, so both move together.
                if (occupant.Results.Length == 1 && !occupant.Explicit)
                {
                    ItemProto occupantItem = LDB.items.Select(occupant.Results[0]);
                    if (occupantItem != null)
                        occupantItem.GridIndex = previous;
                }
            }
            recipe.GridIndex = grid;
            if (recipe.Results.Length == 1 && !recipe.Explicit)
            {
                ItemProto item = LDB.items.Select(recipe.Results[0]);
                if (item != null)
                    item.GridIndex = grid;
            }
            return true;
        }

        internal static void ApplySaved()
        {
            // Baseline is taken after these three calls, so Save compares against the positions
            // they leave.
            DefaultLayout11e.Apply();
            PublishedLayout38C.Apply();
            PublishedLayout46.Apply();
            baseline.Clear();
            foreach (RecipeProto recipe in LDB.recipes.dataArray.Where(r => Plugin.CatalogGrid21a(r.GridIndex)))
                baseline[recipe.ID] = recipe.GridIndex;
            // Replayed in ascending recipe ID order; because each Move swaps, a later entry can
            // displace a recipe an earlier entry just placed.
            foreach (KeyValuePair<int, int> entry in saved.OrderBy(p => p.Key))
            {
                RecipeProto recipe = LDB.recipes.Select(entry.Key);
                // Older-format entries keep the recipe's current tab and take only row and column
                // from the stored value, so a recipe at 3105 with stored 1207 goes to 3207.
                int grid = crossTabFormat ? entry.Value
                    : recipe != null ? recipe.GridIndex / 1000 * 1000 + entry.Value % 1000 : entry.Value;
                // A failed Move is ignored here and leaves the recipe at its base slot.
                Move(entry.Key, grid);
            }
        }

        /// <summary>
        /// Rebuilds saved from the live layout. A catalog recipe is kept only if it has a baseline
        /// slot and now sits elsewhere, so moving it back to its base slot drops the entry.
        /// </summary>
        private static void Save()
        {
            foreach (RecipeProto recipe in LDB.recipes.dataArray.Where(r => Plugin.CatalogGrid21a(r.GridIndex)))
            {
                int original;
                if (baseline.TryGetValue(recipe.ID, out original) && original != recipe.GridIndex)
                    saved[recipe.ID] = recipe.GridIndex;
                else
                    saved.Remove(recipe.ID);
            }
            // From here on the stored values are full grid codes, so later replays use them
            // unchanged.
            crossTabFormat = true;
            // Serialised in ID order as "id=grid;id=grid", the same shape Initialize parses.
            if (setting != null)
                setting.Value = string.Join(";", saved.OrderBy(p => p.Key)
                    .Select(p => p.Key.ToString() + "=" + p.Value.ToString()));
        }

        /// <summary>
        /// Shows the idle caption, or, while editing, the step the next click performs.
        /// </summary>
        private static void UpdateLabel()
        {
            if (label != null)
                label.text = MellatiaLocalization.L10n.Text(editing
                    ? picked == 0 ? "Move: select source" : "Move: select destination"
                    : "Move items");
        }

        /// <summary>
        /// Runs after the window's own _OnInit, at last priority. It places a toggle button beside
        /// the private instantItemSwitch control, copying that control's anchors and pivot and
        /// applying a fixed offset.
        /// </summary>
        [HarmonyPatch(typeof(UIReplicatorWindow), "_OnInit")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Init(UIReplicatorWindow __instance)
        {
            Component instantSwitch = AccessTools.Field(typeof(UIReplicatorWindow), "instantItemSwitch")
                .GetValue(__instance) as Component;
            // Without that control there is nothing to anchor to, so no button is made.
            if (instantSwitch == null)
                return;
            Transform parent = instantSwitch.transform.parent;
            // A button with this name already under the parent means init ran before, so a second
            // one is not added.
            if (parent.Find("JOSE mover") != null)
                return;
            GameObject button = new GameObject("JOSE mover",
                typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform rect = button.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            RectTransform switchRect = instantSwitch.GetComponent<RectTransform>();
            rect.anchorMin = switchRect.anchorMin;
            rect.anchorMax = switchRect.anchorMax;
            rect.pivot = switchRect.pivot;
            rect.anchoredPosition = switchRect.anchoredPosition + new Vector2(-39f, -30f);
            rect.sizeDelta = new Vector2(108f, 25f);
            button.GetComponent<Image>().color = new Color(0.13f, 0.43f, 0.55f, 0.95f);
            GameObject textObject = new GameObject("Texto", typeof(RectTransform), typeof(Text));
            RectTransform textRect = textObject.GetComponent<RectTransform>();
            textRect.SetParent(rect, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = textRect.offsetMax = Vector2.zero;
            label = textObject.GetComponent<Text>();
            // Borrows the first font found on any of the window's texts, inactive ones included.
            Text reference = __instance.GetComponentsInChildren<Text>(true).FirstOrDefault(t => t.font != null);
            if (reference != null)
                label.font = reference.font;
            label.fontSize = 13;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = Color.white;
            // Keeps the label out of raycasts; the button's Image receives the clicks.
            label.raycastTarget = false;
            // Each click flips edit mode and clears any half-finished pick.
            button.GetComponent<Button>().onClick.AddListener(() =>
            {
                editing = !editing;
                picked = 0;
                UpdateLabel();
            });
            UpdateLabel();
        }

        /// <summary>
        /// Runs before the window's handler and reads its private fields through the ___
        /// parameters. Returning false skips the original OnRecipeMouseDown, so while editing it
        /// never runs.
        /// </summary>
        [HarmonyPatch(typeof(UIReplicatorWindow), "OnRecipeMouseDown")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Click(UIReplicatorWindow __instance, BaseEventData __0, int ___mouseRecipeIndex,
            int ___currentType, RecipeProto[] ___recipeProtoArray)
        {
            if (!editing)
                return true;
            PointerEventData pointer = __0 as PointerEventData;
            // A non-left button cancels the pick; an event that is not a PointerEventData is
            // treated like a left click.
            if (pointer != null && pointer.button != PointerEventData.InputButton.Left)
            {
                picked = 0;
                UpdateLabel();
                return false;
            }
            int index = ___mouseRecipeIndex;
            // 136 slots are 8 rows of 17; clicks outside that range are swallowed.
            if (index < 0 || index >= 136)
                return false;
            // A slot past the array end or an empty slot gives null. As a source it picks nothing,
            // but it is still a valid destination.
            RecipeProto recipe = index < ___recipeProtoArray.Length ? ___recipeProtoArray[index] : null;
            if (picked == 0)
            {
                if (recipe != null)
                    picked = recipe.ID;
                UpdateLabel();
                return false;
            }
            // Destination code from the open tab and the slot: tab 2 and index 20 give row 20/17+1
            // = 2 and column 20%17+1 = 4, so 2204.
            int grid = ___currentType * 1000 + (index / 17 + 1) * 100 + index % 17 + 1;
            if (Move(picked, grid))
            {
                Save();
                // The private RefreshRecipeIcons is invoked by reflection so the swap shows at
                // once.
                AccessTools.Method(typeof(UIReplicatorWindow), "RefreshRecipeIcons").Invoke(__instance, null);
            }
            // The pick is cleared whether or not the move succeeded.
            picked = 0;
            UpdateLabel();
            return false;
        }

        /// <summary>
        /// Skips the window's OK handler while editing.
        /// </summary>
        [HarmonyPatch(typeof(UIReplicatorWindow), "OnOkButtonClick")]
        [HarmonyPrefix]
        private static bool NoCraft()
        {
            return !editing;
        }

        /// <summary>
        /// Closing the window ends edit mode and drops any pick, so reopening starts idle.
        /// </summary>
        [HarmonyPatch(typeof(UIReplicatorWindow), "_OnClose")]
        [HarmonyPostfix]
        private static void Close()
        {
            editing = false;
            picked = 0;
            UpdateLabel();
        }

        /// <summary>
        /// Recipe ID to user-chosen grid code; these are the moves that are persisted.
        /// </summary>
        private static readonly Dictionary<int, int> saved = new Dictionary<int, int>();
        /// <summary>
        /// Recipe ID to grid code as left by the base layout calls in ApplySaved.
        /// </summary>
        private static readonly Dictionary<int, int> baseline = new Dictionary<int, int>();
    }
}
