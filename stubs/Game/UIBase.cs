// Stand-in for the game's UI base classes (not the real game): ManualBehaviour and its lifecycle,
// UIButton, UIRoot, UIGame (the in-game windows), UIRealtimeTip and UIMessageBox.
// Written from what the mod's code calls; plain bodies, nothing is drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A behaviour whose lifecycle is driven by its owner rather than by the engine: _Create once,
/// _Init with its data, then _Open/_Close, and _Update/_LateUpdate while open. Each step runs the
/// matching _On* hook that the windows override.
/// </summary>
public class ManualBehaviour : MonoBehaviour
{
    public bool created;
    public bool inited;
    public bool active;
    public object data;

    public void _Create()
    {
        if (created)
            return;
        created = true;
        _OnCreate();
    }

    public void _Destroy()
    {
        _OnDestroy();
        created = false;
    }

    public void _Init(object _data)
    {
        data = _data;
        inited = true;
        _OnInit();
    }

    public void _Free()
    {
        _OnFree();
        inited = false;
        data = null;
    }

    public void _Open()
    {
        active = true;
        gameObject.SetActive(true);
        _OnOpen();
    }

    public void _Close()
    {
        active = false;
        _OnClose();
        gameObject.SetActive(false);
    }

    public void _Update()
    {
        if (active)
            _OnUpdate();
    }

    public void _LateUpdate()
    {
        if (active)
            _OnLateUpdate();
    }

    // The hooks do nothing by default; each window overrides the ones it needs.
    protected virtual void _OnCreate() { }
    protected virtual void _OnDestroy() { }
    protected virtual void _OnInit() { }
    protected virtual void _OnFree() { }
    protected virtual void _OnOpen() { }
    protected virtual void _OnClose() { }
    protected virtual void _OnUpdate() { }
    protected virtual void _OnLateUpdate() { }
}

/// <summary>The game's button wrapper: the engine Button it drives.</summary>
public class UIButton : MonoBehaviour
{
    public Button button;
}

/// <summary>Root of the game's UI: the overlay canvas and the in-game window set.</summary>
public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;

    public Canvas overlayCanvas;
    public UIGame uiGame;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// The game's UI as its scene holds it: "UI Root" with the overlay canvas (1920 by the screen's height) and, in it,
    /// "In Game" with UIGame and one object per window (named as UIGame's field, closed). Each
    /// window builds its tree when its component wakes; then UIGame's _Create runs the windows'
    /// _OnCreate.
    /// </summary>
    public static UIRoot Create()
    {
        UIRoot root = new GameObject("UI Root", typeof(RectTransform)).AddComponent<UIRoot>();
        GameObject canvas = new GameObject("Overlay Canvas", typeof(RectTransform), typeof(Canvas));
        canvas.transform.SetParent(root.transform, false);
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, Screen.height);
        root.overlayCanvas = canvas.GetComponent<Canvas>();
        GameObject inGame = new GameObject("In Game", typeof(RectTransform));
        RectTransform rect = (RectTransform)inGame.transform;
        rect.SetParent(canvas.transform, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        UIGame game = root.uiGame = inGame.AddComponent<UIGame>();
        game.replicator = Window<UIReplicatorWindow>(rect, "replicator");
        game.recipePicker = Window<UIRecipePicker>(rect, "recipePicker");
        game.itemPicker = Window<UIItemPicker>(rect, "itemPicker");
        game.assemblerWindow = Window<UIAssemblerWindow>(rect, "assemblerWindow");
        game.labWindow = Window<UILabWindow>(rect, "labWindow");
        game.techTree = Window<UITechTree>(rect, "techTree");
        game.buildMenu = Window<UIBuildMenu>(rect, "buildMenu");
        game.milestonePanel = Window<UIMilestonePanel>(rect, "milestonePanel");
        game.planetDetail = Window<UIPlanetDetail>(rect, "planetDetail");
        game.starDetail = Window<UIStarDetail>(rect, "starDetail");
        game.productEntryList = Window<UIProductEntryList>(rect, "productEntryList");
        // The item tip sits on the overlay canvas itself, above the windows.
        game.itemTip = Window<UIItemTip>((RectTransform)canvas.transform, "itemTip");
        // The icon atlas the windows draw from: one index per item and recipe, in catalog order.
        GameMain.iconSet = new IconSet();
        uint next = 1;
        foreach (ItemProto item in LDB.items.dataArray)
            GameMain.iconSet.itemIconIndex[item.ID] = next++;
        foreach (RecipeProto recipe in LDB.recipes.dataArray)
            GameMain.iconSet.recipeIconIndex[recipe.ID] = next++;
        game._Create();
        return root;
    }

    private static T Window<T>(RectTransform parent, string name) where T : MonoBehaviour
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        T window = go.AddComponent<T>();
        go.SetActive(false);
        return window;
    }

    /// <summary>A game begins: the in-game UI is initialised with its data and shown.</summary>
    public void OnGameBegin()
    {
        uiGame._Init(GameMain.data);
        uiGame._Open();
    }

    // The in-game UI runs with the engine's frames.
    private void Update()
    {
        if (uiGame != null)
            uiGame._Update();
    }

    private void LateUpdate()
    {
        if (uiGame != null)
            uiGame._LateUpdate();
    }
}

