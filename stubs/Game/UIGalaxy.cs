// Stand-in for the game's galaxy-select screen and the planet and star detail panels (not the real
// game). Written from what the mod's code calls, patches and reaches by name; nothing is drawn.
using System.Text;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The new-game screen: opening it makes a game description with a fresh seed and previews the
/// galaxy it generates.
/// </summary>
public class UIGalaxySelect : ManualBehaviour
{
    private static readonly System.Random seeds = new System.Random();

    public RectTransform startButtonRect;
    public Text startButtonText;
    public Text seedInput;
    public GameDesc gameDesc;
    public GalaxyData galaxy;

    /// <summary>Lays the screen out over its canvas, which covers the screen (1920 wide): the start
    /// button at the bottom right, the seed field at the bottom left and under it the fast-start row
    /// (fast-start-mode: a check box, which sets the option, and its label).</summary>
    protected override void _OnCreate()
    {
        ((RectTransform)transform.parent).sizeDelta = new Vector2(1920f, Screen.height);
        RectTransform screen = (RectTransform)transform;
        screen.anchorMin = Vector2.zero;
        screen.anchorMax = Vector2.one;
        screen.sizeDelta = Vector2.zero;
        startButtonRect.anchorMin = startButtonRect.anchorMax = startButtonRect.pivot = new Vector2(1f, 0f);
        startButtonRect.anchoredPosition = new Vector2(-40f, 40f);
        startButtonRect.sizeDelta = new Vector2(240f, 60f);
        RectTransform seed = seedInput.rectTransform;
        seed.anchorMin = seed.anchorMax = new Vector2(0f, 0f);
        seed.pivot = new Vector2(0f, 0.5f);
        seed.anchoredPosition = new Vector2(40f, 140f);
        seed.sizeDelta = new Vector2(200f, 30f);
        RectTransform fastStart = UIPrefab.Node("fast-start-mode", transform, 40f, 100f, 200f, 30f, typeof(Image), typeof(Button));
        fastStart.anchorMin = fastStart.anchorMax = new Vector2(0f, 0f);
        fastStart.pivot = new Vector2(0f, 0.5f);
        fastStart.GetComponent<Button>().onClick.AddListener(() => gameDesc.isFastStartMode = !gameDesc.isFastStartMode);
        UIPrefab.Label("fast-start-text", fastStart, 30f, 0f, 170f, 30f, "Fast start");
    }

    protected override void _OnOpen()
    {
        gameDesc = new GameDesc();
        gameDesc.galaxySeed = seeds.Next(100000000);
        galaxy = UniverseGen.CreateGalaxy(gameDesc);
        UpdateUIDisplay(galaxy);
    }

    /// <summary>Shows the previewed galaxy's seed.</summary>
    public void UpdateUIDisplay(GalaxyData galaxy)
    {
        seedInput.text = galaxy.seed.ToString("D8");
    }
}

/// <summary>The detail panel of the selected planet: name, type and its veins by type (types 1 to
/// 24); oil (type 7) is shown as a rate per second, the others as amounts.</summary>
public class UIPlanetDetail : ManualBehaviour
{
    public Text nameText;
    public Text typeText;
    public Text resourceText;

    private PlanetData _planet;

    public PlanetData planet
    {
        get { return _planet; }
        set
        {
            _planet = value;
            OnPlanetDataSet();
        }
    }

    public void OnPlanetDataSet()
    {
        nameText.text = _planet.name;
        typeText.text = _planet.type.ToString();
        long[] amounts = new long[25];
        AddVeins(_planet, amounts);
        StringBuilder text = new StringBuilder();
        for (int type = 1; type < 25; type++)
        {
            if (amounts[type] == 0)
                continue;
            string value = type == 7 ? (amounts[type] * VeinData.oilSpeedMultiplier).ToString("0.0000") + "/s" : amounts[type].ToString();
            text.Append(Localization.Translate(LDB.veins.Select(type).Name)).Append("  ").Append(value).Append('\n');
        }
        resourceText.text = text.ToString();
    }

    // Adds the planet's live veins' amounts by type.
    internal static void AddVeins(PlanetData planet, long[] amounts)
    {
        VeinData[] pool = planet.data.veinPool;
        for (int i = 1; i < planet.data.veinCursor; i++)
            if (pool[i].id == i)
                amounts[(int)pool[i].type] += pool[i].amount;
    }

    // While open, the panel follows the planet's veins as they are mined.
    protected override void _OnUpdate()
    {
        if (_planet != null && _planet.data != null)
            OnPlanetDataSet();
    }
}

/// <summary>The detail panel of the selected star: its type and the veins of its loaded planets by
/// type.</summary>
public class UIStarDetail : ManualBehaviour
{
    public Text typeText;
    public Text resourceText;

    private StarData _star;

    public StarData star
    {
        get { return _star; }
        set
        {
            _star = value;
            OnStarDataSet();
        }
    }

    public void OnStarDataSet()
    {
        typeText.text = _star.type.ToString();
        long[] amounts = new long[25];
        // Only planets whose data is loaded have a vein pool.
        foreach (PlanetData planet in _star.planets)
            if (planet.data != null)
                UIPlanetDetail.AddVeins(planet, amounts);
        StringBuilder text = new StringBuilder();
        for (int type = 1; type < 25; type++)
        {
            if (amounts[type] == 0)
                continue;
            string value = type == 7 ? (amounts[type] * VeinData.oilSpeedMultiplier).ToString("0.0000") + "/s" : amounts[type].ToString();
            text.Append(Localization.Translate(LDB.veins.Select(type).Name)).Append("  ").Append(value).Append('\n');
        }
        resourceText.text = text.ToString();
    }

    // While open, the panel follows the veins of the star's planets as they are mined.
    protected override void _OnUpdate()
    {
        if (_star != null)
            OnStarDataSet();
    }
}
