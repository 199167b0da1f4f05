/*
 * Gives each of five belt speed tiers its own render batches so tiers can look different.
 * Transpilers widen CargoTraffic's counts of 12 belt batches and 2 path batches to 20 and 10. A
 * prefix on CreateRenderingBatches first rebuilds Configs.builtin's mesh and material arrays to
 * those sizes and tints tiers 1 and 2. At render time a belt goes to its native variant plus four
 * times its tier, and a path end goes to its direction plus twice its tier; tinted textures are
 * cached per source texture and color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalsaTec;

/// <summary>Makes the five selectable game-native speeds legible as belts and projectile paths.</summary>
internal static class BeltAppearance
{
    /// <summary>
    /// Five tiers of four native belt variants; must match the length of the rebuilt
    /// Configs.builtin.beltMat array.
    /// </summary>
    private const int BeltBatches = 20;
    private const int PathBatches = 10;
    /// <summary>
    /// Set only after the builtin arrays have been replaced, so a failed attempt is retried on the
    /// next call.
    /// </summary>
    private static bool configured;

    /// <summary>
    /// Cache keyed first by source texture, then by tint color.
    /// </summary>
    private static readonly Dictionary<Texture, Dictionary<Color, Texture2D>> TintedTextures = new();
    private static readonly AccessTools.FieldRef<CargoTraffic, PathRenderingBatch[]> PathBatchesField =
        AccessTools.FieldRefAccess<CargoTraffic, PathRenderingBatch[]>("pathRenderingBatch");
    private static readonly AccessTools.FieldRef<CargoTraffic, bool> DeferredRefresh =
        AccessTools.FieldRefAccess<CargoTraffic, bool>("_batch_buffer_no_refresh");

    internal static int Tier(int speed)
    {
        // Exact native speeds map to tiers 0-4; any other speed falls back to tiers 0-2, e.g. 3
        // gives 1 and 12 gives 2, so tiers 3 and 4 are reached only by exactly 15 and 20.
        return speed switch
        {
            2 => 0,
            5 => 1,
            10 => 2,
            15 => 3,
            20 => 4,
            _ => speed <= 1 ? 0 : speed <= 5 ? 1 : 2
        };
    }

    internal static int BeltBatch(int nativeBatch, int speed)
    {
        // Keeps the native variant within its group of four and moves it to the tier's group:
        // native batch 6 at speed 15 gives 2 + 12 = 14, always within 0-19.
        return nativeBatch % 4 + 4 * Tier(speed);
    }

    internal static void Install(Harmony harmony)
    {
        foreach (string method in new[]
                 {
                     "CreateRenderingBatches", "DestroyRenderingBatches",
                     "RefreshBeltBatchesBuffers", "RefreshPathBatchesBuffers",
                     "ClearStates", "Draw"
                 })
        {
            // Priority.Last runs this after other transpilers on the same methods, so the constant
            // rewrite sees their output too.
            harmony.Patch(
                AccessTools.Method(typeof(CargoTraffic), method),
                transpiler: new HarmonyMethod(typeof(BeltAppearance),
                    nameof(ExpandBatchCounts)) { priority = Priority.Last });
        }

        harmony.Patch(
            AccessTools.Method(typeof(CargoTraffic), "AlterBeltRenderer"),
            transpiler: new HarmonyMethod(typeof(BeltAppearance),
                nameof(ChooseBeltBatch)) { priority = Priority.Last });
        // 800 is Harmony's Priority.First; the prefix returns false, so the game's own method body
        // is skipped.
        harmony.Patch(
            AccessTools.Method(typeof(CargoTraffic), "AlterPathRenderer"),
            prefix: new HarmonyMethod(typeof(BeltAppearance),
                nameof(AlterPathRenderer)) { priority = 800 });
        // Materials must exist at the enlarged size before the game builds its batches from them.
        harmony.Patch(
            AccessTools.Method(typeof(CargoTraffic), nameof(CargoTraffic.CreateRenderingBatches)),
            prefix: new HarmonyMethod(typeof(BeltAppearance), nameof(BeforeCreate)));
    }

    private static void BeforeCreate()
    {
        ConfigureMaterials();
    }

    internal static void ConfigureMaterials()
    {
        if (configured) return;
        BuiltinConfig config = Configs.builtin;
        // Throwing leaves configured false, so a later CreateRenderingBatches tries again.
        if (config == null || config.beltMat == null || config.pathMat == null)
            throw new InvalidOperationException("JOSE: materiales de cintas todavia no disponibles.");

        Material[] belts = new Material[BeltBatches];
        Mesh[] beltMeshes = new Mesh[BeltBatches];
        for (int tier = 0; tier < 5; tier++)
        {
            // Tiers 3 and 4 reuse the meshes and materials of native groups 1 and 2; e.g. tier 3,
            // variant 2 writes slot 14 from native slot 6.
            int source = tier switch
            {
                0 or 1 or 2 => tier,
                3 => 1,
                _ => 2
            };
            int sourceBase = source * 4;
            for (int variant = 0; variant < 4; variant++)
            {
                int target = tier * 4 + variant;
                beltMeshes[target] = config.beltMesh[sourceBase + variant];
                // Only tiers 1 and 2 are tinted; tiers 0, 3 and 4 share the native material
                // objects.
                belts[target] = tier is 0 or >= 3
                    ? config.beltMat[sourceBase + variant]
                    : TintMaterial(config.beltMat[sourceBase + variant],
                        Plugin.BeltTierColor(tier));
            }
        }

        Material[] paths = new Material[PathBatches];
        Mesh[] pathMeshes = new Mesh[PathBatches];
        for (int tier = 0; tier < 5; tier++)
        {
            for (int direction = 0; direction < 2; direction++)
            {
                // Slot is tier * 2 + direction, so tier 4 direction 1 lands in 9; both directions
                // always come from the two native entries.
                int target = tier * 2 + direction;
                pathMeshes[target] = config.pathMesh[direction];
                paths[target] = tier is 0 or >= 3
                    ? config.pathMat[direction]
                    : TintMaterial(config.pathMat[direction], Plugin.BeltTierColor(tier));
            }
        }

        // The arrays are replaced on the shared config, which is why the configured guard matters:
        // a second pass would read the already rebuilt arrays as if they were native.
        config.beltMat = belts;
        config.beltMesh = beltMeshes;
        config.pathMat = paths;
        config.pathMesh = pathMeshes;
        configured = true;
        UnityEngine.Debug.Log("JOSE 10e CINTAS | 20 lotes de superficie y 10 de extremos; cinco colores por nivel.");
    }

    private static Material TintMaterial(Material source, Color color)
    {
        Material tinted = new(source);
        Shader shader = source.shader;
        for (int property = 0; property < shader.GetPropertyCount(); property++)
        {
            if (shader.GetPropertyType(property) != ShaderPropertyType.Color)
                continue;
            string name = shader.GetPropertyName(property);
            Color original = source.GetColor(name);
            // Each color property becomes the tint scaled by the original's brightest channel,
            // keeping alpha: (0.2, 0.6, 0.4) tinted (1, 0, 0) becomes (0.6, 0, 0).
            float luminance = Math.Max(original.r, Math.Max(original.g, original.b));
            tinted.SetColor(name, new Color(color.r * luminance, color.g * luminance,
                color.b * luminance, original.a));
        }

        foreach (string textureProperty in new[] { "_MainTex", "_AlbedoTex", "_EmissionTex" })
        {
            if (!source.HasProperty(textureProperty))
                continue;
            Texture texture = source.GetTexture(textureProperty);
            if (texture == null)
                continue;
            tinted.SetTexture(textureProperty, CopyTintedTexture(texture, color));
        }

        return tinted;
    }

    /// <summary>Make a tinted copy of the game's actual texture.</summary>
    private static Texture2D CopyTintedTexture(Texture source, Color color)
    {
        if (TintedTextures.TryGetValue(source, out Dictionary<Color, Texture2D> byColor) &&
            byColor.TryGetValue(color, out Texture2D cached))
            return cached;

        // ReadPixels reads from RenderTexture.active, so the source is blitted into a temporary
        // target that is made active; finally restores the previous target and releases the
        // temporary on success and failure alike.
        RenderTexture previous = RenderTexture.active;
        RenderTexture temporary = RenderTexture.GetTemporary(source.width, source.height, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Texture2D tinted = null;
        try
        {
            Graphics.Blit(source, temporary);
            RenderTexture.active = temporary;
            tinted = new Texture2D(source.width, source.height, TextureFormat.ARGB32, true);
            tinted.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            Color32[] pixels = tinted.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = AppearancePixels.Tint(pixels[i], color);
            tinted.SetPixels32(pixels);
            tinted.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            tinted.wrapMode = source.wrapMode;
            tinted.filterMode = source.filterMode;
            // Creates and stores the inner dictionary only when this source texture had none yet.
            byColor ??= TintedTextures[source] = new Dictionary<Color, Texture2D>();
            byColor[color] = tinted;
            return tinted;
        }
        catch
        {
            // A partly built texture is destroyed before rethrowing so it does not linger outside
            // the cache.
            if (tinted != null) UnityEngine.Object.Destroy(tinted);
            throw;
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);
        }
    }

    private static IEnumerable<CodeInstruction> ExpandBatchCounts(
        IEnumerable<CodeInstruction> source)
    {
        foreach (CodeInstruction instruction in source)
        {
            // Every load of 12 in the patched methods becomes 20 and every load of 2 becomes 10,
            // whatever that constant is used for there.
            if (instruction.LoadsConstant(12))
            {
                instruction.opcode = OpCodes.Ldc_I4;
                instruction.operand = BeltBatches;
            }
            else if (instruction.LoadsConstant(2))
            {
                instruction.opcode = OpCodes.Ldc_I4;
                instruction.operand = PathBatches;
            }
            yield return instruction;
        }
    }

    private static IEnumerable<CodeInstruction> ChooseBeltBatch(
        IEnumerable<CodeInstruction> source)
    {
        CodeMatcher matcher = new(source);
        // Anchors on the point where the original starts filling tmpBeltAnchors.
        matcher.MatchForward(false,
            new CodeMatch(OpCodes.Ldarg_0),
            new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(CargoTraffic), "tmpBeltAnchors")),
            new CodeMatch(OpCodes.Ldc_I4_0),
            new CodeMatch(OpCodes.Ldarg_0));
        // Throws so the patch fails visibly instead of leaving belts in native batches.
        if (!matcher.IsValid)
            throw new InvalidOperationException("JOSE: no se localiza la seleccion visual de cinta.");

        // Labels move to the first inserted instruction so jumps that targeted the matched point
        // also run the batch remapping.
        List<Label> labels = matcher.Labels.ToList();
        matcher.Labels.Clear();
        // Local 5 is read as the native batch index, passed with this and argument 1 (the belt id)
        // to SelectedBeltBatch, and overwritten with the tier batch.
        CodeInstruction first = new(OpCodes.Ldloc_S, (byte)5);
        first.labels.AddRange(labels);
        matcher.Insert(
            first,
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(BeltAppearance), nameof(SelectedBeltBatch))),
            new CodeInstruction(OpCodes.Stloc_S, (byte)5));
        return matcher.InstructionEnumeration();
    }

    private static int SelectedBeltBatch(int nativeBatch, CargoTraffic traffic, int beltId)
    {
        return BeltBatch(nativeBatch, traffic.beltPool[beltId].speed);
    }

    /// <summary>Select one of 10 path batches from path mode and native path speed.</summary>
    private static bool AlterPathRenderer(CargoTraffic __instance, int __0, bool __1)
    {
        CargoTraffic traffic = __instance;
        PlanetData planet = traffic.planet;
        // Skips rendering while the planet's factory is neither loaded nor past loading stage 8,
        // unless argument 1 is true.
        if (!planet.factoryLoaded && !__1 &&
            (!planet.factoryLoading || planet.factingCompletedStage < 8))
            return false;

        CargoPath path = traffic.GetCargoPath(__0);
        if (path == null)
            return false;

        traffic.RemovePathRenderer(__0);
        if (path.closed)
        {
            // Closed loops get no end markers; 0 marks the path as having none.
            path.modelBatchIndex = 0;
            path.modelIndex = 0;
            return false;
        }

        // PathBatches doubles as a length threshold: paths longer than 10 points use direction
        // batch 1.
        int direction = path.pathLength > PathBatches ? 1 : 0;
        int head = direction + Tier(path.headSpeed) * 2;
        int next = AddPathNode(traffic, head, __0, 0, path.pointPos[4],
            path.pointRot[4] * Quaternion.Euler(0f, 180f, 0f), path.headSpeed);
        int second = head;
        int secondNext = next;
        // Only paths with no output path get a rear marker, at pathLength - 6, chained to the head
        // node through the encoded (head + 1) * 10000000 + node value.
        if (path.outputPath == null)
        {
            second = direction + Tier(path.rearSpeed) * 2;
            int rearIndex = path.pathLength - 6;
            secondNext = AddPathNode(traffic, second, __0,
                (head + 1) * 10000000 + next, path.pointPos[rearIndex],
                path.pointRot[rearIndex], path.rearSpeed);
        }

        // Batch is stored one-based so 0 can mean no marker; e.g. pathLength 30, head speed 10,
        // rear speed 5 gives direction 1, head 5, second 3, modelBatchIndex 4.
        path.modelBatchIndex = second + 1;
        path.modelIndex = secondNext;
        return false;
    }

    private static int AddPathNode(CargoTraffic traffic, int batch, int pathId, int next,
                                   Vector3 position, Quaternion rotation, int speed)
    {
        PathRenderingBatch pathBatch = PathBatchesField(traffic)[batch];
        // Reads the enlarged batch array through the field ref and uses the no-refresh add
        // whenever the traffic's deferred flag is set.
        return DeferredRefresh(traffic)
            ? pathBatch.AddNodeNoRefresh(pathId, next, position, rotation, speed)
            : pathBatch.AddNode(pathId, next, position, rotation, speed);
    }
}
