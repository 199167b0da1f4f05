// Stand-in for the optional mod MoreMegaStructure (plugin Gnimaerd.DSP.plugin.MoreMegaStructure);
// not the real mod. It brings what the plugin in 002_JalsaTec reads of it: its own tab of the
// replicator, the item 9488 and the mega recipes 234/235 that make it (the plugin takes the tab of
// the first recipe below 9000 making 9488 as the mega tab), the rocket recipes 338-342 and 372 with
// their rocket items, and the small carrier rocket recipe 83 (item 1503). It adds them to the
// catalog at the start of the data load, so the plugins that load after it find them there.
using System.Linq;
using BepInEx;
using CommonAPI.Systems;
using UnityEngine;
using xiaoye97;

namespace MoreMegaStructure
{
    [BepInPlugin(Guid, "MoreMegaStructure", "1.0.0")]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool")]
    [BepInDependency("dsp.common-api.CommonAPI")]
    public class MoreMegaStructurePlugin : BaseUnityPlugin
    {
        public const string Guid = "Gnimaerd.DSP.plugin.MoreMegaStructure";
        int tab;

        public void Awake()
        {
            tab = TabSystem.RegisterTab(Guid + ":" + Guid + "Tab", new TabData("Megastructures", "Icons/Tech/1508"));
            LDBTool.PreAddDataAction += AddContent;
        }

        void OnDestroy()
        {
            LDBTool.PreAddDataAction -= AddContent;
        }

        void AddContent()
        {
            Item(9488, "Megastructure frame", 101);
            Recipe(234, "Megastructure frame", new[] { 1107, 1303 }, new[] { 4, 2 }, 9488, 1, 600, 101);
            Recipe(235, "Megastructure frame (quick)", new[] { 1125, 1210 }, new[] { 2, 1 }, 9488, 2, 1200, 102);
            string[] rockets = { "Matter decompressor rocket", "Science nexus rocket", "Resonant generator rocket", "Interstellar assembler rocket", "Crystal reconstructor rocket", "Star cannon rocket" };
            int[] rocketRecipes = { 338, 339, 340, 341, 342, 372 };
            for (int i = 0; i < rockets.Length; i++)
            {
                Item(9489 + i, rockets[i], 201 + i);
                Recipe(rocketRecipes[i], rockets[i], new[] { 9488, 1502 }, new[] { 2, 2 }, 9489 + i, 1, 480, 201 + i);
            }
            Recipe(83, "Small carrier rocket", new[] { 1502, 1210, 1107 }, new[] { 2, 1, 2 }, 1503, 1, 360, 301);
            Logger.LogInfo("MoreMegaStructure | tab " + tab + ": items 9488-9494, recipes 83, 234, 235, 338-342, 372");
        }

        void Item(int id, string name, int cell)
        {
            var item = new ItemProto { ID = id, Name = name, Description = name, Type = EItemType.Component, StackSize = 50, GridIndex = tab * 1000 + cell, IconPath = "MoreMegaStructure/item-" + id };
            Add(LDB.items, item);
            GameResources.AddIcon(item.IconPath, Icon(item.IconPath));
        }

        void Recipe(int id, string name, int[] items, int[] counts, int result, int count, int time, int cell)
        {
            var recipe = new RecipeProto { ID = id, Name = name, Description = name, Type = ERecipeType.Assemble, Items = items, ItemCounts = counts, Results = new[] { result }, ResultCounts = new[] { count }, TimeSpend = time, GridIndex = tab * 1000 + cell, IconPath = "MoreMegaStructure/recipe-" + id };
            Add(LDB.recipes, recipe);
            recipe.Preload(LDB.recipes.Length - 1);
            GameResources.AddIcon(recipe.IconPath, Icon(recipe.IconPath));
        }

        // The mod's own icons (blank, named by their path); the game's preload gives them to the
        // protos.
        static Sprite Icon(string path)
        {
            Sprite sprite = Sprite.Create(new Texture2D(80, 80, TextureFormat.RGBA32, false) { name = path }, new Rect(0, 0, 80, 80), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = path;
            return sprite;
        }

        static void Add<T>(ProtoSet<T> set, T proto) where T : Proto
        {
            set.dataArray = set.dataArray.Concat(new[] { proto }).ToArray();
            set.OnAfterDeserialize();
        }
    }
}
