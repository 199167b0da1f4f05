// Stand-in for smaller game UI parts (not the real game): the item tip, the build menu, the
// milestone panel with its items and lines, the version text and the production-statistics entry
// list. Written from what the mod's code calls, patches and reaches by name; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The tooltip of an item or recipe: name, description, where it is made ("made in" row), and the
/// technology that unlocks it, named by the game's text tag "\ICONTAG-;". A positive id is an item;
/// a negative id, or isRecipe, names a recipe by its absolute id.
/// </summary>
public class UIItemTip : MonoBehaviour
{
    public RectTransform trans;
    public Text nameText;
    public Text descText;
    public Text produceFromText;
    public Text preTechText;
    public int showingItemId;

    /// <summary>The tip's tree as its prefab holds it: a panel with its four lines.</summary>
    private void Awake()
    {
        trans = (RectTransform)transform;
        trans.anchorMin = trans.anchorMax = trans.pivot = new Vector2(0f, 1f);
        nameText = UIPrefab.Label("name", trans, 10f, -8f, 270f, 24f, "");
        descText = UIPrefab.Label("desc", trans, 10f, -36f, 270f, 90f, "");
        produceFromText = UIPrefab.Label("made-in", trans, 10f, -130f, 270f, 24f, "");
        preTechText = UIPrefab.Label("pre-tech", trans, 10f, -160f, 270f, 24f, "");
    }

    /// <summary>Lays the tip out for the item or recipe: 290×200 at (10, -100) of its canvas, left
    /// of the windows, then its lines.</summary>
    public void SetTip(int itemId, bool isRecipe)
    {
        showingItemId = itemId;
        trans.anchoredPosition = new Vector2(10f, -100f);
        trans.sizeDelta = new Vector2(290f, 200f);
        RecipeProto recipe = isRecipe || itemId < 0 ? LDB.recipes.Select(Math.Abs(itemId)) : null;
        if (recipe == null)
        {
            ItemProto item = LDB.items.Select(itemId);
            nameText.text = Localization.Translate(item.Name);
            descText.text = Localization.Translate(item.Description);
            produceFromText.text = item.produceFrom;
            recipe = item.maincraft;
        }
        else
        {
            nameText.text = Localization.Translate(recipe.Name);
            descText.text = Localization.Translate(recipe.Description);
            produceFromText.text = recipe.madeFromString;
        }
        TechProto tech = recipe == null ? null : recipe.preTech;
        preTechText.text = tech == null ? "" : string.IsNullOrEmpty(tech.IconTag) ? Localization.Translate(tech.Name) : "\\" + tech.IconTag + "-;";
        gameObject.SetActive(true);
    }
}

/// <summary>
/// The build bar: categories of buildings, and for the current category a row of child slots
/// (1 to 12; slot 0 is never used) filled from the static table protos[category, slot], which
/// StaticLoad builds from each item's BuildIndex (category*100 + slot).
/// </summary>
public class UIBuildMenu : ManualBehaviour
{
    public static ItemProto[,] protos = new ItemProto[16, 13];

    public GameObject childGroup;
    public UIButton[] childButtons;
    public Image[] childBgs;
    public Image[] childIcons;
    public Text[] childNumTexts;
    public Text[] childTips;

    private int currentCategory;

    public static void StaticLoad()
    {
        protos = new ItemProto[16, 13];
        foreach (ItemProto item in LDB.items.dataArray)
        {
            int category = item.BuildIndex / 100;
            int slot = item.BuildIndex % 100;
            if (item.BuildIndex > 0 && category < protos.GetLength(0) && slot < protos.GetLength(1))
                protos[category, slot] = item;
        }
    }

    /// <summary>No category is chosen at first, so the child row is hidden.</summary>
    protected override void _OnCreate()
    {
        currentCategory = 0;
        childGroup.SetActive(false);
    }

