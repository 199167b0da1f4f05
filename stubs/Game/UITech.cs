// Stand-in for the game's technology tree window and its nodes (not the real game). Written from
// what the mod's code calls, patches and reaches by name; plain bodies, nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The technology tree: one node per published technology, keyed by tech id. Technologies below
/// 2000 live on page 0 (graphGroup0), the others on page 1 (graphGroup1); page 2 is reached with
/// pageBtn3.
/// </summary>
public class UITechTree : ManualBehaviour
{
    public RectTransform graphGroup0;
    public RectTransform graphGroup1;
    public UIButton pageBtn3;
    public UITechNode nodePrefab;
    /// <summary>The page shown: 0, 1 or 2.</summary>
    public int page;
    /// <summary>The node of the current research when it is on the shown page.</summary>
    public UITechNode focusNode;
    /// <summary>True when a technology on the other page can be researched now.</summary>
    public bool otherPageAvailable;

    public Dictionary<int, UITechNode> nodes = new Dictionary<int, UITechNode>();

    /// <summary>The window's tree: a graph group per page, the third page's button, and the node
    /// template (a prefab: outside the scene's tree) with its title, progress, cost, unlock icons
    /// and the connection group that holds its arrows.</summary>
    protected override void _OnCreate()
    {
        graphGroup0 = UIPrefab.Node("graph-group-0", transform, 0f, -40f, 0f, 0f);
        graphGroup1 = UIPrefab.Node("graph-group-1", transform, 0f, -40f, 0f, 0f);
        pageBtn3 = UIPrefab.Button("page-3-button", transform, 200f, 0f, 90f, 30f, "3");
        pageBtn3.button.onClick.AddListener(() => { page = 2; OnPageChanged(); });
        RectTransform node = UIPrefab.Node("tech-node", null, 0f, 0f, 160f, 72f, typeof(Image));
        nodePrefab = node.gameObject.AddComponent<UITechNode>();
        nodePrefab.panelRect = node;
        nodePrefab.titleText = UIPrefab.Label("title", node, 6f, -4f, 148f, 18f, "");
        nodePrefab.progressText = UIPrefab.Label("progress", node, 6f, -24f, 148f, 16f, "");
        nodePrefab.costText = UIPrefab.Label("cost", node, 6f, -40f, 148f, 16f, "");
        nodePrefab.unlockIcons = new Image[4];
        for (int i = 0; i < 4; i++)
            nodePrefab.unlockIcons[i] = UIPrefab.Image("unlock-" + i, node, 6f + i * 20f, -56f, 16f, 16f);
        nodePrefab.connGroup = UIPrefab.Node("conn-group", node, 0f, 0f, 0f, 0f);
        nodePrefab.arrowPrefab = UIPrefab.Node("arrow", null, 0f, 0f, 0f, 0f, typeof(Image));
    }

    protected override void _OnInit()
    {
        GameMain.history.onTechUnlocked += OnTechUnlocked;
        foreach (TechProto tech in LDB.techs.dataArray)
        {
            if (!tech.Published)
                continue;
            UITechNode node = Instantiate(nodePrefab, tech.ID < 2000 ? graphGroup0 : graphGroup1, false);
            node.tree = this;
            node.SetTechProto(tech);
            nodes[tech.ID] = node;
        }
    }

    protected override void _OnFree()
    {
        GameMain.history.onTechUnlocked -= OnTechUnlocked;
    }

    /// <summary>Opens on the page that holds the current research.</summary>
    protected override void _OnOpen()
    {
        page = GameMain.history.currentTech < 2000 ? 0 : 1;
        OnPageChanged();
    }

    /// <summary>The nodes of the shown page refresh their research state, and the other page is
    /// checked for a technology that can be researched now.</summary>
    protected override void _OnUpdate()
    {
        GameHistoryData history = GameMain.history;
        foreach (KeyValuePair<int, UITechNode> pair in nodes)
            if ((pair.Key < 2000) == (page == 0))
                pair.Value.UpdateInfoDynamic();
        otherPageAvailable = false;
        foreach (KeyValuePair<int, UITechNode> pair in nodes)
            if ((pair.Key < 2000) != (page == 0) && !history.TechUnlocked(pair.Key) && System.Array.TrueForAll(pair.Value.techProto.PreTechs, history.TechUnlocked))
                otherPageAvailable = true;
    }

