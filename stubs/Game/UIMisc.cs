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
/// The build bar: categories of buildings, and for the current category a row of nine child slots
/// (slot 0 is never used) filled from the static table protos[category, slot] (slots 1 to 12),
/// which StaticLoad builds from each item's BuildIndex (category*100 + slot).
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

    /// <summary>The bar at the bottom of the screen: its table is filled from the protos, then its
    /// tree is built: one button per category (category-N, which selects it) and the child row
    /// (child-group) of nine slots (slot-1 … slot-9: background, button, icon, count and name). No
    /// category is chosen at first, so the child row is hidden.</summary>
    protected override void _OnCreate()
    {
        StaticLoad();
        RectTransform bar = (RectTransform)transform;
        bar.anchorMin = bar.anchorMax = bar.pivot = new Vector2(0.5f, 0f);
        bar.sizeDelta = new Vector2(600f, 160f);
        for (int category = 1; category < protos.GetLength(0); category++)
        {
            int chosen = category;
            UIPrefab.Button("category-" + category, bar, 10f + (category - 1) * 38f, -122f, 34f, 34f, null).button.onClick.AddListener(() => SetCurrentCategory(chosen));
        }
        RectTransform group = UIPrefab.Node("child-group", bar, 50f, 0f, 500f, 110f);
        childGroup = group.gameObject;
        childButtons = new UIButton[10];
        childBgs = new Image[10];
        childIcons = new Image[10];
        childNumTexts = new Text[10];
        childTips = new Text[10];
        for (int i = 1; i <= 9; i++)
        {
            childButtons[i] = UIPrefab.Button("slot-" + i, group, 9f + (i - 1) * 54f, -40f, 50f, 50f, null);
            childBgs[i] = childButtons[i].GetComponent<Image>();
            childIcons[i] = UIPrefab.Image("icon", childButtons[i].transform, 5f, -5f, 40f, 40f);
            childNumTexts[i] = UIPrefab.Label("count", childButtons[i].transform, 30f, -34f, 20f, 16f, "");
            childTips[i] = UIPrefab.Label("tip", childButtons[i].transform, 0f, -52f, 50f, 16f, "");
        }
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
/// milestone's position inside the scroll content (y runs down from its top).</summary>
public class UIMilestonePanel : ManualBehaviour
{
    public RectTransform scrollViewConent;
    public UIMilestoneItem itemPrefab;
    public UIMilestoneLine linePrefab;

    private UIMilestoneItem[] items;
    private UIMilestoneLine[] lines;

    /// <summary>The panel's tree: the scroll content (600 wide) and the item and line templates
    /// (prefabs: outside the scene's tree); one slot per milestone.</summary>
    protected override void _OnCreate()
    {
        scrollViewConent = UIPrefab.Node("content", transform, 0f, 0f, 600f, 700f);
        itemPrefab = UIPrefab.Node("milestone-item", null, 0f, 0f, 80f, 80f, typeof(Image)).gameObject.AddComponent<UIMilestoneItem>();
        linePrefab = UIPrefab.Node("milestone-line", null, 0f, 0f, 180f, 4f, typeof(Image)).gameObject.AddComponent<UIMilestoneLine>();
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

    /// <summary>Shows the milestone's icon at its position.</summary>
    public void SetItem(int id)
    {
        milestoneId = id;
        name = "milestone-" + id;
        MilestoneProto proto = LDB.milestones.Select(id);
        ((RectTransform)transform).anchoredPosition = new Vector2(proto.Position.x, -proto.Position.y);
        GetComponent<Image>().sprite = proto.iconSprite;
    }
}

/// <summary>The line that leads to one milestone in the panel.</summary>
public class UIMilestoneLine : MonoBehaviour
{
    private int milestoneId;

    public void SetLine(int id)
    {
        milestoneId = id;
        name = "line-" + id;
        gameObject.SetActive(true);
        Refresh();
    }

    /// <summary>Places the line at its milestone.</summary>
    public void Refresh()
    {
        Vector2 position = LDB.milestones.Select(milestoneId).Position;
        ((RectTransform)transform).anchoredPosition = new Vector2(position.x, -position.y);
    }
}

/// <summary>The version line of the main menu.</summary>
public class UIVersionText : MonoBehaviour
{
    public Text textComp;
    /// <summary>The game's version string that the line shows.</summary>
    public string version = "";

    // The line's text is the Text on the same object.
    private void Awake()
    {
        textComp = GetComponent<Text>();
    }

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
    public Text listText;

    private int[][] rawMaterialTable;
    private int[][] endProductTable;

    /// <summary>Builds the tables from every recipe, and the list ("list": the item ids listed).</summary>
    protected override void _OnCreate()
    {
        listText = UIPrefab.Label("list", transform, 0f, 0f, 400f, 30f, "");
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

    /// <summary>The list is filtered whenever the window opens.</summary>
    protected override void _OnOpen()
    {
        FilterEntries();
    }

    public void FilterEntries()
    {
        entries.Clear();
        if (filterItemId == 0)
        {
            foreach (ItemProto item in LDB.items.dataArray)
                entries.Add(item.ID);
        }
        else
        {
            entries.Add(filterItemId);
            if (rawMaterialTable[filterItemId] != null)
                entries.AddRange(rawMaterialTable[filterItemId]);
            if (endProductTable[filterItemId] != null)
                entries.AddRange(endProductTable[filterItemId]);
        }
        listText.text = string.Join(" ", entries);
    }
}
