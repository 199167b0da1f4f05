// Stand-in for the engine's UI components (UnityEngine.UI; not the real engine): Graphic, Text,
// Image, RawImage, Selectable, Button, ScrollRect and RectMask2D hold their values; nothing is drawn.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }
    }

    public class MaskableGraphic : Graphic
    {
        public bool maskable = true;
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public bool supportRichText = true;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize = 10;
        public int resizeTextMaxSize = 40;

        /// <summary>Width of the text on one line: each character is taken as half the font size wide.</summary>
        public float preferredWidth
        {
            get
            {
                float widest = 0f;
                foreach (string line in (text ?? "").Split('\n'))
                    widest = Math.Max(widest, line.Length * fontSize * 0.5f);
                return widest;
            }
        }
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2
        }

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;

        /// <summary>0 at the bottom of the content, 1 at the top: where the viewport stands in the
        /// part of the content that is taller than it.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                float hidden = content.rect.height - ViewportRect.rect.height;
                if (hidden <= 0f)
                    return 0f;
                // anchoredPosition.y of the content grows as the view moves down the content.
                return 1f - content.anchoredPosition.y / hidden;
            }
            set
            {
                float hidden = Math.Max(0f, content.rect.height - ViewportRect.rect.height);
                Vector2 p = content.anchoredPosition;
                p.y = (1f - value) * hidden;
                content.anchoredPosition = p;
            }
        }

        private RectTransform ViewportRect
        {
            get { return viewport != null ? viewport : (RectTransform)transform; }
        }
    }

    public class RectMask2D : UIBehaviour
    {
    }
}
