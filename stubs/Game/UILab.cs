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

    protected override void _OnCreate()
    {
        for (int i = 0; i < itemButtons.Length; i++)
        {
            int index = i;
            itemButtons[i].button.onClick.AddListener(() => OnItemButtonClick(index));
        }
        productButton.button.onClick.AddListener(OnProductButtonClick);
        backButton.button.onClick.AddListener(OnBackButtonClick);
    }

    protected override void _OnInit()
    {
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