/// <summary>The in-game UI: owns the windows and drives their lifecycle.</summary>
public class UIGame : ManualBehaviour
{
    public UIReplicatorWindow replicator;
    public UIRecipePicker recipePicker;
    public UIItemPicker itemPicker;
    public UIAssemblerWindow assemblerWindow;
    public UILabWindow labWindow;
    public UIItemTip itemTip;
    public UITechTree techTree;
    public UIBuildMenu buildMenu;
    public UIMilestonePanel milestonePanel;
    public UIPlanetDetail planetDetail;
    public UIStarDetail starDetail;
    public UIProductEntryList productEntryList;

    /// <summary>Every window of the set, in a fixed order; missing ones are skipped.</summary>
    private IEnumerable<ManualBehaviour> Windows()
    {
        ManualBehaviour[] all = { replicator, recipePicker, itemPicker, assemblerWindow, labWindow, techTree, buildMenu, milestonePanel, planetDetail, starDetail, productEntryList };
        foreach (ManualBehaviour window in all)
            if (window != null)
                yield return window;
    }

    protected override void _OnCreate()
    {
        Each(window => window._Create());
    }

    protected override void _OnInit()
    {
        Each(window => window._Init(data));
    }

    protected override void _OnUpdate()
    {
        Each(window => window._Update());
    }

    protected override void _OnLateUpdate()
    {
        Each(window => window._LateUpdate());
    }

    /// <summary>Runs the step on each window; a window that throws is logged, as the engine logs
    /// an exception, and the others go on.</summary>
    private void Each(System.Action<ManualBehaviour> step)
    {
        foreach (ManualBehaviour window in Windows())
        {
            try
            {
                step(window);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}

/// <summary>
/// Short floating messages. Popup shows one (here: logs it and keeps it in the list of shown tips
/// with the frame delay it was asked for).
/// </summary>
public class UIRealtimeTip : MonoBehaviour
{
    public sealed class Shown
    {
        public string text;
        public bool sound;
        public int delay;
    }

    public static readonly List<Shown> shown = new List<Shown>();

    public static void Popup(string text, bool sound = true, int delay = 0)
    {
        shown.Add(new Shown { text = text, sound = sound, delay = delay });
        Debug.Log("[tip] " + text);
    }
}

/// <summary>
/// A modal box with a title, a message and one or two buttons. Show opens one and returns it; a
/// button click runs that button's response and closes the box.
/// </summary>
public class UIMessageBox : MonoBehaviour
{
    public const int WARNING = 1;

    public delegate void Response();

    public static readonly List<UIMessageBox> opened = new List<UIMessageBox>();

    public string title;
    public string message;
    public string button1Text;
    public string button2Text;
    public int type;
    public Response response1;
    public Response response2;

    public static UIMessageBox Show(string title, string message, string button1, int type)
    {
        return Show(title, message, button1, null, type, null, null);
    }

    public static UIMessageBox Show(string title, string message, string button1, string button2, int type, Response response1, Response response2)
    {
        GameObject go = new GameObject("message-box", typeof(RectTransform));
        UIMessageBox box = go.AddComponent<UIMessageBox>();
        box.title = title;
        box.message = message;
        box.button1Text = button1;
        box.button2Text = button2;
        box.type = type;
        box.response1 = response1;
        box.response2 = response2;
        opened.Add(box);
        Debug.Log("[message] " + title + " | " + message);
        return box;
    }

    public void OnButton1Click()
    {
        Close();
        if (response1 != null)
            response1();
    }

    public void OnButton2Click()
    {
        Close();
        if (response2 != null)
            response2();
    }

    private void Close()
    {
        opened.Remove(this);
        Destroy(gameObject);
    }
}

/// <summary>
/// Builds the parts of the trees that the game's window prefabs hold: each part is anchored at its
/// parent's top-left with a top-left pivot, so its position is the offset of its top-left corner
/// (y runs negative downward).
/// </summary>
public static class UIPrefab
{
    public static readonly Font Font = new Font("game-font");

    public static RectTransform Node(string name, Transform parent, float x, float y, float width, float height, params System.Type[] components)
    {
        System.Type[] all = new System.Type[components.Length + 1];
        all[0] = typeof(RectTransform);
        components.CopyTo(all, 1);
        RectTransform rect = (RectTransform)new GameObject(name, all).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    public static Text Label(string name, Transform parent, float x, float y, float width, float height, string text)
    {
        Text label = Node(name, parent, x, y, width, height, typeof(Text)).GetComponent<Text>();
        label.font = Font;
        label.text = text;
        return label;
    }

    public static Image Image(string name, Transform parent, float x, float y, float width, float height)
    {
        return Node(name, parent, x, y, width, height, typeof(Image)).GetComponent<Image>();
    }

    /// <summary>A game button: an image, the engine button and the UIButton wrapper, with its
    /// caption in a child "text".</summary>
    public static UIButton Button(string name, Transform parent, float x, float y, float width, float height, string caption)
    {
        RectTransform rect = Node(name, parent, x, y, width, height, typeof(Image), typeof(Button), typeof(UIButton));
        UIButton button = rect.GetComponent<UIButton>();
        button.button = rect.GetComponent<Button>();
        button.button.targetGraphic = rect.GetComponent<Image>();
        if (caption != null)
            Label("text", rect, 0f, 0f, width, height, caption);
        return button;
    }
}
