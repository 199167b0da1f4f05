// Stand-in for the CommonAPI library's proto registry (not the real thing): builds new catalog
// entries (items, models) and queues them with LDBTool, so the game's data load adds them to LDB.
using System.Collections.Generic;
using UnityEngine;
using xiaoye97;

namespace CommonAPI.Systems
{
    public static class ProtoRegistry
    {
        /// <summary>The icon look of each registered item, by item ID.</summary>
        public static readonly Dictionary<int, IconToolNew.IconDesc> itemIconDescs = new Dictionary<int, IconToolNew.IconDesc>();

        public static IconToolNew.IconDesc GetDefaultIconDesc(Color faceColor, Color sideColor)
        {
            return new IconToolNew.IconDesc { faceColor = faceColor, sideColor = sideColor };
        }

        public static ItemProto RegisterItem(int id, string name, string description, string iconPath, int gridIndex,
            int stackSize, EItemType type, IconToolNew.IconDesc iconDesc)
        {
            var item = new ItemProto
            {
                ID = id,
                Name = name,
                Description = description,
                IconPath = iconPath,
                GridIndex = gridIndex,
                StackSize = stackSize,
                Type = type
            };
            itemIconDescs[id] = iconDesc;
            LDBTool.PreAddProto(item);
            return item;
        }

        /// <summary>A model for an item, made from the prefab at prefabPath; the item is linked to
        /// it and gets its description fields, build index, grade and upgrade chain. The plugin
        /// gives no materials (always null).</summary>
        public static ModelProto RegisterModel(int id, ItemProto item, string prefabPath, Material[] materials,
            int[] descFields, int buildIndex, int grade, int[] upgrades, int rendererType)
        {
            var model = new ModelProto
            {
                ID = id,
                Name = id.ToString(),
                PrefabPath = prefabPath,
                RendererType = rendererType
            };
            item.ModelIndex = id;
            item.DescFields = descFields;
            item.BuildIndex = buildIndex;
            item.Grade = grade;
            item.Upgrades = upgrades;
            LDBTool.PreAddProto(model);
            return model;
        }
    }
}
