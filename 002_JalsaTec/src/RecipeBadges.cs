/*
 * Builds research costs and migrates saved research progress when a tech's hash count changes, and
 * marks recipe variants with small round badges in the replicator grid, recipe picker and
 * tech-tree unlock icons. RefreshKinds classifies recipes into the shared Kinds map, rebuilding it
 * only when the recipe array reference changes. Every badge path calls RefreshKinds before reading
 * Kinds, and builds the two sprites lazily on first use. UI badge objects are pooled per parent or
 * per icon in weak tables, so they are reused across refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using MellatiaLocalization;
using UnityEngine;
using UnityEngine.UI;

namespace JalsaTec
{
    internal static class ResearchBalance34B
    {
        /// <summary>
        /// Keyed by the same id used in GameHistoryData.techStates; Sync migrates only the entries
        /// listed here.
        /// </summary>
        internal static readonly Dictionary<int, Baseline> Baselines = new Dictionary<int, Baseline>();
        /// <summary>
        /// MigrateState uses OldHashes to spot unmigrated states, NewHashes as the target total,
        /// and CostMultiplier as an extra divisor on uploaded progress.
        /// </summary>
        internal sealed class Baseline { internal long OldHashes, NewHashes; internal int CostMultiplier; }

        /// <summary>
        /// Returns 5 when every item is 6001, 6 when all are 6001, 6002 or Photon, and 7 otherwise.
        /// An empty array gives 5.
        /// </summary>
        internal static int Multiplier(int[] items) => items.All(id => id == 6001) ? 5 : items.All(id => id == 6001 || id == 6002 || id == Plugin.Photon) ? 6 : 7;
        /// <summary>
        /// Euclid's algorithm, used with Aggregate to reduce all counts to their common divisor,
        /// e.g. Gcd(12, 18) = 6.
        /// </summary>
        private static int Gcd(int a, int b) { while (b != 0) { int r = a % b; a = b; b = r; } return a; }
        /// <summary>
        /// Searches the divisors of gcd·3600 in 1..3600 for the HashNeeded closest to max·360, and
        /// on ties keeps the smallest denominator. Example: counts {2, 4} give gcd 2, numerator
        /// 7200 and target 1440; denominator 5 hits 1440 exactly, so ItemPoints become {5, 10}, and
        /// 1440·5 = 2·3600.
        /// </summary>
        internal static void Configure(TechProto tech, int[] counts)
        {
            if (counts == null || counts.Length == 0 || counts.Any(n => n <= 0)) throw new ArgumentException("Positive matrix counts required");
            // Every count is a multiple of the divisor, so any value that divides gcd·3600 also
            // divides each n·3600, which keeps the later division whole.
            int divisor = counts.Aggregate(Gcd); long numerator = (long)divisor * 3600, target = (long)counts.Max() * 360, best = 0, score = long.MaxValue;
            for (long denominator = 1; denominator <= 3600; denominator++) if (numerator % denominator == 0) { long value = numerator / denominator, error = Math.Abs(value - target); if (error < score) { best = value; score = error; } }
            if (best <= 0) throw new InvalidOperationException("Cannot encode research counts");
            // The checked cast throws OverflowException if a point value exceeds int range.
            tech.HashNeeded = best; tech.ItemPoints = counts.Select(n => checked((int)((long)n * 3600 / best))).ToArray();
            for (int i = 0; i < counts.Length; i++) if (best * tech.ItemPoints[i] != (long)counts[i] * 3600) throw new InvalidOperationException("Inexact research cost");
        }

        /// <summary>
        /// Returns false for unlocked techs, states already at NewHashes, and states whose total is
        /// not OldHashes, so a second call leaves a state alone. Example: Old 1000, New 4000,
        /// multiplier 2 and 500 uploaded give floor(500·4000/1000/2) = 1000.
        /// </summary>
        internal static bool MigrateState(ref TechState state, Baseline baseline)
        {
            if (state.unlocked || state.hashNeeded == baseline.NewHashes || state.hashNeeded != baseline.OldHashes) return false;
            // Decimal arithmetic keeps uploaded·NewHashes from overflowing long. Negative progress
            // counts as 0, and the result never exceeds NewHashes.
            state.hashUploaded = Math.Min(baseline.NewHashes, (long)Math.Floor(Math.Max(0, state.hashUploaded) * (decimal)baseline.NewHashes / baseline.OldHashes / baseline.CostMultiplier));
            state.hashNeeded = baseline.NewHashes; return true;
        }

        internal static void Sync(GameHistoryData history)
        {
            // Clients skip this, so only the non-client side rewrites tech states.
            if (history?.techStates == null || DifficultyNetwork29B.IsClient) return;
            // The migrated state is stored back into the dictionary under the same key.
            foreach (var pair in Baselines) if (history.techStates.TryGetValue(pair.Key, out TechState state) && MigrateState(ref state, pair.Value)) history.techStates[pair.Key] = state;
        }
    }

    [HarmonyPatch]
    internal static class RecipeBadges
    {
        /// <summary>
        /// Recipe id to badge kind: true means pro, false means advanced, and an absent id gets no
        /// badge ("N" in VariantLabel).
        /// </summary>
        private static readonly Dictionary<int, bool> Kinds = new Dictionary<int, bool>();
        /// <summary>
        /// Badge pool per grid parent. Entries drop when the RectTransform is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<RectTransform, List<Image>> Views = new ConditionalWeakTable<RectTransform, List<Image>>();
        /// <summary>
        /// One badge holder per tech unlock icon. It is created only once that icon first needs a
        /// badge.
        /// </summary>
        private static readonly ConditionalWeakTable<Image, RewardView> RewardViews = new ConditionalWeakTable<Image, RewardView>();
        private sealed class RewardView { internal Image Badge; }
        private static Sprite advanced, pro;
        /// <summary>
        /// Shared by both catch blocks, so only the first exception is logged.
        /// </summary>
        private static bool warned;
        /// <summary>
        /// Array reference last classified. Invalidate sets it to null so the next RefreshKinds
        /// rebuilds.
        /// </summary>
        private static RecipeProto[] classified;
        internal static void Invalidate() { classified = null; }
        /// <summary>
        /// The stored flag survives the next rebuild only as an ordering hint, because RefreshKinds
        /// clears Kinds.
        /// </summary>
        internal static void Register(int id, bool isPro) { Kinds[id] = isPro; Invalidate(); }
        internal static void RefreshKinds()
        {
            // A reference compare, so replacing LDB.recipes.dataArray triggers reclassification.
            if (classified == LDB.recipes.dataArray) return;
            classified = LDB.recipes.dataArray;
            var hints = new Dictionary<int, bool>(Kinds);
            Kinds.Clear();
            // Only eligible single-result recipes are grouped by their product, and only products
            // made by two or more recipes get badges.
            foreach (var g in LDB.recipes.dataArray.Where(r => Plugin.CatalogGrid21a(r.GridIndex) && !Plugin.RetiredRecipes.Contains(r.ID) && r.Results != null && r.Results.Length == 1).GroupBy(r => r.Results[0]).Where(g => g.Count() > 1))
            {
                // Order: non-Explicit recipes first, then ones not hinted as pro, then by ID. The
                // first stays unbadged, the second is advanced and the rest are pro. Example:
                // non-explicit 10 and explicit 15 and 20 give 10 none, 15 advanced, 20 pro.
                var ordered = g.OrderBy(r => r.Explicit ? 1 : 0).ThenBy(r => hints.ContainsKey(r.ID) && hints[r.ID] ? 1 : 0).ThenBy(r => r.ID).ToArray();
                for (int i = 1; i < ordered.Length; i++) Kinds[ordered[i].ID] = i >= 2;
            }
            // Recipes 9460 and 9461 always carry the pro badge.
            foreach (int extra in new[] { 9460, 9461 }) if (LDB.recipes.Exist(extra)) Kinds[extra] = true;
            // Drops any grouped entry for 31 before the fixed assignments below, which apply only
            // to recipes that exist, sit in the catalog grid and are not retired.
            Kinds.Remove(31);
            foreach (var known in new[] { new[] { 32, 0 }, new[] { 9292, 1 } })
            {
                RecipeProto recipe = LDB.recipes.Select(known[0]);
                if (recipe != null && Plugin.CatalogGrid21a(recipe.GridIndex) && !Plugin.RetiredRecipes.Contains(recipe.ID)) Kinds[recipe.ID] = known[1] == 1;
            }
            Kinds.Remove(74);
            foreach (var known in new[] { new[] { 541, 0 }, new[] { 9299, 1 } })
            {
                RecipeProto recipe = LDB.recipes.Select(known[0]);
                if (recipe != null && Plugin.CatalogGrid21a(recipe.GridIndex) && !Plugin.RetiredRecipes.Contains(recipe.ID)) Kinds[recipe.ID] = known[1] == 1;
            }
            // Runs last, so recipes producing 6266 lose their badge even if set above.
            foreach (RecipeProto recipe in LDB.recipes.dataArray.Where(r => r.Results != null && r.Results.Contains(6266))) Kinds.Remove(recipe.ID);
        }

        /// <summary>
        /// Priority 0 is Harmony's lowest, so this postfix runs after the others. Triple-underscore
        /// parameters receive the window's private fields.
        /// </summary>
        [HarmonyPatch(typeof(UIReplicatorWindow), "RefreshRecipeIcons"), HarmonyPostfix, HarmonyPriority(0)]
        private static void Replicator(Image ___recipeBg, RecipeProto[] ___recipeProtoArray)
        {
            if (___recipeBg != null) Refresh(___recipeBg.rectTransform, ___recipeProtoArray);
        }

        [HarmonyPatch(typeof(UIRecipePicker), "RefreshIcons"), HarmonyPostfix]
        private static void Picker(RawImage ___iconImage, RecipeProto[] ___protoArray)
        {
            if (___iconImage != null) Refresh(___iconImage.rectTransform, ___protoArray);
        }

        /// <summary>
        /// Unlock icon i is matched to unlockRecipeArray[i]. Icons past the array end or without a
        /// badgeable recipe hide any earlier badge.
        /// </summary>
        [HarmonyPatch(typeof(UITechNode), "UpdateInfoComplete"), HarmonyPostfix]
        private static void TechnologyRewards(TechProto ___techProto, Image[] ___unlockIcons)
        {
            if (___techProto == null || ___unlockIcons == null) return;
            try
            {
                RecipeProto[] recipes = ___techProto.unlockRecipeArray;
                RefreshKinds();
                if (advanced == null) advanced = MakeBadge(false);
                if (pro == null) pro = MakeBadge(true);
                for (int i = 0; i < ___unlockIcons.Length; i++)
                {
                    Image icon = ___unlockIcons[i];
                    if (icon == null) continue;
                    // isPro starts as false because short-circuiting can skip TryGetValue.
                    bool isPro = false, show = recipes != null && i < recipes.Length && recipes[i] != null && ShowBadge(recipes[i].ID) && Kinds.TryGetValue(recipes[i].ID, out isPro);
                    if (!RewardViews.TryGetValue(icon, out RewardView view))
                    {
                        if (!show) continue;
                        view = new RewardView(); RewardViews.Add(icon, view);
                    }
                    Image badge = view.Badge;
                    // Hides a badge left over when the icon now shows a recipe without one.
                    if (!show) { if (badge != null && badge.gameObject.activeSelf) badge.gameObject.SetActive(false); continue; }
                    if (badge == null)
                    {
                        // A 12×12 child anchored to the icon's top-left corner. raycastTarget is
                        // off, so clicks still reach the icon.
                        var go = new GameObject("JOSE variante recompensa", typeof(RectTransform), typeof(Image)); go.layer = icon.gameObject.layer;
                        go.transform.SetParent(icon.transform, false); badge = go.GetComponent<Image>(); badge.raycastTarget = false;
                        var rt = badge.rectTransform; rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f); rt.pivot = new Vector2(.5f, .5f);
                        rt.sizeDelta = new Vector2(12f, 12f); rt.anchoredPosition = new Vector2(3f, -3f); badge.color = Color.white;
                        view.Badge = badge;
                    }
                    Sprite sprite = isPro ? pro : advanced; if (badge.sprite != sprite) badge.sprite = sprite;
                    if (!badge.gameObject.activeSelf) badge.gameObject.SetActive(true);
                }
            }
            catch (Exception error) { if (!warned) Debug.LogWarning("Astral: distintivos del árbol: " + error.Message); warned = true; }
        }

        /// <summary>
        /// Null Results or Items count as empty. A missing recipe, the two listed ids, machine
        /// results, result 8274 or 6264, and ingredient 9500 all suppress the badge.
        /// </summary>
        internal static bool ShowBadge(int id)
        {
            if (id == 713 || id == 550) return false;
            RecipeProto recipe = LDB.recipes.Select(id);
            if (recipe == null) return false;
            if ((recipe.Results ?? new int[0]).Any(item => Cosmic46.IsMachine(item) || item == 8274 || item == 6264)) return false;
            return !(recipe.Items ?? new int[0]).Contains(9500);
        }

        /// <summary>
        /// Returns "P" for pro, "A" for advanced and "N" when the recipe has no variant entry.
        /// </summary>
        internal static string VariantLabel(int recipe) { RefreshKinds(); return Kinds.TryGetValue(recipe, out bool pro) ? pro ? "P" : "A" : "N"; }
        /// <summary>Same normalized variant sprite used by production and tree badges.</summary>
        internal static Sprite BadgeFor(int recipe)
        {
            if (!ShowBadge(recipe)) return null;
            RefreshKinds();
            if (!Kinds.TryGetValue(recipe, out bool isPro)) return null;
            if (advanced == null) advanced = MakeBadge(false);
            if (pro == null) pro = MakeBadge(true);
            return isPro ? pro : advanced;
        }

        /// <summary>
        /// Draws an 80×80 disc centred on 39.5 so it is symmetric over pixel centres. Distances 28
        /// to 36 form a light ring, anything below 28 takes the variant colour, and pixels beyond
        /// are transparent.
        /// </summary>
        private static Sprite MakeBadge(bool isPro)
        {
            var texture = new Texture2D(80, 80, TextureFormat.RGBA32, false);
            var pixels = new Color32[6400];
            Color32 color = isPro ? new Color32(244, 146, 218, 255) : new Color32(99, 227, 248, 255), paper = new Color32(240, 250, 255, 255), blank = new Color32(0, 0, 0, 0);
            for (int y = 0; y < 80; y++) for (int x = 0; x < 80; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), new Vector2(39.5f, 39.5f));
                pixels[y * 80 + x] = distance < 36f ? (distance > 28f ? paper : color) : blank;
            }
            texture.SetPixels32(pixels); texture.Apply(false, false);
            // At 100 pixels per unit the sprite spans 0.8 units, and the Image sizeDelta sets its
            // on-screen size.
            return Sprite.Create(texture, new Rect(0f, 0f, 80f, 80f), new Vector2(.5f, .5f), 100f);
        }

        /// <summary>
        /// Adds an eighth row label. If a "VIII" label already exists it is only activated;
        /// otherwise "VII" is cloned and moved down 46, the row pitch Refresh uses.
        /// </summary>
        [HarmonyPatch(typeof(UIReplicatorWindow), "_OnInit"), HarmonyPostfix, HarmonyPriority(0)]
        private static void RowEight(UIReplicatorWindow __instance)
        {
            Text[] texts = __instance.recipeGroup.GetComponentsInChildren<Text>(true);
            Text vIII = texts.FirstOrDefault(t => t.text.Trim() == "VIII");
            if (vIII != null) { vIII.gameObject.SetActive(true); return; }
            Text vII = texts.FirstOrDefault(t => t.text.Trim() == "VII"); if (vII == null) return;
            var label = UnityEngine.Object.Instantiate(vII.gameObject, vII.transform.parent, false);
            label.name = "JOSE fila VIII"; label.GetComponent<Text>().text = L10n.Text("VIII");
            label.GetComponent<RectTransform>().anchoredPosition = vII.rectTransform.anchoredPosition + new Vector2(0f, -46f);
            label.SetActive(true);
        }

        /// <summary>
        /// Places badges on a 17-column grid with a 46-unit pitch, inset 9 from the top-left of
        /// each cell, and covers at most 136 slots (8 rows). Example: i = 20 is column 3, row 1, so
        /// the badge sits at (147, -55).
        /// </summary>
        internal static void Refresh(RectTransform parent, RecipeProto[] recipes)
        {
            if (recipes == null) return;
            try
            {
                RefreshKinds();
                if (advanced == null) advanced = MakeBadge(false); if (pro == null) pro = MakeBadge(true);
                List<Image> list = Views.GetOrCreateValue(parent);
                int used = 0;
                for (int i = 0; i < Math.Min(recipes.Length, 136); i++)
                {
                    RecipeProto recipe = recipes[i]; if (recipe == null) continue;
                    if (!Kinds.TryGetValue(recipe.ID, out bool isPro) || !ShowBadge(recipe.ID)) continue;
                    // Grows the pool only when every existing image is already used in this pass.
                    if (used == list.Count)
                    {
                        var go = new GameObject("JOSE variante", typeof(RectTransform), typeof(Image)); go.layer = parent.gameObject.layer;
                        go.transform.SetParent(parent, false); var image = go.GetComponent<Image>(); image.maskable = false; image.raycastTarget = false;
                        image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0f, 1f); image.rectTransform.sizeDelta = new Vector2(14f, 14f);
                        list.Add(image);
                    }
                    Image badge = list[used++]; badge.sprite = isPro ? pro : advanced; badge.color = Color.white; badge.preserveAspect = false; badge.rectTransform.sizeDelta = new Vector2(14f, 14f);
                    // SetAsLastSibling draws the badge above the icons added to the same parent.
                    badge.rectTransform.anchoredPosition = new Vector2(i % 17 * 46 + 9, -(i / 17) * 46 - 9); badge.transform.SetAsLastSibling(); badge.gameObject.SetActive(true);
                }
                // Pooled images not used this time are hidden rather than destroyed.
                for (int i = used; i < list.Count; i++) list[i].gameObject.SetActive(false);
            }
            catch (Exception error) { if (!warned) Debug.LogWarning("Astral: no se pudo refrescar un distintivo: " + error.Message); warned = true; }
        }
    }
}
