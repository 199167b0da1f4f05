// Stand-in for GenesisBook's laboratory patches (not the real mod): its nine matrices in the
// game's lab tables, the calls its transpilers put into the game's lab methods, and its lab
// window layout. The plugin binds ChangeMatrixIds, the colour and effect methods and the layout
// postfix by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectGenesis.Patches
{
    public static class ResearchLabPatches
    {
        /// <summary>GenesisBook's nine matrices: the game's six, then its own three.</summary>
        public static readonly int[] Matrices = { 6001, 6002, 6003, 6004, 6005, 6006, 6278, 6279, 6280 };

        /// <summary>The shader mask of the current research, set each research tick.</summary>
        public static int TechShaderMask;

        private static readonly AccessTools.FieldRef<LabMatrixEffect, bool[]> TechMatUse = AccessTools.FieldRefAccess<LabMatrixEffect, bool[]>("techMatUse");
        private static readonly AccessTools.FieldRef<UILabWindow, UIButton[]> Buttons = AccessTools.FieldRefAccess<UILabWindow, UIButton[]>("itemButtons");
        private static readonly AccessTools.FieldRef<UILabWindow, Image[]> Percents = AccessTools.FieldRefAccess<UILabWindow, Image[]>("itemPercents");
        private static readonly AccessTools.FieldRef<UILabWindow, Image[]> Locks = AccessTools.FieldRefAccess<UILabWindow, Image[]>("itemLocks");
        private static readonly AccessTools.FieldRef<UILabWindow, Text[]> CountTexts = AccessTools.FieldRefAccess<UILabWindow, Text[]>("itemCountTexts");
        private static readonly AccessTools.FieldRef<UILabWindow, Image[]> Incs = AccessTools.FieldRefAccess<UILabWindow, Image[]>("itemIncs");

        /// <summary>
        /// The labs work with the nine matrices. matrixShaderStates (indexed from 1) holds each
        /// matrix's shader mask: one bit per game matrix, two blended bits for GenesisBook's own.
        /// </summary>
        public static void SetMatrices()
        {
            LabComponent.matrixIds = (int[])Matrices.Clone();
            Array.Resize(ref LabComponent.matrixPoints, Matrices.Length);
            LabComponent.matrixShaderStates = new[] { 0, 1, 2, 4, 8, 16, 32, 3, 12, 48 };
        }

        public static void Install(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(LabComponent), "InternalUpdateAssemble"), transpiler: new HarmonyMethod(typeof(ResearchLabPatches), nameof(AssembleTranspiler)));
            h.Patch(AccessTools.Method(typeof(FactorySystem), "GameTickLabResearchMode"), transpiler: new HarmonyMethod(typeof(ResearchLabPatches), nameof(ResearchTranspiler)));
            h.Patch(AccessTools.Method(typeof(LabMatrixEffect), "Update"), transpiler: new HarmonyMethod(typeof(ResearchLabPatches), nameof(EffectTranspiler)));
            foreach (Type entity in new[] { typeof(int), typeof(uint) })
                h.Patch(AccessTools.Method(typeof(PlanetFactory), "InsertInto", new[] { entity, typeof(int), typeof(int), typeof(byte), typeof(byte), typeof(byte).MakeByRefType() }), transpiler: new HarmonyMethod(typeof(ResearchLabPatches), nameof(InsertTranspiler)));
            h.Patch(AccessTools.Method(typeof(UILabWindow), "_OnCreate"), prefix: new HarmonyMethod(typeof(ResearchLabPatches), nameof(GrowButtons)));
            h.Patch(AccessTools.Method(typeof(UILabWindow), "_OnUpdate"), postfix: new HarmonyMethod(typeof(ResearchLabPatches), nameof(UILabWindow_OnUpdate_Postfix)));
        }

        /// <summary>A matrix id as its place in the list: the first id plus its index; other ids pass.</summary>
        public static int ChangeMatrixIds(int id)
        {
            int i = Array.IndexOf(Matrices, id);
            return i < 0 ? id : Matrices[0] + i;
        }

        /// <summary>Adds the shader mask of the matrix at index to mask.</summary>
        public static int FactorySystem_GameTickLabResearchMode_FixTechShaderStates_Method(int index, int mask)
        {
            return index >= 0 && index < Matrices.Length ? mask | LabComponent.matrixShaderStates[index + 1] : mask;
        }

        /// <summary>Marks in techMatUse (grown to the nine matrices) the matrices the tech uses.</summary>
        public static void LabMatrixEffect_Patch_Method(LabMatrixEffect effect, TechProto tech)
        {
            ref bool[] use = ref TechMatUse(effect);
            if (use.Length < Matrices.Length)
                use = new bool[Matrices.Length];
            Array.Clear(use, 0, use.Length);
            if (tech == null || tech.Items == null)
                return;
            foreach (int item in tech.Items)
            {
                int slot = ChangeMatrixIds(item) - Matrices[0];
                if (slot >= 0 && slot < Matrices.Length)
                    use[slot] = true;
            }
        }

        /// <summary>Lays the matrix buttons out in rows of three.</summary>
        public static void UILabWindow_OnUpdate_Postfix(UILabWindow __instance)
        {
            UIButton[] buttons = Buttons(__instance);
            for (int i = 0; i < buttons.Length; i++)
                ((RectTransform)buttons[i].transform).anchoredPosition = new Vector2(60f + i % 3 * 90f, -60f - i / 3 * 90f);
        }

        /// <summary>
        /// The game's window has a button per game matrix; it gets one per GenesisBook matrix, each
        /// a copy of the first (icon with three proliferator marks, fg, locked, cnt-text), before
        /// the window wires its buttons.
        /// </summary>
        private static void GrowButtons(UILabWindow __instance)
        {
            int old = Buttons(__instance).Length, n = Matrices.Length;
            if (old >= n)
                return;
            Array.Resize(ref Buttons(__instance), n);
            Array.Resize(ref __instance.itemIcons, n);
            Array.Resize(ref Percents(__instance), n);
            Array.Resize(ref Locks(__instance), n);
            Array.Resize(ref CountTexts(__instance), n);
            Array.Resize(ref Incs(__instance), n * 3);
            UIButton first = Buttons(__instance)[0];
            for (int i = old; i < n; i++)
            {
                GameObject go = UnityEngine.Object.Instantiate(first.gameObject, first.transform.parent, false);
                go.name = "genesis-matrix-" + i;
                Transform icon = go.transform.Find("icon");
                Buttons(__instance)[i] = go.GetComponent<UIButton>();
                __instance.itemIcons[i] = icon.GetComponent<Image>();
                Percents(__instance)[i] = go.transform.Find("fg").GetComponent<Image>();
                Locks(__instance)[i] = go.transform.Find("locked").GetComponent<Image>();
                CountTexts(__instance)[i] = go.transform.Find("cnt-text").GetComponent<Text>();
                for (int j = 0; j < 3; j++)
                    Incs(__instance)[i * 3 + j] = icon.GetChild(j).GetComponent<Image>();
            }
        }

        /// <summary>
        /// A lab in production mode works only while its product resolves to a matrix slot:
        /// the method starts with "if (!IsMatrixSlot(ChangeMatrixIds(ProductOf(ref this)))) return 0;".
        /// </summary>
        private static IEnumerable<CodeInstruction> AssembleTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            Label go = generator.DefineLabel();
            return new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                CodeInstruction.Call(typeof(ResearchLabPatches), nameof(ProductOf)),
                CodeInstruction.Call(typeof(ResearchLabPatches), nameof(ChangeMatrixIds)),
                CodeInstruction.Call(typeof(ResearchLabPatches), nameof(IsMatrixSlot)),
                new CodeInstruction(OpCodes.Brtrue, go),
                new CodeInstruction(OpCodes.Ldc_I4_0),
                new CodeInstruction(OpCodes.Ret),
                new CodeInstruction(OpCodes.Nop) { labels = { go } },
            }.Concat(instructions);
        }

        /// <summary>
        /// Each research tick first works out the shader mask of the current tech:
        /// "UpdateTechShaderStates(this, ChangeMatrixIds, FixTechShaderStates);".
        /// </summary>
        private static IEnumerable<CodeInstruction> ResearchTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldnull),
                new CodeInstruction(OpCodes.Ldftn, AccessTools.Method(typeof(ResearchLabPatches), nameof(ChangeMatrixIds))),
                new CodeInstruction(OpCodes.Newobj, AccessTools.Constructor(typeof(Func<int, int>), new[] { typeof(object), typeof(IntPtr) })),
                new CodeInstruction(OpCodes.Ldnull),
                new CodeInstruction(OpCodes.Ldftn, AccessTools.Method(typeof(ResearchLabPatches), nameof(FactorySystem_GameTickLabResearchMode_FixTechShaderStates_Method))),
                new CodeInstruction(OpCodes.Newobj, AccessTools.Constructor(typeof(Func<int, int, int>), new[] { typeof(object), typeof(IntPtr) })),
                CodeInstruction.Call(typeof(ResearchLabPatches), nameof(UpdateTechShaderStates)),
            }.Concat(instructions);
        }

        /// <summary>The effect starts with "LabMatrixEffect_Patch_Method(this, currentTech);".</summary>
        private static IEnumerable<CodeInstruction> EffectTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldarg_0),
                CodeInstruction.LoadField(typeof(LabMatrixEffect), "currentTech"),
                CodeInstruction.Call(typeof(ResearchLabPatches), nameof(LabMatrixEffect_Patch_Method)),
            }.Concat(instructions);
        }

        /// <summary>
        /// A lab takes a matrix into the slot its id resolves to: the method starts with
        /// "int taken = InsertIntoLab(this, entityId, ChangeMatrixIds(itemId), itemCount, itemInc, ref remainInc);
        /// if (taken != -1) return taken;" and other entities go on as before.
        /// </summary>
        private static IEnumerable<CodeInstruction> InsertTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            Label other = generator.DefineLabel();
            return new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldarg_3),
                CodeInstruction.Call(typeof(ResearchLabPatches), nameof(ChangeMatrixIds)),
                CodeInstruction.LoadArgument(4),
                CodeInstruction.LoadArgument(5),
                CodeInstruction.LoadArgument(6),
                CodeInstruction.Call(typeof(ResearchLabPatches), nameof(InsertIntoLab)),
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(OpCodes.Ldc_I4_M1),
                new CodeInstruction(OpCodes.Beq, other),
                new CodeInstruction(OpCodes.Ret),
                new CodeInstruction(OpCodes.Pop) { labels = { other } },
            }.Concat(instructions);
        }

        private static int ProductOf(ref LabComponent lab)
        {
            return lab.products == null || lab.products.Length == 0 ? 0 : lab.products[0];
        }

        private static bool IsMatrixSlot(int id)
        {
            int slot = id - LabComponent.matrixIds[0];
            return slot >= 0 && slot < LabComponent.matrixIds.Length;
        }

        /// <summary>
        /// -1 when the entity is no research lab; else the count a research lab took into the slot of
        /// matrixId (first id plus index), 0 when the slot is outside its buffers.
        /// </summary>
        private static int InsertIntoLab(PlanetFactory factory, int entityId, int matrixId, byte itemCount, byte itemInc, ref byte remainInc)
        {
            remainInc = itemInc;
            int lab = factory.entityPool[entityId].labId;
            if (lab <= 0 || !factory.factorySystem.labPool[lab].researchMode)
                return -1;
            int[] served = factory.factorySystem.labPool[lab].matrixServed;
            int slot = matrixId - LabComponent.matrixIds[0];
            if (served == null || slot < 0 || slot >= served.Length)
                return 0;
            served[slot] += itemCount;
            remainInc = 0;
            return itemCount;
        }

        private static void UpdateTechShaderStates(FactorySystem system, Func<int, int> change, Func<int, int, int> fix)
        {
            GameHistoryData history = system.factory.gameData == null ? null : system.factory.gameData.history;
            TechProto tech = history == null ? null : LDB.techs.Select(history.currentTech);
            int mask = 0;
            if (tech != null && tech.Items != null)
            {
                foreach (int item in tech.Items)
                    mask = fix(change(item) - LabComponent.matrixIds[0], mask);
            }
            TechShaderMask = mask;
        }
    }
}
