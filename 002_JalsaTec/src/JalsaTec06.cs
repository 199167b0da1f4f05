using BepInEx.Configuration;
using HarmonyLib;
using NebulaAPI;
using NebulaAPI.GameState;
using NebulaAPI.Networking;
using NebulaAPI.Packets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JalsaTec
{
    internal static class Difficulty29B
    {
        internal static bool NewWorldPending;
        internal static ConfigEntry<int> PendingConfig;
        internal static int Current = 1;
        internal static int Pending = 1;
        internal static readonly double[] Factors = new double[] { 0.65, 1d, 1.5 };
        static readonly Dictionary<int, int> Times = new Dictionary<int, int>();
        static readonly Dictionary<PrefabDesc, long[]> Powers = new Dictionary<PrefabDesc, long[]>();
        static readonly FieldInfo ExecutionTime = AccessTools.Field(typeof(RecipeExecuteData), "timeSpend");
        static readonly FieldInfo ExecutionExtraTime = AccessTools.Field(typeof(RecipeExecuteData), "extraTimeSpend");

        internal static void CaptureNormal()
        {
            // Capture runs only once. A second pass after Apply would record scaled values as the
            // baseline, and every later mode would then be applied on top of them.
            if (Times.Count > 0) return;
            foreach (RecipeProto recipe in LDB.recipes.dataArray)
            {
                // Recipes with no positive time get no baseline, so Apply leaves them untouched.
                if (recipe.TimeSpend < 1) continue;
                Times[recipe.ID] = recipe.TimeSpend;
            }
            foreach (ItemProto item in LDB.items.dataArray)
            {
                PrefabDesc desc = item.prefabDesc;
                // Several items can share one PrefabDesc. The first entry wins, so each desc is
                // scaled once per Apply.
                if (desc != null && !Powers.ContainsKey(desc)) Powers[desc] = new long[] { desc.workEnergyPerTick, desc.idleEnergyPerTick };
            }
        }

        internal static void RefreshMegaNormal()
        {
            // Outside Normal the live TimeSpend is already scaled, so reading it would corrupt the
            // baseline.
            if (Current != 1 || Times.Count == 0) return;
            foreach (int id in Plugin.MegaRecipeIds21)
            {
                RecipeProto recipe = LDB.recipes.Select(id);
                if (recipe == null) continue;
                Times[id] = recipe.TimeSpend;
            }
        }

        internal static void Apply(int mode)
        {
            // The mode indexes Factors, so anything outside 0..2 is rejected before any state
            // changes.
            if (mode < 0 || mode > 2) throw new System.IO.InvalidDataException("Astral: dificultad inválida");
            Current = mode;
            // Before capture, only the mode is recorded and nothing is scaled.
            if (Times.Count == 0) return;
            double factor = Factors[mode];
            foreach (RecipeProto recipe in LDB.recipes.dataArray)
            {
                int normal;
                if (!Times.TryGetValue(recipe.ID, out normal)) continue;
                // Scaling always starts from the captured baseline, so repeated calls never
                // compound. Math.Round rounds halves to even: a normal time of 3 on Hard gives 4.5
                // and becomes 4. A time of 1 on Easy gives 0.65, rounds to 1, and the floor of 1
                // keeps it there.
                recipe.TimeSpend = Math.Max(1, (int)Math.Round(normal * factor));
                SyncExecutionTime(recipe);
            }
            foreach (KeyValuePair<PrefabDesc, long[]> power in Powers)
            {
                power.Key.workEnergyPerTick = (long)Math.Round(power.Value[0] * factor);
                power.Key.idleEnergyPerTick = (long)Math.Round(power.Value[1] * factor);
            }
            // Placed machines keep their own power values in the consumer pool, so changing the
            // PrefabDesc alone does not reach them.
            RefreshAllConsumers();
            if (Plugin.Instance != null)
            {
                RecipeProto probe = LDB.recipes.Select(9344);
                Debug.Log("ASTRAL DIFFICULTY | mode=" + mode + " factor=" + factor + " recipe9344=" + (probe == null ? 0 : probe.TimeSpend) + " captured=" + (Times.ContainsKey(9344) ? Times[9344] : 0));
            }
        }

        internal static void SyncExecutionTime(RecipeProto recipe)
        {
            RecipeExecuteData data;
            if (RecipeProto.recipeExecuteData == null || !RecipeProto.recipeExecuteData.TryGetValue(recipe.ID, out data)) return;
            // The cached execute data keeps its own copy of the time, scaled by 10000 and 100000.
            // A time of 60 stores 600000 and 6000000. checked makes an overflow throw instead of
            // wrapping to a negative time.
            ExecutionTime.SetValue(data, checked(recipe.TimeSpend * 10000));
            ExecutionExtraTime.SetValue(data, checked(recipe.TimeSpend * 100000));
        }

        internal static void RefreshAllConsumers()
        {
            if (GameMain.data?.factories == null) return;
            foreach (PlanetFactory factory in GameMain.data.factories)
            {
                if (factory?.powerSystem?.consumerPool == null || factory.entityPool == null) continue;
                PowerConsumerComponent[] consumers = factory.powerSystem.consumerPool;
                for (int i = 1; i < consumers.Length; i++)
                {
                    int entity = consumers[i].entityId;
                    // A slot whose id differs from its index is treated as empty. Entity ids
                    // outside the pool are skipped rather than indexed.
                    if (consumers[i].id != i || entity <= 0 || entity >= factory.entityPool.Length) continue;
                    PrefabDesc desc = LDB.items.Select(factory.entityPool[entity].protoId)?.prefabDesc;
                    if (desc == null) continue;
                    consumers[i].workEnergyPerTick = desc.workEnergyPerTick;
                    consumers[i].idleEnergyPerTick = desc.idleEnergyPerTick;
                }
            }
        }

        internal static void Install(Harmony h)
        {
            if (Plugin.Instance != null)
            {
                PendingConfig = Plugin.Instance.Config.Bind("Dificultad", "ModoSiguientePartida", 1, "0 Easy, 1 Normal, 2 Hard.");
                // The config file can hold any integer. Clamping keeps Pending a valid index for
                // Factors and the caption array.
                Pending = Math.Max(0, Math.Min(2, PendingConfig.Value));
            }
            h.PatchAll(typeof(DifficultyMenu29B));
            // Runs before NewGame so the new world starts with the pending mode already applied.
            h.Patch(AccessTools.Method(typeof(GameData), "NewGame"), prefix: new HarmonyMethod(typeof(Difficulty29B), "NewWorld") { priority = 0 });
            if (AccessTools.TypeByName("NebulaAPI.NebulaModAPI") != null) DifficultyNetwork29B.Install();
        }

        static void NewWorld()
        {
            NewWorldPending = true;
            // Clients leave their local choice unapplied and wait for the host's mode to arrive by
            // packet.
            if (!DifficultyNetwork29B.IsClient) Apply(Pending);
        }
    }

    [HarmonyPatch(typeof(UIGalaxySelect), "_OnOpen")]
    internal static class DifficultyMenu29B
    {
        /// <summary>
        /// Runs after the listed patches so the button is placed against their layout.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(0)]
        [HarmonyAfter(new string[] { "org.LoShin.GenesisBook", "dsp.galactic-scale.2" })]
        static void Open(UIGalaxySelect __instance)
        {
            // The screen can open many times. An existing button is only repositioned, never
            // duplicated.
            RectTransform existing = __instance.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(t => t.name == "astral-difficulty");
            if (existing != null)
            {
                DifficultyLayout37G.Place(__instance, existing);
                return;
            }
            GameObject button = new GameObject("astral-difficulty", typeof(RectTransform), typeof(Image), typeof(Button), typeof(DifficultyTip29B));
            button.transform.SetParent(__instance.startButtonRect.parent, false);
            RectTransform rect = button.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0f);
            rect.pivot = new Vector2(0f, 0f);
            rect.anchoredPosition = new Vector2(32f, 32f);
            rect.sizeDelta = new Vector2(225f, 40f);
            button.GetComponent<Image>().color = new Color(.13f, .38f, .49f, .98f);
            DifficultyLayout37G.Place(__instance, rect);

            GameObject caption = new GameObject("caption", typeof(RectTransform), typeof(Text));
            caption.transform.SetParent(button.transform, false);
            Text text = caption.GetComponent<Text>();
            text.font = __instance.startButtonText.font;
            text.fontSize = 18;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            text.raycastTarget = false;
            text.rectTransform.sizeDelta = new Vector2(275f, 44f);
            Action refresh = () => text.text = "Astral difficulty: " + new string[] { "Easy", "Normal", "Hard" }[Difficulty29B.Pending];
            refresh();
            button.GetComponent<Button>().onClick.AddListener(() =>
            {
                // Cycles Easy, Normal, Hard, then back to Easy. Writing to the config carries the
                // choice into later sessions.
                Difficulty29B.Pending = (Difficulty29B.Pending + 1) % 3;
                if (Difficulty29B.PendingConfig != null) Difficulty29B.PendingConfig.Value = Difficulty29B.Pending;
                refresh();
            });

            GameObject tooltip = new GameObject("tooltip", typeof(RectTransform), typeof(Image));
            tooltip.transform.SetParent(button.transform, false);
            tooltip.GetComponent<Image>().color = new Color(.04f, .1f, .15f, .98f);
            RectTransform tipRect = tooltip.GetComponent<RectTransform>();
            tipRect.sizeDelta = new Vector2(440f, 80f);
            tipRect.anchoredPosition = new Vector2(100f, 70f);
            Text tipText = UnityEngine.Object.Instantiate(caption, tooltip.transform, false).GetComponent<Text>();
            tipText.fontSize = 14;
            tipText.rectTransform.sizeDelta = new Vector2(425f, 72f);
            tipText.text = "Easy: processing time and power ×0.65 · Normal: ×1\nHard: processing time and power ×1.5\nIngredients, yields, resources and research are unchanged.\nSaved per game; the host sets the mode in multiplayer.";
            button.GetComponent<DifficultyTip29B>().panel = tooltip;
            // The tooltip stays hidden until DifficultyTip29B shows it on hover.
            tooltip.SetActive(false);
        }
    }

    public sealed class DifficultyTip29B : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal GameObject panel;

        public void OnPointerEnter(PointerEventData e)
        {
            if (panel != null) panel.SetActive(true);
        }

        public void OnPointerExit(PointerEventData e)
        {
            if (panel != null) panel.SetActive(false);
        }
    }

    public class AstralDifficultyPacket29B
    {
        public int Schema { get; set; }
        public int Mode { get; set; }
        public string Build { get; set; }

        public AstralDifficultyPacket29B() { }

        public AstralDifficultyPacket29B(int mode)
        {
            // The processor compares Schema and Build exactly, so both ends must send identical
            // values.
            Schema = 2912;
            Mode = mode;
            Build = "0.39.0";
        }
    }

    internal static class DifficultyNetwork29B
    {
        internal static bool IsClient
        {
            get { return NebulaModAPI.IsMultiplayerActive && NebulaModAPI.MultiplayerSession.IsClient; }
        }

        internal static void Install()
        {
            NebulaModAPI.RegisterPackets(typeof(DifficultyNetwork29B).Assembly);
            NebulaModAPI.OnMultiplayerGameStarted += Sync;
            NebulaModAPI.OnPlayerJoinedGame += (IPlayerData player) =>
            {
                // Only the host broadcasts on join. Sync from a client would send a -1 request
                // instead.
                if (NebulaModAPI.IsMultiplayerActive && NebulaModAPI.MultiplayerSession.IsServer) Sync();
            };
        }

        static void Sync()
        {
            if (!NebulaModAPI.IsMultiplayerActive) return;
            // A client sends -1 as a request. The host answers with its current mode, and the
            // client never applies a value outside 0..2.
            NebulaModAPI.MultiplayerSession.Network.SendPacket(new AstralDifficultyPacket29B(NebulaModAPI.MultiplayerSession.IsServer ? Difficulty29B.Current : -1));
        }
    }

    [RegisterPacketProcessor]
    public class AstralDifficultyProcessor29B : BasePacketProcessor<AstralDifficultyPacket29B>
    {
        public override void ProcessPacket(AstralDifficultyPacket29B packet, INebulaConnection conn)
        {
            if (!NebulaModAPI.IsMultiplayerActive) return;
            IMultiplayerSession session = NebulaModAPI.MultiplayerSession;
            // A packet from a different schema or build is only logged. The mode is left unchanged
            // on both sides.
            if (packet.Schema != 2912 || packet.Build != "0.39.0")
                Debug.LogError("Astral: dificultad incompatible; ambos jugadores deben instalar la misma versión Astral.");
            else if (session.IsServer)
                conn.SendPacket(new AstralDifficultyPacket29B(Difficulty29B.Current));
            else if (packet.Mode >= 0 && packet.Mode <= 2)
                Difficulty29B.Apply(packet.Mode);
        }
    }

    internal static class RowNine29D
    {
        /// <summary>
        /// Weak keys let destroyed windows drop out of the table. The Done flag ensures each rect
        /// grows by one row only once, even though Layout runs on every open.
        /// </summary>
        static readonly ConditionalWeakTable<RectTransform, Expanded> ExpandedRects = new ConditionalWeakTable<RectTransform, Expanded>();

        sealed class Expanded
        {
            internal bool Done;
        }

        internal static void Install(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(UIGame), "_OnInit"), postfix: new HarmonyMethod(typeof(RowNine29D), "AfterGame") { priority = 0, after = new string[] { "org.LoShin.GenesisBook" } });
            foreach (Type type in new Type[] { typeof(UIReplicatorWindow), typeof(UIRecipePicker), typeof(UIItemPicker) })
            {
                h.Patch(AccessTools.Method(type, "_OnCreate"), transpiler: new HarmonyMethod(typeof(RowNine29D), "Arrays") { priority = 0 });
                string[] methods = type == typeof(UIReplicatorWindow) ? new string[] { "RefreshRecipeIcons", "TestMouseRecipeIndex", "SetSelectedRecipe" } : new string[] { "RefreshIcons", "TestMouseIndex" };
                foreach (string method in methods)
                    h.Patch(AccessTools.Method(type, method), transpiler: new HarmonyMethod(typeof(RowNine29D), "Bounds") { priority = 0 });
                h.Patch(AccessTools.Method(type, "SetMaterialProps"), transpiler: new HarmonyMethod(typeof(RowNine29D), "Material") { priority = 0 });
            }
            h.Patch(AccessTools.Method(typeof(UIReplicatorWindow), "_OnInit"), postfix: new HarmonyMethod(typeof(RowNine29D), "Layout") { priority = 0, after = new string[] { "org.LoShin.GenesisBook" } });
            h.Patch(AccessTools.Method(typeof(UIReplicatorWindow), "_OnOpen"), postfix: new HarmonyMethod(typeof(RowNine29D), "Layout") { priority = 0 });
            foreach (Type type in new Type[] { typeof(UIRecipePicker), typeof(UIItemPicker) })
                h.Patch(AccessTools.Method(type, "_OnInit"), postfix: new HarmonyMethod(typeof(RowNine29D), "Picker") { priority = 0, after = new string[] { "org.LoShin.GenesisBook" } });
        }

        internal static IEnumerable<CodeInstruction> Arrays(IEnumerable<CodeInstruction> src)
        {
            foreach (CodeInstruction c in src)
            {
                // Every 120 constant in _OnCreate becomes 160, not just array sizes.
                if (c.LoadsConstant(120L))
                {
                    c.opcode = OpCodes.Ldc_I4;
                    c.operand = 160;
                }
                yield return c;
            }
        }

        internal static IEnumerable<CodeInstruction> Bounds(IEnumerable<CodeInstruction> src)
        {
            List<CodeInstruction> list = src.ToList();
            for (int i = 0; i < list.Count; i++)
            {
                // Only an 8 that feeds a greater-or-equal branch is changed. Other 8s in the
                // method keep their value.
                if (list[i].LoadsConstant(8L) && i + 1 < list.Count && (list[i + 1].opcode == OpCodes.Bge || list[i + 1].opcode == OpCodes.Bge_S))
                {
                    list[i].opcode = OpCodes.Ldc_I4;
                    list[i].operand = 9;
                }
                yield return list[i];
            }
        }

        internal static IEnumerable<CodeInstruction> Material(IEnumerable<CodeInstruction> src)
        {
            foreach (CodeInstruction c in src)
            {
                // Every float literal 8 in SetMaterialProps becomes 9.
                if (c.opcode == OpCodes.Ldc_R4 && (float)c.operand == 8f) c.operand = 9f;
                yield return c;
            }
        }

        static void AfterGame(UIGame __instance)
        {
            Layout(__instance.replicator);
            Picker(__instance.recipePicker);
            Picker(__instance.itemPicker);
        }

        internal static void HeightFromTop(RectTransform rect, float height)
        {
            // A size already within 0.01 is left alone, so repeated calls cause no drift.
            if (rect == null || Mathf.Abs(rect.rect.height - height) < 0.01f) return;
            // The top edge is saved in world space and restored after resizing, so the rect grows
            // downward only.
            Vector3 top = rect.TransformPoint(new Vector3(0f, rect.rect.yMax, 0f));
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            rect.position += top - rect.TransformPoint(new Vector3(0f, rect.rect.yMax, 0f));
        }

        static void AddRowOnce(RectTransform rect)
        {
            if (rect == null) return;
            Expanded state = ExpandedRects.GetOrCreateValue(rect);
            if (state.Done) return;
            // 46 is the spacing of one row, the same offset used for the IX label below.
            HeightFromTop(rect, rect.rect.height + 46f);
            state.Done = true;
        }

        internal static void Layout(UIReplicatorWindow __instance)
        {
            if (__instance == null) return;
            // Growing the window moves its children. Both groups are put back at their earlier
            // world positions.
            Vector3 recipePos = __instance.recipeGroup.position;
            Vector3 queuePos = __instance.queueGroup.position;
            AddRowOnce(__instance.windowRect);
            __instance.recipeGroup.position = recipePos;
            __instance.queueGroup.position = queuePos;
            HeightFromTop(__instance.recipeGroup, 414f);
            HeightFromTop(__instance.recipeBg.rectTransform, 414f);
            HeightFromTop(__instance.recipeIcons.rectTransform, 414f);
            Text[] labels = __instance.recipeGroup.GetComponentsInChildren<Text>(true);
            // A label from an earlier call is reused so repeated opens never add a second IX row.
            Text nine = labels.FirstOrDefault(t => t.text.Trim() == "IX");
            if (nine != null)
            {
                nine.gameObject.SetActive(true);
                return;
            }
            // If only VII exists, the new label goes two rows below it: -92 is 2 × 46.
            Text source = labels.FirstOrDefault(t => t.text.Trim() == "VIII") ?? labels.FirstOrDefault(t => t.text.Trim() == "VII");
            if (source == null) return;
            GameObject row = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent, false);
            row.name = "Astral row IX";
            row.GetComponent<Text>().text = "IX";
            row.GetComponent<RectTransform>().anchoredPosition = source.rectTransform.anchoredPosition + new Vector2(0f, source.text.Trim() == "VIII" ? -46f : -92f);
            row.SetActive(true);
        }

        static void Picker(Component __instance)
        {
            HeightFromTop(__instance.transform.Find("content") as RectTransform, 414f);
            UIRecipePicker recipePicker = __instance as UIRecipePicker;
            UIItemPicker itemPicker = __instance as UIItemPicker;
            // Any other component falls back to its own transform.
            RectTransform picker = recipePicker != null ? recipePicker.pickerTrans : itemPicker != null ? itemPicker.pickerTrans : __instance.transform as RectTransform;
            HeightFromTop(picker, 568f);
        }
    }
}
