// The host's window commands (stand-in for a player at the game's windows, not the real game): open
// and close a window, click, hover and scroll over a named object, and print a window's tree. A
// window is named as UIGame's field (replicator, labWindow, itemTip…), as UIRoot's field, or as a
// host field (galaxySelect); a PATH is WINDOW/child/child (a child not found on that path is looked
// for among all descendants by name).
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GameHost
{
    public sealed partial class Host
    {
        Transform hovered;

        /// <summary>The in-game UI: made on first use (the scene's UI root), its windows inited at
        /// the first use once a game has begun.</summary>
        UIGame Ui()
        {
            if (UIRoot.instance == null)
                UIRoot.Create();
            if (!UIRoot.instance.uiGame.inited && GameMain.isRunning)
                UIRoot.instance.OnGameBegin();
            return UIRoot.instance.uiGame;
        }

        /// <summary>A window by name: UIGame's field, UIRoot's field or the host's field.</summary>
        Component Window(string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;
            object[] owners = { Ui(), UIRoot.instance, this };
            foreach (object owner in owners)
            {
                FieldInfo field = owner.GetType().GetField(name, flags);
                if (field != null && typeof(Component).IsAssignableFrom(field.FieldType))
                    return (Component)field.GetValue(owner);
            }
            throw new ArgumentException("no window " + name);
        }

        /// <summary>WINDOW/child/…: the object at that path under the window.</summary>
        Transform Target(string path)
        {
            string[] parts = path.Split('/', 2);
            Transform window = Window(parts[0]).transform;
            if (parts.Length == 1)
                return window;
            Transform found = window.Find(parts[1]) ?? window.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => ObjectPath(t).EndsWith("/" + parts[1]));
            return found ?? throw new ArgumentException("no object " + path);
        }

        static string ObjectPath(Transform t) => t.parent == null ? t.name : ObjectPath(t.parent) + "/" + t.name;

        /// <summary>The path is the words after the command; two trailing numbers are X Y, the point
        /// in px from the object's top-left (default: its centre).</summary>
        (string path, Vector2? at) PathAndPoint(string[] words)
        {
            int n = words.Length;
            if (n > 3 && float.TryParse(words[n - 2], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(words[n - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                return (string.Join(" ", words.Skip(1).Take(n - 3)), new Vector2(x, y));
            return (string.Join(" ", words.Skip(1)), null);
        }

        /// <summary>Moves the mouse onto the object (at the point, or its centre).</summary>
        static void MouseOn(Transform target, Vector2? at)
        {
            RectTransform rect = target as RectTransform;
            if (rect == null)
                return;
            Rect r = rect.rect;
            Vector2 local = at.HasValue ? new Vector2(r.xMin + at.Value.x, r.yMax - at.Value.y) : r.center;
            Input.mousePosition = rect.TransformPoint(new Vector3(local.x, local.y, 0f));
        }

        /// <summary>One frame passes (the windows see the mouse), without a line of its own.</summary>
        static void Step()
        {
            Time.Advance(1f / 60f);
            MonoBehaviour.RunFrame();
            Input.EndFrame();
        }

        /// <summary>open WINDOW [FIELD=VALUE…]: sets the window's fields or properties, then opens
        /// it.</summary>
        void Cmd_open(string[] words)
        {
            Component window = Window(words[1]);
            foreach (string pair in words.Skip(2))
            {
                string[] kv = pair.Split('=', 2);
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo field = window.GetType().GetField(kv[0], flags);
                PropertyInfo property = field == null ? window.GetType().GetProperty(kv[0], flags) : null;
                Type type = field != null ? field.FieldType : property.PropertyType;
                object value = Convert.ChangeType(kv[1], type, CultureInfo.InvariantCulture);
                if (field != null)
                    field.SetValue(window, value);
                else
                    property.SetValue(window, value);
            }
            if (window is ManualBehaviour manual)
                manual._Open();
            else
                window.gameObject.SetActive(true);
            Out.WriteLine("opened " + words[1]);
        }

        /// <summary>close WINDOW.</summary>
        void Cmd_close(string[] words)
        {
            Component window = Window(words[1]);
            if (window is ManualBehaviour manual)
                manual._Close();
            else
                window.gameObject.SetActive(false);
            Out.WriteLine("closed " + words[1]);
        }

        /// <summary>click PATH [X Y]: the mouse moves onto the object, a frame passes, and its
        /// button is pressed (a button that is not interactable ignores it).</summary>
        void Cmd_click(string[] words)
        {
            var (path, at) = PathAndPoint(words);
            Transform target = Target(path);
            MouseOn(target, at);
            Step();
            Button button = target.GetComponent<Button>() ?? target.GetComponent<UIButton>()?.button;
            if (button == null)
                Out.WriteLine("click " + path + ": no button");
            else if (!button.interactable || !target.gameObject.activeInHierarchy)
                Out.WriteLine("click " + path + ": not interactable");
            else
            {
                button.onClick.Invoke();
                Out.WriteLine("clicked " + path);
            }
        }

        /// <summary>hover PATH [X Y]: the mouse leaves the object hovered before and enters this one
        /// (their pointer handlers), then a frame passes.</summary>
        void Cmd_hover(string[] words)
        {
            var (path, at) = PathAndPoint(words);
            Transform target = Target(path);
            if (hovered != null && hovered != target)
                foreach (IPointerExitHandler handler in Handlers<IPointerExitHandler>(hovered))
                    handler.OnPointerExit(new PointerEventData());
            MouseOn(target, at);
            if (hovered != target)
                foreach (IPointerEnterHandler handler in Handlers<IPointerEnterHandler>(target))
                    handler.OnPointerEnter(new PointerEventData());
            hovered = target;
            Step();
            Out.WriteLine("hovering " + path);
        }

        static T[] Handlers<T>(Transform t) => t.GetComponentsInChildren<Component>(true).Where(c => c.transform == t).OfType<T>().ToArray();

        /// <summary>scroll PATH N: N wheel notches (up positive) over the object, in one frame.</summary>
        void Cmd_scroll(string[] words)
        {
            string path = string.Join(" ", words.Skip(1).Take(words.Length - 2));
            Transform target = Target(path);
            MouseOn(target, null);
            Input.mouseScrollDelta = new Vector2(0f, float.Parse(words[^1], CultureInfo.InvariantCulture));
            Step();
            Out.WriteLine("scrolled " + path + " " + words[^1]);
        }

        /// <summary>tree WINDOW[/PATH]: the subtree, one object a line: name, on/off, position,
        /// size, its text and its image's sprite.</summary>
        void Cmd_tree(string[] words)
        {
            Print(Target(string.Join(" ", words.Skip(1))), 0);
        }

        void Print(Transform t, int depth)
        {
            string line = new string(' ', depth * 2) + t.name + (t.gameObject.activeSelf ? " on" : " off");
            if (t is RectTransform rect)
                line += " pos=" + Num(rect.anchoredPosition.x) + "," + Num(rect.anchoredPosition.y)
                    + " size=" + Num(rect.sizeDelta.x) + "," + Num(rect.sizeDelta.y);
            Text text = t.GetComponent<Text>();
            if (text != null)
                line += " text=\"" + (text.text ?? "").Replace("\n", "\\n") + "\"";
            Image image = t.GetComponent<Image>();
            if (image != null && image.sprite != null)
                line += " sprite=" + SpriteName(image.sprite);
            Out.WriteLine(line);
            for (int i = 0; i < t.childCount; i++)
                Print(t.GetChild(i), depth + 1);
        }

        /// <summary>grid WINDOW: the cells a grid window (replicator, pickers) shows, by row:
        /// column:id of each recipe or item in its cell array.</summary>
        void Cmd_grid(string[] words)
        {
            Component window = Window(words[1]);
            FieldInfo cells = window.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .First(f => f.FieldType.IsArray && typeof(Proto).IsAssignableFrom(f.FieldType.GetElementType()));
            Proto[] protos = ((Array)cells.GetValue(window)).Cast<Proto>().ToArray();
            Out.WriteLine(words[1] + ": " + protos.Length / 17 + " rows of 17");
            for (int row = 0; row < protos.Length / 17; row++)
            {
                var shown = Enumerable.Range(0, 17).Where(col => protos[row * 17 + col] != null).Select(col => (col + 1) + ":" + protos[row * 17 + col].ID);
                Out.WriteLine("  row " + (row + 1) + ": " + string.Join(" ", shown));
            }
        }

        /// <summary>lab ITEM: builds a laboratory of the item on the birth planet (its entity and
        /// lab) and prints the lab's id.</summary>
        void Cmd_lab(string[] words)
        {
            PlanetFactory factory = GameMain.data.localLoadedPlanetFactory;
            FactorySystem system = factory.factorySystem;
            int entity = factory.entityCursor++, lab = system.labCursor++;
            if (entity >= factory.entityPool.Length)
            {
                Array.Resize(ref factory.entityPool, entity * 2);
                Array.Resize(ref factory.entitySignPool, entity * 2);
            }
            if (lab >= system.labPool.Length)
                Array.Resize(ref system.labPool, lab * 2);
            factory.entityPool[entity] = new EntityData { id = entity, protoId = (short)int.Parse(words[1]), labId = lab };
            system.labPool[lab] = new LabComponent { id = lab, entityId = entity };
            Out.WriteLine("lab " + lab + ": item=" + words[1]);
        }

        /// <summary>screen HEIGHT: the game's screen height; the UI's overlay canvas follows it.</summary>
        void Cmd_screen(string[] words)
        {
            Screen.height = int.Parse(words[1]);
            Ui();
            ((RectTransform)UIRoot.instance.overlayCanvas.transform).sizeDelta = new Vector2(1920f, Screen.height);
            Out.WriteLine("screen height: " + Screen.height);
        }

        /// <summary>give ITEM COUNT: with the sandbox tools on, takes items into the player's package.</summary>
        void Cmd_give(string[] words)
        {
            if (!GameMain.sandboxToolsEnabled)
                throw new InvalidOperationException("the sandbox tools are off");
            GameMain.mainPlayer.package.AddItem(int.Parse(words[1]), int.Parse(words[2]), 0, out int _);
            Cmd_package(words);
        }

        /// <summary>hand ITEM: the player holds the item in hand (0: empty hand).</summary>
        void Cmd_hand(string[] words)
        {
            GameMain.mainPlayer.inhandItemId = int.Parse(words[1]);
            Out.WriteLine("in hand: " + GameMain.mainPlayer.inhandItemId);
        }

        /// <summary>A sprite's name; a sprite without one by its centre colour (#rrggbb).</summary>
        static string SpriteName(Sprite sprite)
        {
            if (!string.IsNullOrEmpty(sprite.name) || sprite.texture == null)
                return sprite.name;
            Rect r = sprite.rect;
            Color c = sprite.texture.GetPixelBilinear((r.x + r.width / 2f) / sprite.texture.width, (r.y + r.height / 2f) / sprite.texture.height);
            return "#" + ((int)Math.Round(c.r * 255f)).ToString("x2") + ((int)Math.Round(c.g * 255f)).ToString("x2") + ((int)Math.Round(c.b * 255f)).ToString("x2");
        }

        static string Num(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