    /// <summary>The nodes of the shown page lay out their arrows, and the page's graph group is
    /// sized to hold its rightmost node.</summary>
    protected override void _OnLateUpdate()
    {
        float right = 0f;
        foreach (KeyValuePair<int, UITechNode> pair in nodes)
            if ((pair.Key < 2000) == (page == 0))
                pair.Value.UpdateConnDynamic();
        foreach (KeyValuePair<int, UITechNode> pair in nodes)
            if ((pair.Key < 2000) == (page == 0))
                right = Mathf.Max(right, pair.Value.panelRect.anchoredPosition.x + pair.Value.panelRect.sizeDelta.x);
        RectTransform group = page == 0 ? graphGroup0 : graphGroup1;
        if (group.rect.width < right)
            group.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, right);
    }

    /// <summary>Shows the graph group of the page, focusing the current research when it is there.</summary>
    private void OnPageChanged()
    {
        graphGroup0.gameObject.SetActive(page == 0);
        graphGroup1.gameObject.SetActive(page == 1);
        bool onPage = (GameMain.history.currentTech < 2000) == (page == 0);
        UITechNode node;
        focusNode = onPage && nodes.TryGetValue(GameMain.history.currentTech, out node) ? node : null;
    }

    /// <summary>Refreshes the node of a technology that was just unlocked (the history's
    /// onTechUnlocked event).</summary>
    private void OnTechUnlocked(int techId, int level)
    {
        UITechNode node;
        if (nodes.TryGetValue(techId, out node))
            node.UpdateInfoComplete();
    }
}

/// <summary>
/// One technology of the tree: a panel at the technology's position (40 px a grid unit), its name,
/// the icons of the recipes it unlocks, its research progress, and one arrow per following
/// technology.
/// </summary>
public class UITechNode : MonoBehaviour
{
    public const float GridUnit = 40f;

    public UITechTree tree;
    public TechProto techProto;
    public RectTransform panelRect;
    public RectTransform connGroup;
    public RectTransform arrowPrefab;
    public RectTransform[] arrows = new RectTransform[0];
    public Image[] unlockIcons;
    public Text titleText;
    public Text progressText;
    public Text costText;
    public int minWidth = 160;

    public void SetTechProto(TechProto proto)
    {
        techProto = proto;
        gameObject.name = "tech-" + proto.ID;
        panelRect.anchoredPosition = proto.Position * GridUnit;
        titleText.text = Localization.Translate(proto.Name);
        panelRect.sizeDelta = new Vector2(Mathf.Max(minWidth, titleText.preferredWidth + 20f), panelRect.sizeDelta.y);
        int count = proto.postTechArray == null ? 0 : proto.postTechArray.Length;
        if (arrows.Length < count)
        {
            int old = arrows.Length;
            System.Array.Resize(ref arrows, count);
            for (int i = old; i < count; i++)
                arrows[i] = Instantiate(arrowPrefab, connGroup, false);
        }
        UpdateInfoComplete();
    }

    /// <summary>Shows the research cost (item×points, from itemArray) and the icons of the
    /// recipes the technology unlocks, one per icon slot.</summary>
    public void UpdateInfoComplete()
    {
        costText.text = string.Join(" ", techProto.itemArray.Select((item, i) => item.ID + "x" + techProto.ItemPoints[i]));
        RecipeProto[] recipes = techProto.unlockRecipeArray;
        for (int i = 0; i < unlockIcons.Length; i++)
        {
            bool shown = recipes != null && i < recipes.Length && recipes[i] != null;
            unlockIcons[i].gameObject.SetActive(shown);
            if (shown)
                unlockIcons[i].sprite = LDB.items.Select(recipes[i].Results[0]).iconSprite;
        }
        UpdateInfoDynamic();
    }

    /// <summary>Shows the research progress of the technology.</summary>
    public void UpdateInfoDynamic()
    {
        TechState state = GameMain.history.TechState(techProto.ID);
        progressText.text = state.unlocked ? "" : state.hashUploaded + " / " + state.hashNeeded;
    }

    /// <summary>
    /// Lays out one arrow per following technology, in the node's own space: it leaves the panel's
    /// right edge, runs 140 px across to its bend, then up or down to the child's row. Arrows past
    /// the children are hidden.
    /// </summary>
    public void UpdateConnDynamic()
    {
        TechProto[] children = techProto.postTechArray;
        float branch = 140f;
        Vector2 start = new Vector2(panelRect.sizeDelta.x, 0f);
        for (int i = 0; i < arrows.Length; i++)
        {
            UITechNode child = null;
            bool shown = i < children.Length && children[i] != null && tree.nodes.TryGetValue(children[i].ID, out child);
            arrows[i].gameObject.SetActive(shown);
            if (!shown)
                continue;
            Vector2 end = child.panelRect.anchoredPosition - panelRect.anchoredPosition;
            arrows[i].anchoredPosition = start;
            arrows[i].sizeDelta = new Vector2(branch, end.y - start.y);
        }
    }
}
