// Stand-in for the game's laboratory window (not the real game). Written from what the mod's code
// calls, patches and reaches by name; plain bodies, nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The window of one laboratory (labId) of the local planet's factory: one button per matrix of
/// LabComponent.matrixIds to produce that matrix, the product button that switches the lab to
/// research, and the back button that clears its function.
/// </summary>
public class UILabWindow : ManualBehaviour
{
    public int labId;
    public RectTransform windowTrans;
    public Text titleText;
    public UIButton productButton;
    public Image productIcon;
    public Sprite defaultTechIcon;
    public UIButton backButton;
    public RectTransform speedGroup;
    public RectTransform incInfoGroup;
    public Text labShareText;
    public Text lackOfItemTip;
    public Image powerIcon;
    public Text powerText;
    public Text stateText;
    public RectTransform alarmSwitchRect;
    public GameObject menuButtonGroupGo;
    public GameObject closeButtonGroupGo;
    public RectTransform tipsGroup;
    public Text[] noTechTips;
    public Image[] itemIcons;

    private FactorySystem factorySystem;
    private Player player;
    private GameHistoryData history;
    /// <summary>The recipe that makes each matrix, by matrixIds index.</summary>
    private RecipeProto[] matrixRecipes;
    private UIButton[] itemButtons;
    private Image[] itemPercents;
    private Image[] itemLocks;
    private Text[] itemCountTexts;
    /// <summary>Three proliferator marks per item button.</summary>
    private Image[] itemIncs;

