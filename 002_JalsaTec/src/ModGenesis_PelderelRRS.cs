/*
 * Harmony patches and helpers that change recipe-use lists, the rare-resource setting, tech-tree
 * edges, the fast-start grant, the replicator window frame and planet vein data. Most classes
 * register their patches through an Install method that takes a Harmony instance, while
 * RecipeUses11e and MegaFinish21 are patched by attributes. Shared state is small:
 * ResourceBalance45 keeps a snapshot of the ForceRare setting, and FastStart29F holds the GameData
 * waiting for its one-time grant. The vein patches run at three points: after PrepareWorks, before
 * GetOrCreateFactory, and before LoadingPlanetFactoryMain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using CommonAPI;
using CommonAPI.Systems;
using HarmonyLib;
using NebulaAPI;
using xiaoye97;

namespace JalsaTec
{
    /// <summary>
    /// Makes the replicator's "used in" data skip recipes outside the catalog grid or in the
    /// retired set. Rebuild fills the per-item lists, and the transpiler sends the window's unlock
    /// checks through the same filter.
    /// </summary>
    [HarmonyPatch(typeof(UIReplicatorWindow), "OnSelectedRecipeChange")]
    internal static class RecipeUses11e
    {
        /// <summary>
        /// Rebuilds every item's makes list from scratch, so results from any earlier pass are
        /// dropped. A recipe with Items {A, B, A} goes into A.makes once and B.makes once.
        /// </summary>
        internal static void Rebuild()
        {
            foreach (var item in LDB.items.dataArray)
            {
                item.makes = new System.Collections.Generic.List<RecipeProto>();
                Presentation30.CleanRecipes(item);
            }
            // Badge state is invalidated after every list has been reset and before any list is
            // refilled.
            RecipeBadges.Invalidate();
            foreach (var recipe in LDB.recipes.dataArray)
            {
                // This is the same filter as in VisibleUse, so the lists and the window's checks
                // agree.
                if (!Plugin.CatalogGrid21a(recipe.GridIndex) || Plugin.RetiredRecipes.Contains(recipe.ID)) continue;
                for (int i = 0; i < recipe.Items.Length; i++)
                {
                    bool repeated = false;
                    // Only earlier slots are scanned, so the first occurrence of an input counts
                    // and later repeats are skipped.
                    for (int j = 0; j < i; j++) if (recipe.Items[j] == recipe.Items[i]) { repeated = true; break; }
                    if (repeated) continue;
                    var material = LDB.items.Select(recipe.Items[i]);
                    // Ids with no item in LDB are skipped without error.
                    if (material != null) material.makes.Add(recipe);
                }
            }
        }
        /// <summary>
        /// Replaces history.RecipeUnlocked(id) at the call sites. The instance that was on the
        /// stack becomes the first argument, so the stack layout is unchanged. Besides unlock
        /// state, it requires a non-null history and a recipe that exists, sits on a catalog grid
        /// and is not retired.
        /// </summary>
        internal static bool VisibleUse(GameHistoryData history, int recipeId)
        {
            var recipe = LDB.recipes.Select(recipeId);
            return history != null && history.RecipeUnlocked(recipeId) && recipe != null
                && Plugin.CatalogGrid21a(recipe.GridIndex) && !Plugin.RetiredRecipes.Contains(recipeId);
        }
        [HarmonyTranspiler]
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpile(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            // Resolves the int overload specifically, because only calls to that overload are
            // rewritten.
            var original = HarmonyLib.AccessTools.Method(typeof(GameHistoryData), nameof(GameHistoryData.RecipeUnlocked), new[] { typeof(int) });
            var replacement = HarmonyLib.AccessTools.Method(typeof(RecipeUses11e), nameof(VisibleUse));
            int count = 0;
            foreach (var instruction in instructions)
            {
                // The opcode becomes Call because the replacement is static. Any callvirt left in
                // place would not match the new target.
                if (instruction.Calls(original)) { instruction.opcode = System.Reflection.Emit.OpCodes.Call; instruction.operand = replacement; count++; }
                yield return instruction;
            }
            // Exactly three rewritten call sites are expected. Any other count makes patching fail
            // instead of leaving the window only partly filtered.
            if (count != 3) throw new System.InvalidOperationException("JOSE relaciones: se esperaban 3 filtros de usos, encontrados " + count);
        }
    }

    /// <summary>
    /// Reads the generator's ForceRare option and its binary-companion data through reflection. It
    /// also picks the planet that gets forced raw deposits.
    /// </summary>
    internal static class ResourceBalance45
    {
        /// <summary>
        /// These reflected members stay null when the GS2 or GSStar types are absent. HasStarType
        /// then compares only the star's own type, and ReadLiveForceRare returns false.
        /// </summary>
        private static System.Reflection.MethodInfo GetNative;
        private static System.Reflection.MethodInfo GetNamed;
        private static System.Reflection.FieldInfo ConfigField;
        private static System.Reflection.FieldInfo Companion;
        private static System.Reflection.FieldInfo StarType;
        /// <summary>
        /// Null means the live config is read on each access. BeginWorld stores a snapshot, and
        /// opening the galaxy-select window clears it.
        /// </summary>
        internal static bool? SavedForceRare;
        internal static void Install(HarmonyLib.Harmony h)
        {
            // This patch is registered before the type lookups, so the snapshot is cleared even
            // when the generator types are missing.
            h.Patch(HarmonyLib.AccessTools.Method(typeof(UIGalaxySelect), "_OnOpen"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(ResourceBalance45), nameof(ClearSaved)));
            var gs2 = HarmonyLib.AccessTools.TypeByName("GalacticScale.GS2");
            var gsStar = HarmonyLib.AccessTools.TypeByName("GalacticScale.GSStar");
            if (gs2 == null || gsStar == null) return;
            ConfigField = HarmonyLib.AccessTools.Field(gs2, "Config");
            GetNative = HarmonyLib.AccessTools.Method(gs2, "GetGSStar", new[] { typeof(StarData) });
            GetNamed = HarmonyLib.AccessTools.Method(gs2, "GetGSStar", new[] { typeof(string) });
            Companion = HarmonyLib.AccessTools.Field(gsStar, "BinaryCompanion");
            StarType = HarmonyLib.AccessTools.Field(gsStar, "Type");
        }
        internal static bool ForceRare { get { return SavedForceRare ?? ReadLiveForceRare(); } }
        internal static void BeginWorld() { SavedForceRare = ReadLiveForceRare(); }
        private static void ClearSaved() { SavedForceRare = null; }
        private static bool ReadLiveForceRare()
        {
            // A bool field named ForceRare is tried first, then a bool property. A missing config,
            // a missing member or a non-bool member all count as false.
            var config = ConfigField?.GetValue(null); if (config == null) return false;
            var field = AccessTools.Field(config.GetType(), "ForceRare");
            if (field != null && field.FieldType == typeof(bool)) return (bool)field.GetValue(config);
            var property = AccessTools.Property(config.GetType(), "ForceRare");
            return property != null && property.PropertyType == typeof(bool) && (bool)property.GetValue(config, null);
        }
        /// <summary>
        /// Picks a non-gas planet in the birth planet's system. Sorting puts the birth planet last
        /// and then orders by id. For planets 101 (birth, rock), 102 (gas) and 103 (rock), the
        /// result is 103. The birth planet is chosen only when it is the sole non-gas planet, and 0
        /// is returned when there is none.
        /// </summary>
        internal static int ForcedStartPlanet(GalaxyData g)
        {
            var birth = g?.PlanetById(g.birthPlanetId);
            if (birth?.star?.planets == null) return 0;
            return birth.star.planets.Where(p => p != null && p.type != EPlanetType.Gas)
                .OrderBy(p => p.id == birth.id ? 1 : 0).ThenBy(p => p.id).Select(p => p.id).FirstOrDefault();
        }
        internal static bool ForcedFor(PlanetData p) { return p != null && ForceRare && p.id == ForcedStartPlanet(p.galaxy); }
        internal static void EnsureForcedRaw(PlanetData p)
        {
            // Runs only for the forced planet and only while it has no factory, so raw planet data
            // is edited rather than live factory veins.
            if (!ForcedFor(p) || p.factory != null) return;
            // Covers vein ids 21 through 28.
            foreach (int id in Enumerable.Range(21, 8))
            {
                // Id 26 uses DepositAmount and ids 27 and 28 use FluidAmount seeded by the planet,
                // with the id doubling as the index. All other ids get 60000. Node counts are 1
                // for 27 and 28, Nodes for 26, and 12 for the rest.
                int amount = id == 26 ? Zirconite441.DepositAmount(p) : id >= 27 ? WorldChecks37D.FluidAmount(p.seed, id, id) : 60000;
                Zirconite441.EnsureRawType(p, id, id >= 27 ? 1 : id == 26 ? Zirconite441.Nodes : 12, amount);
            }
        }
        /// <summary>
        /// A null companion never equals desired, so a single star matches on its primary type
        /// alone.
        /// </summary>
        internal static bool Includes(EStarType primary, EStarType? companion, EStarType desired)
        { return primary == desired || companion == desired; }
        /// <summary>
        /// Checks the star's own type first. Otherwise it finds the generator's record for this
        /// star, reads the companion's name, looks that star up by name and compares its Type. A
        /// missing record, an empty name or an unresolved companion all give false.
        /// </summary>
        internal static bool HasStarType(PlanetData p, EStarType desired)
        {
            if (p?.star == null) return false;
            if (p.star.type == desired) return true;
            if (GetNative == null || GetNamed == null || Companion == null || StarType == null) return false;
            var star = GetNative.Invoke(null, new object[] { p.star });
            if (star == null) return false;
            var companion = Companion.GetValue(star) as string;
            if (string.IsNullOrEmpty(companion)) return false;
            var binary = GetNamed.Invoke(null, new object[] { companion });
            return binary != null && (EStarType)StarType.GetValue(binary) == desired;
        }
    }
    internal static partial class TreeConnections38A
    {
        /// <summary>
        /// The astral set is ids 1202, 1901 and the range 1964–1999.
        /// </summary>
        internal static bool Astral(TechProto t) { return t != null && t.ID < 2000 && (t.ID == 1202 || t.ID == 1901 || (t.ID >= 1964 && t.ID <= 1999)); }
        /// <summary>
        /// Decides whether the tree draws an edge. Hidden nodes hide every edge they touch, except
        /// 1900→1964, which is checked first and always shown.
        /// </summary>
        internal static bool VisibleEdge(TechProto from, TechProto to)
        {
            if (from == null || to == null) return false;
            // Recupera el eje Matriz->Fases esqueletal y retira nodos fantasma de otros paquetes.
            if (from.ID == 1900 && to.ID == 1964) return true;
            if (Plugin.HiddenNodes32.Contains(from.ID) || Plugin.HiddenNodes32.Contains(to.ID)) return false;
            // Las Matrices genéricas tampoco dibujan a Edad/Fase/Velocidad Astral.
            var phase = LDB.techs.Select(1964); float y = (phase == null ? -63F : phase.Position.y) + 10F;
            // An edge touching an astral node is drawn only if both ends lie on the same side of
            // the cut line. With the line at -53, an edge from y -40 to y -60 is hidden.
            return (!Astral(from) && !Astral(to)) || (from.Position.y < y) == (to.Position.y < y);
        }
        internal static void Install(HarmonyLib.Harmony h)
        {
            // Priority First makes this prefix run before other prefixes on _OnInit.
            h.Patch(AccessTools.Method(typeof(UITechTree), "_OnInit"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(TreeConnections38A), "BeforeInit") { priority = Priority.First });
        }
        private static void BeforeInit()
        {
            // Before the plugin is ready nothing changes. After that, the order matters:
            // normalize, lay out, then rebuild the node cache from the final tech data.
            if (!Plugin.Ready) return;
            Normalize();
            TechnologyLayout455.Apply();
            TechNodeCache401.Rebuild(LDB.techs.dataArray);
        }
    }

    [HarmonyPatch(typeof(VFPreload), "InvokeOnLoadWorkEnded")]
    internal static class MegaFinish21
    {
        /// <summary>
        /// Last priority plus HarmonyAfter the listed ID places this postfix after that plugin's
        /// own postfix.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyAfter("ProjectGenesis.Compatibility.Gnimaerd.DSP.plugin.MoreMegaStructure")]
        private static void Final() { Plugin.Instance?.FinalizeMega21(); }
    }

    // Fast Start Astral: Genesis construye el juego normal y el primer guardado se intercepta
    // después de crearlo. Se desbloquean únicamente las tecnologías cuyo costo sea alcanzable con
    // las matrices iniciales y cuyos prerrequisitos estén cumplidos; cada una sube hasta su máximo.
    internal static class FastStart29F
    {
        /// <summary>
        /// The GameData that has already received its grant, which blocks a second grant for the
        /// same game.
        /// </summary>
        private static GameData Granted;
        /// <summary>
        /// Set by AfterNewGame. FinishPending consumes it only while it is still the current
        /// GameMain.data.
        /// </summary>
        private static GameData Pending;
        /// <summary>
        /// Pairs of item id and count. Rows whose item does not exist are skipped at grant time.
        /// </summary>
        private static readonly int[,] Kit = { { 2104, 3 }, { 2103, 4 }, { 5001, 16 }, { 5002, 3 }, { 1131, 1200 }, { 2002, 900 }, { 2012, 200 }, { 2020, 30 }, { 2101, 30 }, { 2106, 12 }, { 2201, 100 }, { 2202, 10 }, { 2203, 40 }, { 2204, 12 }, { 2205, 60 }, { 2301, 30 }, { 2302, 20 }, { 2303, 20 }, { 2306, 12 }, { 2307, 8 }, { 2308, 12 }, { 2309, 12 }, { 2901, 30 }, { 8253, 20 }, { 8269, 20 }, { 6241, 100 } };
        /// <summary>
        /// Matrices allowed in a tech's cost. Any other id in AllMatrices36F disqualifies the tech,
        /// while ids outside that set never do.
        /// </summary>
        private static readonly HashSet<int> StartMatrices36F = new HashSet<int> { 6001, 6002, 6278, 6003, 8267, 8268 };
        private static readonly HashSet<int> AllMatrices36F = new HashSet<int> { 6001, 6002, 6003, 6004, 6005, 6006, 6278, 6279, 6280, 8252, 8267, 8268, 8282, 8298, 8299, 8370 };
        internal static void Install(HarmonyLib.Harmony h)
        {
            // A missing type throws, so Install fails outright instead of leaving the prefix
            // unregistered.
            var genesis = AccessTools.TypeByName("ProjectGenesis.Patches.FastStartOptionPatches");
            if (genesis == null) throw new System.InvalidOperationException("Astral: Fast Start de Genesis no encontrado");
            h.Patch(AccessTools.Method(genesis, "SetForNewGame"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(FastStart29F), "Replace") { priority = Priority.First });
            h.Patch(AccessTools.Method(typeof(GameData), "SetForNewGame"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(FastStart29F), "AfterNewGame") { priority = Priority.Last });
        }
        /// <summary>
        /// Returning false skips the other mod's SetForNewGame. This happens only for a real
        /// fast-start new game, meaning not a demo and with a gameDesc set to fast start, so the
        /// game is built as a normal one.
        /// </summary>
        private static bool Replace(GameData __0) { return DSPGame.LoadDemoIndex > 0 || DSPGame.IsMenuDemo || __0?.gameDesc == null || !__0.gameDesc.isFastStartMode; }
        /// <summary>
        /// Demo and menu-demo games are never queued.
        /// </summary>
        private static void AfterNewGame(GameData __instance) { if (DSPGame.LoadDemoIndex <= 0 && !DSPGame.IsMenuDemo) Pending = __instance; }
        internal static void FinishPending()
        {
            // Proceeds only for the queued game, once per game, never on a client, and only once
            // the player's package exists.
            var data = GameMain.data; if (data == null || Pending != data || Granted == data || DifficultyNetwork29B.IsClient || data.mainPlayer?.package == null) return;
            // Both fields are updated before any work, so an exception below does not trigger a
            // retry on the same game.
            Pending = null; Granted = data;
            var player = data.mainPlayer;
            // El inicio normal queda sin 2106, con 5 cofres, 12 turbinas y 10 torres Tesla.
            if (!data.gameDesc.isFastStartMode)
            {
                SetStartingCount(player, 2106, 0);
                SetStartingCount(player, 2101, 5);
                SetStartingCount(player, 2203, 12);
                SetStartingCount(player, 2201, 10);
                player.package.Sort(true);
                UnityEngine.Debug.Log("ASTRAL35A NORMAL START | 5 chests, 12 turbines, 10 Tesla towers");
                return;
            }
            // Techs already unlocked are treated as completed prerequisites.
            var owned = new HashSet<int>(LDB.techs.dataArray.Where(t => data.history.TechUnlocked(t.ID)).Select(t => t.ID));
            int[] unlocked = EligibleTechs31(LDB.techs.dataArray, owned);
            foreach (var id in unlocked)
            {
                // The loop stops when the tech reports unlocked or when the step budget from
                // CompletionSteps36F runs out, whichever comes first.
                var t = LDB.techs.Select(id); int steps = CompletionSteps36F(t);
                while (!data.history.TechUnlocked(id, true) && steps-- > 0) data.history.UnlockTechUnlimited(id, true);
                if (!data.history.TechUnlocked(id, true)) throw new System.InvalidOperationException("Astral Fast Start: upgrade did not complete: " + id);
            }
            // Solo este primer guardado recibe el Kit físico.
            for (int i = 0; i < Kit.GetLength(0); i++) if (LDB.items.Exist(Kit[i, 0])) switch (Kit[i, 0])
            { case 2103: case 2104: case 5001: case 5002: SetStartingCount(player, Kit[i, 0], Kit[i, 1]); break; default: player.TryAddItemToPackage(Kit[i, 0], Kit[i, 1], 0, false); break; }
            player.package.Sort(true);
            UnityEngine.Debug.Log("ASTRAL36F FAST START | research unlocked=" + unlocked.Length + "; inventory granted once");
        }
        /// <summary>
        /// Brings an item's package count to exactly target. With a count of 7 and a target of 5,
        /// two items are taken from the tail. With a count of 3, two are added.
        /// </summary>
        private static void SetStartingCount(Player player, int item, int target)
        {
            int count = player.package.GetItemCount(item);
            if (count > target) { int excess = count - target, inc; player.package.TakeTailItems(ref item, ref excess, out inc, false); }
            else if (count < target) player.TryAddItemToPackage(item, target - count, 0, false);
        }
        // Matrices de investigación científica de Genesis: la inicial y la de Cálculo comprobado.
        // El trío estelar/planetario/galáctico sigue exigiendo sus mundos; por eso no se entrega.
        internal static bool CostWithinStart36F(int[] items)
        { return (items ?? new int[0]).All(id => !AllMatrices36F.Contains(id) || StartMatrices36F.Contains(id)); }
        /// <summary>
        /// Returns the number of upgrade calls needed to reach MaxLevel. MaxLevel 5 with Level 2
        /// gives 4, and Level 0 is treated as 1, giving 5. MaxLevel 10000 or more, or a null tech,
        /// gives 0, which EligibleTechs31 treats as ineligible.
        /// </summary>
        internal static int CompletionSteps36F(TechProto tech)
        { return tech != null && tech.MaxLevel < 10000 ? Math.Max(1, tech.MaxLevel - Math.Max(tech.Level, 1) + 1) : 0; }
        // Cada ronda añade las tecnologías cuyos prerrequisitos ya están completos.
        internal static int[] EligibleTechs31(TechProto[] technologies, HashSet<int> completed)
        {
            var done = new HashSet<int>(completed); var unlocked = new List<int>();
            // A tech is eligible only when all explicit and implicit prerequisites are already in
            // done. Techs added earlier in the same pass count, and the list comes out in
            // dependency order, which FinishPending relies on. Passes stop when one adds nothing,
            // and never exceed the tech count.
            for (int round = 0; round < technologies.Length; round++)
            {
                bool changed = false;
                foreach (var t in technologies)
                {
                    // Ids from 2930 up, unpublished techs and hidden techs are never granted, and
                    // neither are techs already in done.
                    if (t == null || t.ID >= 2930 || done.Contains(t.ID) || !t.Published || t.IsHiddenTech ||
                        CompletionSteps36F(t) == 0 || !CostWithinStart36F(t.Items) ||
                        !(t.PreTechs ?? new int[0]).Concat(t.PreTechsImplicit ?? new int[0]).All(done.Contains)) continue;
                    done.Add(t.ID); unlocked.Add(t.ID); changed = true;
                }
                if (!changed) break;
            }
            return unlocked.ToArray();
        }
    }
    // Genesis clona los paneles de Módulos y Diseño. Este pase, posterior a su reflejo, alarga
    // hacia abajo los marcos que no alcanzan a cubrir el fondo de recetas.
    internal static class UIRepair31
    {
        /// <summary>
        /// Last priority makes this postfix run after other _OnOpen postfixes on the window.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony h)
        {
            h.Patch(HarmonyLib.AccessTools.Method(typeof(UIReplicatorWindow), "_OnOpen"), postfix: new HarmonyLib.HarmonyMethod(typeof(UIRepair31), "Frame")
            { priority = Priority.Last });
        }
        /// <summary>
        /// Handles bordered images that span at least 95% of the recipe background's width and 80%
        /// of its height. Each one is stretched until its bottom sits 12 units below the
        /// background's bottom corner.
        /// </summary>
        internal static void Frame(UIReplicatorWindow __instance)
        {
            var background = __instance.recipeBg?.rectTransform; if (background == null) return;
            // The recipe group's world position is saved here and restored at the end, because
            // resizing the frames could move it.
            var group = __instance.recipeGroup; var position = group.position; var corners = new UnityEngine.Vector3[4]; background.GetWorldCorners(corners);
            foreach (var image in __instance.GetComponentsInChildren<UnityEngine.UI.Image>(true))
            {
                // Images with no sprite border are not frames and are skipped.
                if (image == __instance.recipeBg || image.sprite == null || image.sprite.border.sqrMagnitude < 0.01F) continue;
                var rect = image.rectTransform;
                if (rect.rect.width < background.rect.width * 0.95F || rect.rect.height < background.rect.height * 0.8F) continue;
                var local = rect.InverseTransformPoint(corners[0]);
                // The background's bottom-left corner is measured in the frame's local space. If
                // yMin is -200 and that corner is at -230, grow is 42.
                float grow = rect.rect.yMin + 12F - local.y;
                // Gaps of 0.5 units or less, and gaps above 150 units, are left alone.
                if (!(grow > 0.5F) || grow > 150F) continue;
                // The top-left corner is recorded before resizing and restored after it, so the
                // frame grows downward only.
                var topLeft = rect.TransformPoint(new UnityEngine.Vector3(rect.rect.xMin, rect.rect.yMax, 0));
                rect.SetSizeWithCurrentAnchors(UnityEngine.RectTransform.Axis.Vertical, rect.rect.height + grow);
                rect.position += topLeft - rect.TransformPoint(new UnityEngine.Vector3(rect.rect.xMin, rect.rect.yMax, 0));
            }
            group.position = position;
        }
    }

    // Genesis reconstruye los minerales también al recibir modelos y fábrica. Este pase final los
    // sondea y reserva, y conserva en cada redistribución el yacimiento líquido y alterno escaso.
    internal static class PhysicalVeins29F
    {
        internal static void Install(HarmonyLib.Harmony h)
        {
            h.Patch(HarmonyLib.AccessTools.Method(typeof(PlanetModelingManager), "PrepareWorks"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(PhysicalVeins29F), "Tables") { priority = Priority.Last });
            h.Patch(HarmonyLib.AccessTools.Method(typeof(GameData), "GetOrCreateFactory"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(PhysicalVeins29F), "BeforeFactory") { priority = Priority.Last });
            h.Patch(HarmonyLib.AccessTools.Method(typeof(PlanetModelingManager), "LoadingPlanetFactoryMain"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(PhysicalVeins29F), "BeforeModels") { priority = Priority.Last });
            h.Patch(HarmonyLib.AccessTools.Method(typeof(VeinProto), "Preload"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(PhysicalVeins29F), "ProtoLoaded"));
        }
        /// <summary>
        /// Finishes the resource tables only once vein proto 28 exists.
        /// </summary>
        private static void Tables() { if (LDB.veins.Exist(28)) WorldResources29B.Finish(); }
        private static readonly System.Reflection.FieldInfo FactingStage =
            HarmonyLib.AccessTools.Field(typeof(PlanetModelingManager), "currentFactingStage");
        /// <summary>
        /// Vein protos 25–28 take the icon of the item they mine, in both icon sizes.
        /// </summary>
        private static void ProtoLoaded(VeinProto __instance)
        {
            if (__instance.ID < 25 || __instance.ID > 28) return;
            var item = LDB.items.Select(__instance.MiningItem);
            if (item?.iconSprite != null)
            {
                HarmonyLib.AccessTools.Field(typeof(VeinProto), "_iconSprite").SetValue(__instance, item.iconSprite);
                HarmonyLib.AccessTools.Field(typeof(VeinProto), "_iconSprite80px").SetValue(__instance, item.iconSprite);
            }
        }
        // Repara un mundo todavía no cargado y no crea una fábrica solo para mirarlo.
        internal static void Repair(PlanetData p)
        {
            // Gas planets and planets without vein data are skipped.
            if (p?.data?.veinPool == null || p.type == EPlanetType.Gas) return;
            // Conversion happens only on raw planet data, never on a loaded factory.
            if (p.factory == null) WorldResources29B.Convert(p);
            int repaired = 0; var pool = p.data.veinPool;
            // Slot 0 is skipped. Only slots whose id matches their index and that still have an
            // amount are repaired.
            for (int i = 1; i < p.data.veinCursor; i++)
            {
                if (pool[i].id != i || pool[i].amount <= 0) continue;
                int id = (int)pool[i].type;
                if (id < 25 || id > 28) continue;
                var vein = LDB.veins.Select(id); if (vein == null) continue;
                // Model indexes rotate through the proto's models by slot. ModelIndex 40 with
                // ModelCount 3 at slot 7 gives 41.
                pool[i].modelIndex = unchecked((short)(vein.ModelIndex + i % Math.Max(1, vein.ModelCount)));
                pool[i].productId = vein.MiningItem;
                // Sin fábrica ni mineros, los yacimientos 27 y 28 recuperan su cantidad inicial.
                if (id >= 27 && p.factory == null && pool[i].minerCount == 0) pool[i].amount = WorldChecks37D.FluidAmount(p.seed, id, i);
                // Sin fábrica, cada yacimiento se coloca a la altura de la superficie.
                if (p.factory == null && pool[i].pos.sqrMagnitude > 1F) { var n = pool[i].pos.normalized; float h = p.data.QueryHeight(n); if (h > 1F) { pool[i].pos = n * h; } }
                repaired++;
            }
            // Vein groups are recomputed only when at least one node changed.
            if (repaired > 0) p.SummarizeVeinGroups();
            UnityEngine.Debug.Log($"ASTRAL29F GEO physical | planet={p.id} nodes={repaired} factory={p.factory != null}");
        }
        // Reutilizable para un planeta ya cargado cuyo modelIndex no coincide con el mineral.
        internal static int RepairModels(VeinData[] pool, int cursor)
        {
            int repaired = 0;
            if (pool == null) return 0;
            for (int i = 1; i < Math.Min(cursor, pool.Length); i++)
            {
                if (pool[i].id != i || (int)pool[i].type < 25 || (int)pool[i].type > 28) continue;
                var vein = LDB.veins.Select((int)pool[i].type); if (vein == null) continue;
                pool[i].modelIndex = unchecked((short)(vein.ModelIndex + i % Math.Max(1, vein.ModelCount))); pool[i].productId = vein.MiningItem; repaired++;
            }
            return repaired;
        }
        // Fábricas aún vacías a las que les falta un yacimiento objetivo: se siembra un grupo
        // nuevo junto a un yacimiento existente.
        private static void EnsureEmptyFactory(PlanetData p)
        {
            var factory = p.factory;
            // Runs only on a factory with no entities, and never on a client.
            if (factory == null || factory.entityCursor > 1 || DifficultyNetwork29B.IsClient) return;
            foreach (int id in GSGeneration29E.Targets(p))
            {
                // For id 26, any existing group of that type is enough to skip, even if none of
                // its nodes is active.
                if (id == 26 && factory.veinGroups != null && factory.veinGroups.Any(g => (int)g.type == 26)) continue;
                if (WorldResources29B.Active(factory.veinPool, factory.veinCursor).Any(v => (int)v.type == id)) continue;
                // The host is the first active vein that is not oil, has a type below 27 and sits
                // at or above the planet radius. When none exists, the default struct has id 0 and
                // the id is skipped.
                VeinData host = WorldResources29B.Active(factory.veinPool, factory.veinCursor).FirstOrDefault(v => v.type != EVeinType.Oil && (int)v.type < 27 && v.pos.magnitude >= p.radius);
                if (host.id == 0) continue;
                var vein = LDB.veins.Select(id); if (vein == null) continue;
                var normal = host.pos.normalized; var tangent = UnityEngine.Vector3.Cross(normal, UnityEngine.Vector3.up).normalized;
                // The cross product with up is near zero when the normal points straight up, so
                // the right axis is used instead.
                if (tangent.sqrMagnitude < .1F) tangent = UnityEngine.Vector3.Cross(normal, UnityEngine.Vector3.right).normalized;
                // The new group index is the current array length, with a minimum of 1, and the
                // array grows by one. A length of 5 gives group 5 in an array of 6.
                short group = (short)Math.Max(1, factory.veinGroups?.Length ?? 1);
                Array.Resize(ref factory.veinGroups, group + 1); factory.veinGroups[group].type = (EVeinType)(byte)id;
                int count = id >= 27 ? 1 : id == 26 ? Zirconite441.Nodes : 8; var sum = UnityEngine.Vector3.zero;
                for (int i = 0; i < count; i++)
                {
                    // Each node is offset along the tangent by 18 + (id−25)·16 + 2.5·i before
                    // being put back on the sphere. For id 26 at i = 2 the offset is 39.
                    var direction = (host.pos + tangent * (18 + (id - 25) * 16 + i * 2.5F)).normalized;
                    // Heights below the radius are raised to radius + 0.2. Without terrain data,
                    // the host's height is used.
                    float height = p.data == null ? host.pos.magnitude : p.data.QueryHeight(direction); if (height < p.radius) height = p.radius + .2F;
                    var node = new VeinData { type = (EVeinType)(byte)id, groupIndex = group, pos = direction * height,
                        amount = id >= 27 ? WorldChecks37D.FluidAmount(p.seed, id, factory.veinCursor) : id == 26 ? Zirconite441.DepositAmount(p) : 60000, productId = vein.MiningItem,
                        modelIndex = unchecked((short)(vein.ModelIndex + i % Math.Max(1, vein.ModelCount))) };
                    factory.AddVeinData(node); sum += node.pos;
                }
                // The group's position is the mean of its nodes. The planet is then pointed at the
                // factory's group array.
                factory.veinGroups[group].pos = sum / count; factory.RecalculateVeinGroup(group); p.veinGroups = factory.veinGroups;
                UnityEngine.Debug.Log($"ASTRAL29G GEO repaired empty factory | planet={p.id} type={id} nodes={count} position={sum / count}");
            }
        }
        /// <summary>
        /// Acts only while the facting stage is 0. Tables come first, then empty-factory seeding,
        /// starter resources and model repair, in that order.
        /// </summary>
        private static void BeforeModels(PlanetData __0)
        { if (FactingStage != null && (int)FactingStage.GetValue(null) == 0) { Tables(); if (__0?.factory != null) { EnsureEmptyFactory(__0); StarterResources34C.Apply(__0); int repaired = RepairModels(__0.factory.veinPool, __0.factory.veinCursor); if (repaired > 0) UnityEngine.Debug.Log($"ASTRAL29F GEO factory models | planet={__0.id} nodes={repaired}"); } } }
        /// <summary>
        /// Only a planet that has no factory yet is repaired, just before one is created.
        /// </summary>
        private static void BeforeFactory(PlanetData __0) { if (__0?.factory == null) { Tables(); Repair(__0); } }
    }
}
