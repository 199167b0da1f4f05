/*
 * Adds optional Galactic Scale vein-label support and adjusts the game catalog. The label side
 * uses reflection only: it extends the VeinTips dictionary with ids 15–28 and adds checkbox
 * controls for ids 21–28 next to the existing vein-tip options. Release45 and Release44 rewrite
 * grid slots, recipe inputs, timings and one tech's prerequisites, costs and tree position. Each
 * ends by invalidating the RecipeBadges, TierAccess35B and MachineRecipeTip42 caches.
 * TabGeometry35 lays tab buttons out in a fixed-pitch row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace JalsaTec
{
    internal static class VeinLabels385
    {
        /// <summary>
        /// Returns quietly when Galactic Scale is absent, and warns when the getter or Init is
        /// missing. It patches both methods, then runs SettingsReady at once on an existing
        /// GS2.Config, so those settings get the controls without waiting for another Init call.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Type type = AccessTools.TypeByName("GalacticScale.GS2MainSettings");
            if (type == null) return;
            MethodInfo getter = AccessTools.PropertyGetter(type, "VeinTips");
            MethodInfo init = AccessTools.Method(type, "Init");
            if (getter == null || init == null)
            {
                Debug.LogWarning("Astral: Galactic Scale vein-label API unavailable; no label patch installed.");
                return;
            }
            harmony.Patch(getter, postfix: new HarmonyMethod(typeof(VeinLabels385), nameof(Visibility)));
            harmony.Patch(init, postfix: new HarmonyMethod(typeof(VeinLabels385), nameof(SettingsReady)));
            Type gs2 = type.Assembly.GetType("GalacticScale.GS2");
            object config = gs2 == null ? null : AccessTools.Field(gs2, "Config")?.GetValue(null);
            if (config != null) SettingsReady(config);
        }

        /// <summary>
        /// Only missing ids in 15..28 are filled, so existing entries win. A dictionary holding
        /// 1..14 gains 14 entries, and a null dictionary is left alone.
        /// </summary>
        internal static void Extend(Dictionary<int, bool> values, Func<int, bool> preference)
        {
            if (values == null) return;
            for (int id = 15; id <= 28; id++) if (!values.ContainsKey(id)) values[id] = preference(id);
        }

        /// <summary>
        /// Postfix on the VeinTips getter. Each added id is read through
        /// Preferences.GetBool("veinTip" + id, true), so an id with no stored preference counts as
        /// shown.
        /// </summary>
        private static void Visibility(object __instance, ref Dictionary<int, bool> __result)
        {
            object prefs = AccessTools.Field(__instance.GetType(), "Preferences").GetValue(__instance);
            MethodInfo get = AccessTools.Method(prefs.GetType(), "GetBool", new[] { typeof(string), typeof(bool) });
            Extend(__result, id => (bool)get.Invoke(prefs, new object[] { "veinTip" + id, true }));
        }

        /// <summary>
        /// Indexed by id - 21, giving one name for each id from 21 to 28.
        /// </summary>
        private static readonly string[] Names = { "Nebulite", "Aurite", "Horizonite", "Neutronite", "Germanite", "Zirconite", "Magma", "Mercury" };
        /// <summary>
        /// Depth-first search that returns the list directly holding an option keyed "veinTip1".
        /// Otherwise it descends into each option's Data.options list, and returns null if nothing
        /// matches.
        /// </summary>
        private static IList FindVeinOptions(IList options)
        {
            if (options == null) return null;
            foreach (object option in options)
            {
                if (option == null) continue;
                string key = AccessTools.Field(option.GetType(), "key")?.GetValue(option) as string;
                if (key == "veinTip1") return options;
                object data = AccessTools.Property(option.GetType(), "Data")?.GetValue(option, null);
                IList nested = data == null ? null : AccessTools.Field(data.GetType(), "options")?.GetValue(data) as IList;
                IList found = FindVeinOptions(nested);
                if (found != null) return found;
            }
            return null;
        }
        /// <summary>
        /// Keeps reflection failures from escaping the patched Init, turning them into a warning.
        /// </summary>
        private static void SettingsReady(object __instance)
        {
            try { AddOptions(__instance); }
            catch (Exception e) { Debug.LogWarning("Astral: vein labels enabled, but optional GS label controls could not be added: " + e.Message); }
        }
        /// <summary>
        /// Depends on exactly one 8-parameter GSUI constructor whose first parameter accepts the
        /// settings object; Single throws otherwise, and SettingsReady catches it. Returns how many
        /// controls were created.
        /// </summary>
        internal static int AddOptions(object settings)
        {
            IList all = AccessTools.Property(settings.GetType(), "Options").GetValue(settings, null) as IList;
            IList options = FindVeinOptions(all);
            if (options == null) return 0;
            Type controlType = settings.GetType().Assembly.GetType("GalacticScale.GSUI");
            ConstructorInfo ctor = controlType.GetConstructors().Single(c => c.GetParameters().Length == 8 && c.GetParameters()[0].ParameterType.IsInstanceOfType(settings));
            FieldInfo keyField = AccessTools.Field(controlType, "key");
            FieldInfo callbackField = AccessTools.Field(controlType, "callback");
            FieldInfo postfixField = AccessTools.Field(controlType, "postfix");
            PropertyInfo postfixProperty = AccessTools.Property(controlType, "postfix");
            // The delegate type comes from the callback field itself, so it matches what GSUI
            // stores, and it is bound to this settings instance.
            Delegate update = Delegate.CreateDelegate(callbackField.FieldType, settings, AccessTools.Method(settings.GetType(), "UpdateVeinDetail"));
            int added = 0;
            for (int id = 21; id <= 28; id++)
            {
                string key = "veinTip" + id;
                // Skipping keys already present keeps repeated calls from duplicating controls.
                // Install and the Init postfix can both reach here: a first call adds 8, a later
                // one adds 0.
                if (options.Cast<object>().Any(o => o != null && (string)keyField.GetValue(o) == key)) continue;
                object option = ctor.Invoke(new object[] { settings, key, MellatiaLocalization.L10n.Text("Show " + Names[id - 21] + " Vein Labels"), "Checkbox", true, null, null, MellatiaLocalization.L10n.Text("Show Astral deposits when vein distribution is enabled.") });
                // The default callback wraps UpdateVeinDetail, so toggling a checkbox goes through
                // the settings' own update method.
                callbackField.SetValue(option, AccessTools.Method(controlType, "CreateDefaultCallback").Invoke(option, new object[] { update }));
                object postfix = AccessTools.Method(controlType, "CreateDefaultPostfix").Invoke(option, null);
                // GSUI may expose postfix as a field or as a property, and whichever is found is
                // set.
                if (postfixField != null) postfixField.SetValue(option, postfix); else postfixProperty.SetValue(option, postfix, null);
                options.Add(option);
                added++;
            }
            return added;
        }
    }
    /// <summary>
    /// Catalog changes for recipe timings, fuel rods and grid placement, plus a per-history recipe
    /// unlock check.
    /// </summary>
    internal static class Release45
    {
        /// <summary>
        /// Keyed by recipe ID. ApplyCatalog overwrites TimeSpend, so recomputing from it on a
        /// second call would shrink the time again; the cached value keeps repeated calls stable.
        /// </summary>
        internal static readonly Dictionary<int, int> ProTicks = new Dictionary<int, int>();
        private static GameHistoryData lastHistory;
        internal static void Tick()
        {
            if (!GameMain.isRunning) return;
            GameHistoryData h = GameMain.history;
            // Reference comparison means each history object is checked once, not on every tick.
            if (h == null || h == lastHistory) return; lastHistory = h;
            if (h.TechUnlocked(1987)) foreach (int id in new[] { 9460, 9461 }) if (!h.RecipeUnlocked(id)) h.UnlockRecipe(id);
        }
        /// <summary>
        /// Takes 60% of the baseline, rounds up to a multiple of 6 and floors at 30. For 125: 75 →
        /// 75/6 = 12.5 → 13 × 6 = 78. For 40: 24 → max gives 30.
        /// </summary>
        internal static int FastTicks(int baseline) { return Math.Max(30, (int)Math.Ceiling(baseline * 0.6d / 6d) * 6); }
        /// <summary>
        /// Replaces both arrays on the recipe; callers pass items and counts of equal length.
        /// </summary>
        private static void Inputs(int id, int[] items, int[] counts)
        {
            RecipeProto r = LDB.recipes.Select(id); if (r == null) return;
            r.Items = items; r.ItemCounts = counts;
        }
        /// <summary>
        /// Grid indices are tab × 1000 + row × 100 + column, so tab 2, row 3, column 5 is 2305.
        /// Cells used by items or recipes count as occupied. A free preferred cell is returned as
        /// is; otherwise the scan starts at the last row and column and walks backward. First
        /// throws if the tab is full.
        /// </summary>
        private static int FreeCell(int tab, int preferred = 0)
        {
            HashSet<int> occupied = new HashSet<int>(LDB.items.dataArray.Where(i => i != null).Select(i => i.GridIndex).Concat(LDB.recipes.dataArray.Where(r => r != null).Select(r => r.GridIndex)));
            if (preferred > 0 && !occupied.Contains(preferred)) return preferred;
            return Enumerable.Range(1, EightRows403.Rows).Reverse().SelectMany(row => Enumerable.Range(1, EightRows403.Columns).Reverse().Select(col => tab * 1000 + row * 100 + col)).First(g => !occupied.Contains(g));
        }
        internal static void ApplyCatalog()
        {
            int[] itemIds = { 2207, 1120, 6234, 6235 };
            // An item moves when CatalogGrid21a rejects its slot, when its row (GridIndex % 1000 /
            // 100, so 1305 → 3) exceeds Rows, or when another item shares the slot. Item 2207 goes
            // to tab 2 and the rest to tab 1.
            for (int i = 0; i < itemIds.Length; i++) { int id = itemIds[i]; ItemProto item = LDB.items.Select(id); if (item == null) continue; if (!(Plugin.CatalogGrid21a(item.GridIndex) && item.GridIndex % 1000 / 100 <= EightRows403.Rows) || LDB.items.dataArray.Any(other => other != null && other.ID != id && other.GridIndex == item.GridIndex)) item.GridIndex = FreeCell(id == 2207 ? 2 : 1); }
            // A second pass for 1120 also moves it out of any tab other than 1 and off cells used
            // by recipes.
            ItemProto hydrogen = LDB.items.Select(1120); if (hydrogen != null && (hydrogen.GridIndex / 1000 != 1 || LDB.recipes.dataArray.Any(r => r != null && r.GridIndex == hydrogen.GridIndex))) hydrogen.GridIndex = FreeCell(1);

            Inputs(9296, new[] { 8353, 8262, 8363, 8376 }, new[] { 2, 2, 1, 1 });
            Inputs(9298, new[] { 8365, 8369, 8376, 1302 }, new[] { 2, 1, 2, 4 });
            RecipeProto frameMaterial = LDB.recipes.Select(9432);
            // The Contains check stops repeated calls from appending 8363 twice.
            if (frameMaterial != null && !frameMaterial.Items.Contains(8363)) Inputs(frameMaterial.ID, frameMaterial.Items.Concat(new[] { 8363 }).ToArray(), frameMaterial.ItemCounts.Concat(new[] { 2 }).ToArray());

            foreach (RecipeProto r in LDB.recipes.dataArray.Where(r => r != null && IsPro(r)))
            {
                // The cache is filled only on first sight, so FastTicks always sees the unmodified
                // TimeSpend.
                if (!ProTicks.TryGetValue(r.ID, out int ticks)) { ticks = FastTicks(r.TimeSpend); ProTicks[r.ID] = ticks; }
                // SyncExecutionTime runs after TimeSpend changes, and any pending TrialTiming35
                // change is pointed at the new ticks so both agree.
                r.TimeSpend = ticks; Difficulty29B.SyncExecutionTime(r);
                if (TrialTiming35.Changes.TryGetValue(r.ID, out TrialTiming35.Change change)) change.NewTicks = ticks;
            }
            RecipeProto advancedSail = LDB.recipes.Select(9301), sail = LDB.recipes.Select(70);
            // Recipe 9301 copies recipe 70's time, with the same sync and TrialTiming35 update.
            if (advancedSail != null && sail != null) { advancedSail.TimeSpend = sail.TimeSpend; Difficulty29B.SyncExecutionTime(advancedSail); if (TrialTiming35.Changes.TryGetValue(advancedSail.ID, out TrialTiming35.Change change)) change.NewTicks = advancedSail.TimeSpend; }

            int[] fuel = { 9460, 9461 };
            // The target tab is Plugin.Instance.FuelTab45, or 1 when no instance exists. A rod
            // moves only when it sits in another tab or collides with another recipe. Both rods
            // are marked explicit and not handcraftable, get a registered fixed description and
            // 600 ticks.
            for (int i = 0; i < fuel.Length; i++) { int id = fuel[i]; RecipeProto r = LDB.recipes.Select(id); if (r == null) continue; int targetTab = Plugin.Instance == null ? 1 : Plugin.Instance.FuelTab45; if (r.GridIndex / 1000 != targetTab || LDB.recipes.dataArray.Any(other => other != null && other.ID != id && other.GridIndex == r.GridIndex)) r.GridIndex = FreeCell(targetTab); r.Explicit = true; r.Handcraft = false; r.Description = "Zirconium cladding: 12 fissile fuel, 2 zirconium, 4 structural material and 4 graphite produce 2 rods in 10 seconds. Uses 25% less fissile fuel per rod than the normal route."; AstralLocalization.Register(r.Description, r.Description, r.Description, r.Description); r.TimeSpend = 600; Difficulty29B.SyncExecutionTime(r); }
            Plugin.BindRelease45Research();
            // These caches are invalidated last so they are rebuilt from the finished recipe data.
            RecipeBadges.Register(9460, true); RecipeBadges.Register(9461, true); RecipeBadges.Invalidate(); TierAccess35B.RebuildMinimum(); MachineRecipeTip42.Invalidate();
        }
        /// <summary>
        /// Covers IDs 9290–9300 inclusive, plus 9308 and 9432.
        /// </summary>
        internal static bool IsPro(RecipeProto r) { return (r.ID >= 9290 && r.ID <= 9300) || r.ID == 9308 || r.ID == 9432; }
    }
    internal static class Release44
    {
        /// <summary>
        /// Reconfigures tech 1988 when it exists: its prerequisites, a 560-per-matrix cost, text
        /// and tree position.
        /// </summary>
        internal static void ApplyCatalog()
        {
            TechProto tech = LDB.techs.Select(1988);
            if (tech != null)
            {
                tech.PreTechs = new[] { 1995, 1997 };
                tech.PreTechsImplicit = new[] { 1705, 1943, 1944 };
                tech.PreTechsMax = false;
                tech.PreItem = new int[0];
                tech.Items = new[] { 8298, 8370, 6005 };
                ResearchBalance34B.Configure(tech, new[] { 560, 560, 560 });
                // Configure is followed by dropping the baseline entry, so ResearchBalance34B
                // keeps no baseline for this tech.
                ResearchBalance34B.Baselines.Remove(tech.ID);
                // The override arrays and itemArray are rebuilt from Items, so every cost
                // representation lists the same three items at 560.
                tech.PropertyOverrideItems = (int[])tech.Items.Clone();
                tech.PropertyItemCounts = new[] { 560, 560, 560 };
                tech.PropertyOverrideItemArray = tech.Items.Select(id => new IDCNT(id, 560)).ToArray();
                tech.itemArray = tech.Items.Select(id => LDB.items.Select(id)).ToArray();
                AstralLocalization.Register("Unlock tier V assemblers, furnaces and belts using Mercurial, Cybernetic and Gravity Matrices. Tier V supports selected final confinement components; its own construction materials remain available at earlier tiers.", "Unlock tier V assemblers, furnaces and belts using Mercurial, Cybernetic and Gravity Matrices. Tier V supports selected final confinement components; its own construction materials remain available at earlier tiers.", "Unlock tier V assemblers, furnaces and belts using Mercurial, Cybernetic and Gravity Matrices. Tier V supports selected final confinement components; its own construction materials remain available at earlier tiers.", "Unlock tier V assemblers, furnaces and belts using Mercurial, Cybernetic and Gravity Matrices. Tier V supports selected final confinement components; its own construction materials remain available at earlier tiers.");
                tech.Desc = tech.Conclusion = "Unlock tier V assemblers, furnaces and belts using Mercurial, Cybernetic and Gravity Matrices. Tier V supports selected final confinement components; its own construction materials remain available at earlier tiers.";
                tech.RefreshTranslation();
                TechProto[] parents = tech.PreTechs.Select(id => LDB.techs.Select(id)).Where(a => a != null).ToArray();
                if (parents.Length > 0)
                {
                    // Starts 8 units right of the rightmost parent at the first parent's height.
                    // Parents at x 20 and 28 with y 10 give (36, 10).
                    Vector2 around = new Vector2(parents.Max(a => a.Position.x) + 8f, parents[0].Position.y);
                    // Tries y − 4 down to y − 80, skipping spots within 3.5 horizontally and 1.9
                    // vertically of a published, visible page-0 tech. The start point itself is
                    // never tried, and if all 20 spots are taken the position is left unchanged.
                    for (int d = 1; d <= 20; d++)
                    {
                        Vector2 candidate = new Vector2(around.x, around.y - d * 4);
                        if (LDB.techs.dataArray.Any(other => other.ID != tech.ID && other.Published && !other.IsHiddenTech && other.page == 0 && Math.Abs(other.Position.x - candidate.x) < 3.5f && Math.Abs(other.Position.y - candidate.y) < 1.9f))
                            continue;
                        tech.Position = candidate; break;
                    }
                }
                // Recomputes unlock-need items for every tech with Items and ItemPoints, once
                // matrixIds exists. Two 12000-entry scratch arrays are passed to the private
                // method.
                if (TechProto.matrixIds != null)
                {
                    MethodInfo reindex = AccessTools.Method(typeof(TechProto), "RescurCalcUnlockNeedItems");
                    foreach (TechProto candidate in LDB.techs.dataArray.Where(a => a.Items != null && a.ItemPoints != null)) reindex.Invoke(candidate, new object[] { candidate, new int[12000], new int[12000] });
                }
            }
            RecipeBadges.Invalidate(); TierAccess35B.RebuildMinimum(); MachineRecipeTip42.Invalidate();
        }
    }
    /// <summary>
    /// All tab buttons share one size and a 70-unit horizontal pitch.
    /// </summary>
    internal static class TabGeometry35
    {
        internal const float Pitch = 70f, Width = 70f, Height = 76f, IconSize = 36f;
        /// <summary>
        /// Index 3 lies 210 units to the right of the origin.
        /// </summary>
        internal static Vector3 Slot(Vector3 origin, int index) { return origin + new Vector3(index * Pitch, 0f, 0f); }
        private static void Place(RectTransform r, RectTransform button, Vector2 size, Vector3 local)
        {
            r.anchorMin = r.anchorMax = new Vector2(.5f, .5f); r.pivot = new Vector2(.5f, .5f); r.localScale = Vector3.one; r.sizeDelta = size; r.position = button.TransformPoint(local);
        }
        internal static void Align(RectTransform first, RectTransform[] buttons)
        {
            Transform parent = first.parent;
            // Converts the first button's rect center into parent space. With pivot (0, 1), width
            // 70 and height 76, the offset is (35, −38) before transforming.
            Vector3 firstLocal = parent.InverseTransformPoint(first.TransformPoint(new Vector3((.5f - first.pivot.x) * first.rect.width, (.5f - first.pivot.y) * first.rect.height, 0f)));
            for (int i = 0; i < buttons.Length; i++)
            {
                RectTransform r = buttons[i];
                // Each button is anchored top-left with a center pivot and placed at slot i from
                // that center, so index 0 sits on the first button's center.
                r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
                r.pivot = new Vector2(.5f, .5f);
                r.localScale = first.localScale;
                r.sizeDelta = new Vector2(Width, Height);
                r.position = parent.TransformPoint(Slot(firstLocal, i));
                CommonAPI.Systems.UITabButton owner = r.GetComponent<CommonAPI.Systems.UITabButton>();
                UnityEngine.UI.Image icon = owner == null ? null : owner.icon;
                // Icon lookup: the UITabButton's icon first, then a child Image named with "icon",
                // then any sprite image between 20 and 64 units on each side. The button's own
                // Image is excluded.
                if (icon == null) icon = r.GetComponentsInChildren<UnityEngine.UI.Image>(true).FirstOrDefault(img => img.transform != r && img.name.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0);
                if (icon == null) icon = r.GetComponentsInChildren<UnityEngine.UI.Image>(true).FirstOrDefault(img => img.transform != r && img.sprite != null && img.rectTransform.rect.width >= 20f && img.rectTransform.rect.width <= 64f && img.rectTransform.rect.height >= 20f && img.rectTransform.rect.height <= 64f);
                // Icons are 36 × 36 and sit 12 units above center, with aspect ratio preserved.
                if (icon != null) { icon.preserveAspect = true; Place(icon.rectTransform, r, new Vector2(IconSize, IconSize), new Vector3(0f, 12f, 0f)); }
                foreach (UnityEngine.UI.Text label in r.GetComponentsInChildren<UnityEngine.UI.Text>(true))
                {
                    label.alignment = TextAnchor.MiddleCenter;
                    label.fontSize = 14;
                    label.resizeTextForBestFit = true;
                    label.resizeTextMinSize = 10;
                    label.resizeTextMaxSize = 14;
                    // Labels use a 70 × 22 box 24 units below center, shrinking from 14 to 10 to
                    // fit.
                    Place(label.rectTransform, r, new Vector2(Width, 22f), new Vector3(0f, -24f, 0f));
                }
            }
        }
    }
}