    /// <summary>
    /// The window's tree as its prefab holds it: a 580×420 backdrop, the title, one button per game
    /// matrix ("item-button-N": an icon with three proliferator marks, the progress fg, the locked
    /// mark and the count text), the product button with its icon, the back button, the speed,
    /// proliferator, share and lack-of-item lines, power and state, the alarm switch, the menu and
    /// close groups and the tips group.
    /// </summary>
    private void Awake()
    {
        windowTrans = (RectTransform)transform;
        windowTrans.sizeDelta = new Vector2(580f, 420f);
        UIPrefab.Image("bg", windowTrans, 0f, 0f, 580f, 420f);
        titleText = UIPrefab.Label("title", windowTrans, 20f, -10f, 300f, 30f, "");
        // The game's six matrices.
        const int n = 6;
        itemButtons = new UIButton[n];
        itemIcons = new Image[n];
        itemPercents = new Image[n];
        itemLocks = new Image[n];
        itemCountTexts = new Text[n];
        itemIncs = new Image[n * 3];
        for (int i = 0; i < n; i++)
        {
            UIButton button = itemButtons[i] = UIPrefab.Button("item-button-" + i, windowTrans, 20f + i * 50f, -60f, 43f, 43f, null);
            itemIcons[i] = UIPrefab.Image("icon", button.transform, 4f, -4f, 35f, 35f);
            for (int j = 0; j < 3; j++)
                itemIncs[i * 3 + j] = UIPrefab.Image("inc-" + j, itemIcons[i].transform, j * 10f, -28f, 8f, 8f);
            itemPercents[i] = UIPrefab.Image("fg", button.transform, 0f, 0f, 43f, 43f);
            itemLocks[i] = UIPrefab.Image("locked", button.transform, 0f, 0f, 43f, 43f);
            itemCountTexts[i] = UIPrefab.Label("cnt-text", button.transform, 0f, -30f, 43f, 13f, "");
        }
        productButton = UIPrefab.Button("product-button", windowTrans, 400f, -60f, 80f, 80f, null);
        productIcon = UIPrefab.Image("product-icon", productButton.transform, 8f, -8f, 64f, 64f);
        defaultTechIcon = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f);
        defaultTechIcon.name = "default-tech";
        backButton = UIPrefab.Button("back-button", windowTrans, 400f, -150f, 80f, 30f, "Back");
        speedGroup = UIPrefab.Node("speed-group", windowTrans, 20f, -200f, 300f, 24f);
        incInfoGroup = UIPrefab.Node("inc-info-group", windowTrans, 20f, -230f, 300f, 24f);
        labShareText = UIPrefab.Label("lab-share-text", windowTrans, 20f, -260f, 300f, 24f, "");
        lackOfItemTip = UIPrefab.Label("lack-of-item-tip", windowTrans, 20f, -290f, 300f, 24f, "");
        powerIcon = UIPrefab.Image("power-icon", windowTrans, 20f, -330f, 24f, 24f);
        powerText = UIPrefab.Label("power-text", windowTrans, 50f, -330f, 150f, 24f, "");
        stateText = UIPrefab.Label("state-text", windowTrans, 220f, -330f, 200f, 24f, "");
        alarmSwitchRect = UIPrefab.Node("alarm-switch", windowTrans, 500f, -10f, 30f, 30f);
        menuButtonGroupGo = UIPrefab.Node("menu-button-group", windowTrans, 420f, -10f, 60f, 30f).gameObject;
        closeButtonGroupGo = UIPrefab.Node("close-button-group", windowTrans, 540f, -10f, 30f, 30f).gameObject;
        tipsGroup = UIPrefab.Node("tips-group", windowTrans, 20f, -370f, 540f, 40f);
        noTechTips = new[] { UIPrefab.Label("no-tech-tip", tipsGroup, 0f, 0f, 540f, 40f, "No research selected") };
    }

    protected override void _OnCreate()
    {
        productButton.button.onClick.AddListener(OnProductButtonClick);
        backButton.button.onClick.AddListener(OnBackButtonClick);
    }

    /// <summary>Binds the matrix buttons as the window holds them once created (mods may have
    /// added some) and the recipe that makes each matrix.</summary>
    protected override void _OnInit()
    {
        for (int i = 0; i < itemButtons.Length; i++)
        {
            int index = i;
            itemButtons[i].button.onClick.AddListener(() => OnItemButtonClick(index));
        }
        matrixRecipes = new RecipeProto[LabComponent.matrixIds.Length];
        for (int i = 0; i < matrixRecipes.Length; i++)
        {
            ItemProto matrix = LDB.items.Select(LabComponent.matrixIds[i]);
            matrixRecipes[i] = matrix == null ? null : matrix.maincraft;
        }
    }

    protected override void _OnOpen()
    {
        factorySystem = GameMain.data.localLoadedPlanetFactory.factorySystem;
        player = GameMain.mainPlayer;
        history = GameMain.history;
        titleText.text = LDB.items.Select(factorySystem.factory.entityPool[factorySystem.labPool[labId].entityId].protoId).name;
    }

    /// <summary>Matrix icons are enabled when their recipe is unlocked; the state line and the
    /// product icon follow the lab's function.</summary>
    protected override void _OnUpdate()
    {
        LabComponent lab = factorySystem.labPool[labId];
        for (int i = 0; i < itemIcons.Length && i < matrixRecipes.Length; i++)
            itemIcons[i].enabled = matrixRecipes[i] != null && history.RecipeUnlocked(matrixRecipes[i].ID);
        stateText.text = Localization.Translate(lab.researchMode ? "Researching" : lab.matrixMode ? "Producing" : "Idle");
        if (lab.researchMode)
            productIcon.sprite = lab.techId > 0 ? LDB.techs.Select(lab.techId).iconSprite : defaultTechIcon;
        else if (lab.matrixMode)
            productIcon.sprite = LDB.items.Select(LDB.recipes.Select(lab.recipeId).Results[0]).iconSprite;
    }

    /// <summary>Sets the lab to produce the matrix of the button at index.</summary>
    private void OnItemButtonClick(int index)
    {
        RecipeProto recipe = matrixRecipes[index];
        if (recipe == null || !history.RecipeUnlocked(recipe.ID))
            return;
        factorySystem.labPool[labId].SetFunction(false, recipe.ID, 0, factorySystem.factory.entitySignPool);
    }

    /// <summary>Switches the lab to research.</summary>
    private void OnProductButtonClick()
    {
        factorySystem.labPool[labId].SetFunction(true, 0, history.currentTech, factorySystem.factory.entitySignPool);
    }

    /// <summary>Clears the lab's function.</summary>
    private void OnBackButtonClick()
    {
        factorySystem.labPool[labId].SetFunction(false, 0, 0, factorySystem.factory.entitySignPool);
    }
}
