/*
 * Scales recipe processing times and building power draw by a per-mode factor, and adds a
 * galaxy-select button that chooses the mode for the next world. CaptureNormal records the
 * unscaled baseline once. Apply multiplies that baseline into the recipe protos, their cached
 * execute data and the prefab power values, then copies the new power values into every built
 * consumer. The menu button cycles Pending and saves it to config. A prefix on GameData.NewGame
 * applies Pending as each world is created, except on clients. Apply scales nothing until
 * CaptureNormal has run, and DifficultyTip29B shows the tooltip on hover and redraws the text when
 * the language changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using L10n = MellatiaLocalization.L10n;
using O = UnityEngine.Object;

namespace JalsaTec
{
    // Legacy recipe/building data are scaled as an index-aligned factor lattice.
    // Modern recipes run directly from ProductionEntry, so SyncExecutionTime is also mandatory.

    internal static class Difficulty29B
    {
        /// <summary>
        /// Current is the mode in force and Pending is the mode chosen for the next new world; both
        /// index Factors, where 0 is Easy, 1 Normal and 2 Hard.
        /// </summary>
        internal static int Current = 1, Pending = 1;
        internal static bool NewWorldPending;
        internal static readonly double[] Factors = { .65, 1, 1.5 };
        /// <summary>
        /// Unscaled TimeSpend per recipe ID. Apply always scales from these values, so switching
        /// modes repeatedly never compounds the factors.
        /// </summary>
        private static readonly Dictionary<int, int> Times = new Dictionary<int, int>();
        /// <summary>
        /// Unscaled work and idle energy per tick for each prefab, stored in that order. Items that
        /// share a PrefabDesc have one entry.
        /// </summary>
        private static readonly Dictionary<PrefabDesc, long[]> Powers = new Dictionary<PrefabDesc, long[]>();
        /// <summary>
        /// These execute-data fields are reached by reflection so that SyncExecutionTime can
        /// overwrite the cached copy of each recipe's time.
        /// </summary>
        private static readonly FieldInfo ExecutionTime = AccessTools.Field(typeof(RecipeExecuteData), "timeSpend");
        private static readonly FieldInfo ExecutionExtraTime = AccessTools.Field(typeof(RecipeExecuteData), "extraTimeSpend");
        internal static ConfigEntry<int> PendingConfig;

        internal static void CaptureNormal()
        {
            // Captures only once. A later call would read TimeSpend values that Apply may already
            // have scaled.
            if (Times.Count > 0) return;
            // Recipes with a TimeSpend below 1 are not captured, so Apply never rescales them.
            foreach (var r in LDB.recipes.dataArray) { if (r.TimeSpend < 1) continue; Times[r.ID] = r.TimeSpend; }
            foreach (var it in LDB.items.dataArray) if (it.prefabDesc != null && !Powers.ContainsKey(it.prefabDesc)) Powers[it.prefabDesc] = new[] { it.prefabDesc.workEnergyPerTick, it.prefabDesc.idleEnergyPerTick };
        }
        internal static void RefreshMegaNormal()
        {
            // Mega Assembler gearing depends on the explicitly selected
            // difficulty.  Preserve 1.1/1.25/1.5, but under Normal capture those
            // three recipe speeds as the active baseline before factoring them.
            // Outside Normal the live TimeSpend is already scaled, so reading it would corrupt the
            // baseline.
            if (Current != 1 || Times.Count == 0) return;
            // Recipes that LDB cannot find are skipped and keep whatever baseline they had.
            foreach (int recipeId in Plugin.MegaRecipeIds21)
            {
                var recipe = LDB.recipes.Select(recipeId);
                if (recipe == null) continue;
                Times[recipeId] = recipe.TimeSpend;
            }
        }

        internal static void Apply(int mode)
        {
            // An out-of-range mode throws before Current or any data changes.
            if (mode < 0 || mode > 2) throw new System.IO.InvalidDataException("Astral: dificultad inválida");
            // Without a captured baseline, only Current is updated and nothing is scaled.
            Current = mode; if (Times.Count == 0) return; double factor = Factors[mode];
            foreach (var r in LDB.recipes.dataArray)
            {
                if (!Times.TryGetValue(r.ID, out int t)) continue;
                // Example: a baseline of 60 becomes 90 under Hard and 39 under Easy. A baseline of
                // 1 under Easy rounds 0.65 to 1. Math.Max keeps every time at least 1.
                r.TimeSpend = Math.Max(1, (int)Math.Round(t * factor));
                SyncExecutionTime(r);
            }
            foreach (var kv in Powers)
            {
                // Power is not clamped. A baseline of 0 stays 0, and under Easy a baseline of 10
                // becomes round(6.5), which is 6 because Math.Round rounds halves to even.
                kv.Key.workEnergyPerTick = (long)Math.Round(kv.Value[0] * factor);
                kv.Key.idleEnergyPerTick = (long)Math.Round(kv.Value[1] * factor);
            }
            // Consumers that are already built keep their own copy of the energy values, so
            // changing the prefabs alone would not affect existing buildings.
            RefreshAllConsumers();
            if (Plugin.Instance != null)
            {
                // Logs one fixed recipe ID as a sample, showing both its live time and its
                // captured baseline (0 when absent).
                var sample = LDB.recipes.Select(9344);
                UnityEngine.Debug.Log("ASTRAL DIFFICULTY | mode=" + mode + " factor=" + factor + " recipe9344=" + (sample==null?0:sample.TimeSpend) + " captured=" + (Times.ContainsKey(9344)?Times[9344]:0));
            }
        }

        internal static void SyncExecutionTime(RecipeProto recipe)
        {
            // This does nothing when the execute cache has not been built yet or does not contain
            // this recipe.
            if (RecipeProto.recipeExecuteData == null || !RecipeProto.recipeExecuteData.TryGetValue(recipe.ID, out var execute)) return;
            // The cached execute data keeps its own copy of the time, scaled by 10000 and 100000.
            // A TimeSpend of 60 stores 600000 and 6000000; checked throws instead of wrapping once
            // TimeSpend exceeds 21474.
            ExecutionTime.SetValue(execute, checked(recipe.TimeSpend * 10000));
            ExecutionExtraTime.SetValue(execute, checked(recipe.TimeSpend * 100000));
        }
        internal static void RefreshAllConsumers()
        {
            // Nothing is done when no game data or factory list is loaded.
            if (GameMain.data?.factories == null) return;
            foreach (var f in GameMain.data.factories)
            {
                if (f?.powerSystem?.consumerPool == null || f.entityPool == null) continue;
                var pool = f.powerSystem.consumerPool;
                // Slot 0 is skipped. So is any slot whose id differs from its index, or whose
                // entity id is not positive.
                for (int i = 1; i < pool.Length; i++)
                {
                    int eid = pool[i].entityId;
                    // Entity ids outside the pool are skipped rather than indexed.
                    if (pool[i].id != i || eid <= 0 || eid >= f.entityPool.Length) continue;
                    // The values copied here are the prefab values that Apply has just scaled.
                    var proto = LDB.items.Select(f.entityPool[eid].protoId)?.prefabDesc;
                    if (proto == null) continue;
                    pool[i].workEnergyPerTick = proto.workEnergyPerTick;
                    pool[i].idleEnergyPerTick = proto.idleEnergyPerTick;
                }
            }
        }

        internal static void Install(Harmony h)
        {
            if (Plugin.Instance != null)
            {
                // The saved value is clamped to 0..2 on read, so an edited config file cannot
                // index outside Factors.
                PendingConfig = Plugin.Instance.Config.Bind("Dificultad", "ModoSiguientePartida", 1, "0 Easy, 1 Normal, 2 Hard.");
                Pending = Math.Max(0, Math.Min(2, PendingConfig.Value));
            }
            h.PatchAll(typeof(DifficultyMenu29B));
            // Virtual-machine identity refresh may run both AddPlayer and AddStarData;
            // changing configuration there leaves the current factories half-normal.
            // Runs before NewGame so the new world starts with the pending mode already applied.
            h.Patch(AccessTools.Method(typeof(GameData), "NewGame"), prefix: new HarmonyMethod(typeof(Difficulty29B), "NewWorld") { priority = Priority.Last });
            // Network support is installed only when the Nebula API type can be found at runtime.
            if (AccessTools.TypeByName("NebulaAPI.NebulaModAPI") != null) DifficultyNetwork29B.Install();
        }
        private static void NewWorld()
        {
            // Reset the per-world resource suppression/production
            // counters before Phase B runs and captures its pristine baseline.
            ResourceBalance45.BeginWorld();
            NewWorldPending = true;
            // Only non-clients apply Pending here; a client's factors are left to the host.
            if (!DifficultyNetwork29B.IsClient) Apply(Pending);
        }
    }

    [HarmonyPatch(typeof(UIGalaxySelect), "_OnOpen")]
    internal static class DifficultyMenu29B
    {
        /// <summary>
        /// Runs last and after the named mods, so their changes to the window are already in place
        /// when Place positions the button.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyAfter("org.LoShin.GenesisBook", "dsp.galactic-scale.2")]
        private static void Open(UIGalaxySelect __instance)
        {
            // Recreating this control on every _OnOpen left an
            // uncertain owner/root. Adopt the one surviving instance and refresh it;
            // a fresh instance is the explicit CreateNew branch below.
            RectTransform existing = __instance.GetComponentsInChildren<RectTransform>(true)
                .FirstOrDefault(t => t.name == "astral-difficulty");
            // An existing control is only repositioned, rebound to this window and relabelled.
            // This keeps a second click listener from being added.
            if (existing != null)
            {
                DifficultyLayout37G.Place(__instance, existing);
                existing.GetComponent<DifficultyTip29B>().Configure(__instance);
                Refresh(__instance, existing);
                return;
            }
            var go = new GameObject("astral-difficulty", typeof(RectTransform), typeof(Image), typeof(Button), typeof(DifficultyTip29B));
            go.transform.SetParent(__instance.startButtonRect.parent, false);
            var rt = go.GetComponent<RectTransform>();
            // This bottom-left position is only provisional, because Place moves and resizes the
            // control right afterwards.
            rt.anchorMin = new Vector2(0, 0); rt.anchorMax = new Vector2(0, 0); rt.pivot = new Vector2(0, 0);
            rt.anchoredPosition = new Vector2(32, 32);
            rt.sizeDelta = new Vector2(225, 40);
            go.GetComponent<Image>().color = new Color(.13f, .38f, .49f, .98f);
            // Same DSP-owned checkbox geometry as the weak-resource toggle.
            DifficultyLayout37G.Place(__instance, rt);

            var caption = new GameObject("caption", typeof(RectTransform), typeof(Text));
            caption.transform.SetParent(go.transform, false);
            var text = caption.GetComponent<Text>();
            text.font = __instance.startButtonText.font; text.fontSize = 18; text.alignment = TextAnchor.MiddleCenter; text.color = Color.white; text.raycastTarget = false; text.rectTransform.sizeDelta = new Vector2(275, 44);
            Action refresh = () => Refresh(__instance, go.transform);
            refresh();
            // Each click cycles Pending through 0, 1, 2 and back to 0. Writing it to the config
            // entry keeps the choice for later sessions.
            go.GetComponent<Button>().onClick.AddListener(() => { Difficulty29B.Pending = (Difficulty29B.Pending + 1) % 3; if (Difficulty29B.PendingConfig != null) Difficulty29B.PendingConfig.Value = Difficulty29B.Pending; refresh(); });
            var panel = new GameObject("tooltip", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(go.transform, false);
            panel.GetComponent<Image>().color = new Color(.04f, .10f, .15f, .98f);
            var pr = panel.GetComponent<RectTransform>(); pr.sizeDelta = new Vector2(440, 80); pr.anchoredPosition = new Vector2(100, 70);
            // The body is cloned from the caption so that it inherits the font, colour and
            // alignment already set there.
            var body = O.Instantiate(caption, panel.transform, false).GetComponent<Text>();
            body.fontSize = 14; body.rectTransform.sizeDelta = new Vector2(425, 72);
            body.text = L10n.Text("Easy: processing time and power ×0.65 · Normal: ×1\nHard: processing time and power ×1.5\nIngredients, yields, resources and research are unchanged.\nSaved per game; the host sets the mode in multiplayer.");
            go.GetComponent<DifficultyTip29B>().panel = panel;
            go.GetComponent<DifficultyTip29B>().Configure(__instance);
            // The tooltip panel starts hidden; DifficultyTip29B shows it on pointer enter.
            Refresh(__instance, go.transform); panel.SetActive(false);
        }
        internal static void Refresh(UIGalaxySelect owner, Transform root)
        {
            // Pending selects the English mode name, and the whole caption is then passed through
            // localization.
            var t = root.Find("caption")?.GetComponent<Text>(); if (t != null) { L10n.ConfigureMenuText(t, owner.startButtonText.font, 18); t.text = L10n.Text("Astral difficulty: " + new[] { "Easy", "Normal", "Hard" }[Difficulty29B.Pending]); }
            var tip = root.Find("tooltip"); if (tip != null) { var tt = tip.GetComponentInChildren<Text>(true); if (tt != null) { L10n.ConfigureMenuText(tt, owner.startButtonText.font, 14); tt.text = L10n.Text("Easy: processing time and power ×0.65 · Normal: ×1\nHard: processing time and power ×1.5\nIngredients, yields, resources and research are unchanged.\nSaved per game; the host sets the mode in multiplayer."); } }
        }
    }

    public sealed class DifficultyTip29B : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// locale starts at int.MinValue so that the first LateUpdate after Configure always
        /// redraws the text.
        /// </summary>
        internal GameObject panel; private UIGalaxySelect owner; private int locale = int.MinValue;
        /// <summary>
        /// Resetting locale forces a redraw on the next frame, even when the language has not
        /// changed.
        /// </summary>
        internal void Configure(UIGalaxySelect window) { owner = window; locale = int.MinValue; }
        /// <summary>
        /// Redraws only when the game's current language LCID differs from the one last drawn.
        /// </summary>
        private void LateUpdate() { if (owner != null && locale != Localization.CurrentLanguageLCID) { locale = Localization.CurrentLanguageLCID; DifficultyMenu29B.Refresh(owner, transform); } }
        public void OnPointerEnter(PointerEventData e) { if (panel != null) panel.SetActive(true); }
        public void OnPointerExit(PointerEventData e) { if (panel != null) panel.SetActive(false); }
    }
}
