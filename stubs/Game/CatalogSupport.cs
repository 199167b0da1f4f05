// Stand-in for the game's resources and the part of its preload that reads them (not the real game
// code): prefabs and icons are kept by path (the host's catalog loader adds those of the base
// catalog), a model's Preload gives it its own PrefabDesc made from the prefab at its PrefabPath,
// and GamePreload.Run gives the protos that lack them (the base catalog's, and those mods add
// through the data load) their prefab and icon, as the game's preload does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class GameResources
{
    private static readonly Dictionary<string, PrefabDesc> prefabs = new Dictionary<string, PrefabDesc>();
    private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

    public static void AddPrefab(string path, PrefabDesc desc)
    {
        prefabs[path] = desc;
    }

    public static void AddIcon(string path, Sprite icon)
    {
        icons[path] = icon;
    }

    // A new PrefabDesc from the prefab at path: its values copied, its meshes and materials shared,
    // the arrays that hold them its own. A path with no prefab gives a blank one.
    public static PrefabDesc LoadPrefab(string path)
    {
        PrefabDesc prefab;
        if (path == null || !prefabs.TryGetValue(path, out prefab))
            return new PrefabDesc();
        var desc = (PrefabDesc)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(prefab, null);
        desc.lodMeshes = (Mesh[])prefab.lodMeshes?.Clone();
        desc.lodMaterials = prefab.lodMaterials?.Select(m => (Material[])m?.Clone()).ToArray();
        desc.lodVertas = (VertaBuffer[])prefab.lodVertas?.Clone();
        desc.materials = (Material[])prefab.materials?.Clone();
        return desc;
    }

    // The icon at path, or null when there is none.
    public static Sprite LoadIcon(string path)
    {
        Sprite icon;
        return path != null && icons.TryGetValue(path, out icon) ? icon : null;
    }
}

public static class GamePreload
{
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    public static void Preload(this ModelProto model)
    {
        model.prefabDesc = GameResources.LoadPrefab(model.PrefabPath);
    }

    // Models without a prefab load theirs, items without one take their model's; items, techs,
    // veins and milestones without an icon load the one at IconPath, and recipes without one the
    // one at IconPath or else their first result's.
    public static void Run()
    {
        foreach (ModelProto model in LDB.models.dataArray.Where(m => m.prefabDesc == null))
            model.Preload();
        for (int i = 0; i < LDB.items.dataArray.Length; i++)
            if (LDB.items.dataArray[i].prefabDesc == null)
                LDB.items.dataArray[i].Preload(i);
        Icons(LDB.items.dataArray, p => p.IconPath);
        Icons(LDB.techs.dataArray, p => p.IconPath);
        Icons(LDB.veins.dataArray, p => p.IconPath);
        Icons(LDB.milestones.dataArray, p => p.IconPath);
        Icons(LDB.recipes.dataArray, p => p.IconPath);
        Icons(LDB.recipes.dataArray, p => p.Results != null && p.Results.Length > 0 ? LDB.items.Select(p.Results[0])?.IconPath : null);
        foreach (VeinProto vein in LDB.veins.dataArray)
        {
            FieldInfo big = typeof(VeinProto).GetField("_iconSprite80px", Private);
            if (big.GetValue(vein) == null)
                big.SetValue(vein, vein.iconSprite);
        }
    }

    static void Icons<T>(T[] protos, Func<T, string> path)
    {
        FieldInfo field = typeof(T).GetField("_iconSprite", Private);
        foreach (T proto in protos)
        {
            if (field.GetValue(proto) == null)
                field.SetValue(proto, GameResources.LoadIcon(path(proto)));
        }
    }
}
