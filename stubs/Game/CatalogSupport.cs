// Stand-in for the game's prefab resources and the model preload (not the real game code): the
// prefabs are kept by path, and a model's Preload gives it its own PrefabDesc made from the prefab
// at its PrefabPath, as the game does for its own models and for those that mods add.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class PrefabLibrary
{
    private static readonly Dictionary<string, PrefabDesc> prefabs = new Dictionary<string, PrefabDesc>();

    public static void Add(string path, PrefabDesc desc)
    {
        prefabs[path] = desc;
    }

    // A new PrefabDesc from the prefab at path: its values copied, its meshes and materials shared,
    // the arrays that hold them its own. A path with no prefab gives a blank one.
    public static PrefabDesc Load(string path)
    {
        PrefabDesc prefab;
        if (path == null || !prefabs.TryGetValue(path, out prefab))
            return new PrefabDesc();
        var desc = (PrefabDesc)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(prefab, null);
        desc.lodMeshes = (Mesh[])prefab.lodMeshes?.Clone();
        desc.lodMaterials = prefab.lodMaterials?.Select(m => (Material[])m?.Clone()).ToArray();
        desc.lodVertas = (VertaBuffer[])prefab.lodVertas?.Clone();
        desc.materials = (Material[])prefab.materials?.Clone();
        return desc;
    }
}

public static class ModelPreload
{
    public static void Preload(this ModelProto model)
    {
        model.prefabDesc = PrefabLibrary.Load(model.PrefabPath);
    }
}