    /// <summary>Shows the child row of the category: each slot's icon, the count in the player's
    /// inventory and the building's name; empty slots are hidden.</summary>
    public void SetCurrentCategory(int category)
    {
        currentCategory = category;
        childGroup.SetActive(category > 0);
        for (int i = 1; i < childButtons.Length && i < protos.GetLength(1); i++)
        {
            if (childButtons[i] == null)
                continue;
            ItemProto item = protos[category, i];
            childButtons[i].gameObject.SetActive(item != null);
            if (item == null)
                continue;
            childIcons[i].sprite = item.iconSprite;
            childNumTexts[i].text = GameMain.mainPlayer.package.GetItemCount(item.ID).ToString();
            childTips[i].text = Localization.Translate(item.Name);
        }
    }
}

/// <summary>The milestone panel: one item and one connecting line per milestone, placed at the
/// milestone's position inside the scroll content.</summary>
public class UIMilestonePanel : ManualBehaviour
{
    public RectTransform scrollViewConent;
    public UIMilestoneItem itemPrefab;
    public UIMilestoneLine linePrefab;

    private UIMilestoneItem[] items;
    private UIMilestoneLine[] lines;

    protected override void _OnCreate()
    {
        items = new UIMilestoneItem[LDB.milestones.dataArray.Length];
        lines = new UIMilestoneLine[LDB.milestones.dataArray.Length];
    }

    protected override void _OnInit()
    {
        MilestoneProto[] all = LDB.milestones.dataArray;
        for (int i = 0; i < all.Length; i++)
        {
            if (items[i] == null)
                items[i] = Instantiate(itemPrefab, scrollViewConent, false);
            items[i].SetItem(all[i].ID);
            if (lines[i] == null)
                lines[i] = Instantiate(linePrefab, scrollViewConent, false);
            lines[i].SetLine(all[i].ID);
        }
    }
}

/// <summary>One milestone in the panel.</summary>
public class UIMilestoneItem : MonoBehaviour
{
    public int milestoneId;

    public void SetItem(int id)
    {
        milestoneId = id;
        ((RectTransform)transform).anchoredPosition = LDB.milestones.Select(id).Position;
    }
}

/// <summary>The line that leads to one milestone in the panel.</summary>
public class UIMilestoneLine : MonoBehaviour
{
    private int milestoneId;

    public void SetLine(int id)
    {
        milestoneId = id;
        gameObject.SetActive(true);
        Refresh();
    }

    /// <summary>Places the line at its milestone.</summary>
    public void Refresh()
    {
        ((RectTransform)transform).anchoredPosition = LDB.milestones.Select(milestoneId).Position;
    }
}

/// <summary>The version line of the main menu.</summary>
public class UIVersionText : MonoBehaviour
{
    public Text textComp;
    /// <summary>The game's version string that the line shows.</summary>
    public string version = "";

    public void Refresh()
    {
        textComp.text = version;
    }
}

/// <summary>
/// The item list of the production statistics. rawMaterialTable[item] lists the inputs of the
/// recipes that make the item and endProductTable[item] the results of the recipes that use it;
/// FilterEntries lists the filter item with both, or every item when there is no filter.
/// </summary>
public class UIProductEntryList : ManualBehaviour
{
    public int filterItemId;
    public readonly List<int> entries = new List<int>();

    private int[][] rawMaterialTable;
    private int[][] endProductTable;

    protected override void _OnCreate()
    {
        rawMaterialTable = new int[12000][];
        endProductTable = new int[12000][];
        foreach (RecipeProto recipe in LDB.recipes.dataArray)
            foreach (int result in recipe.Results)
                foreach (int input in recipe.Items)
                {
                    AddRelation(rawMaterialTable, result, input);
                    AddRelation(endProductTable, input, result);
                }
    }

    private static void AddRelation(int[][] table, int item, int related)
    {
        int[] row = table[item] ?? new int[0];
        if (Array.IndexOf(row, related) >= 0)
            return;
        Array.Resize(ref row, row.Length + 1);
        row[row.Length - 1] = related;
        table[item] = row;
    }

    public void FilterEntries()
    {
        entries.Clear();
        if (filterItemId == 0)
        {
            foreach (ItemProto item in LDB.items.dataArray)
                entries.Add(item.ID);
            return;
        }
        entries.Add(filterItemId);
        if (rawMaterialTable[filterItemId] != null)
            entries.AddRange(rawMaterialTable[filterItemId]);
        if (endProductTable[filterItemId] != null)
            entries.AddRange(endProductTable[filterItemId]);
    }
}
