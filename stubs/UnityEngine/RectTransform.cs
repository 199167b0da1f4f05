// Stand-in for the engine's RectTransform and RectTransformUtility (not the real engine): anchors,
// pivot, anchoredPosition and sizeDelta; rect is computed from sizeDelta and the parent's rect.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;
        private float z;

        private Vector2 ParentSize
        {
            get
            {
                RectTransform p = parent as RectTransform;
                return p == null ? Vector2.zero : p.rect.size;
            }
        }

        // The point in the parent's local space that anchoredPosition is measured from: the point
        // of the anchor area at the pivot's proportion.
        private Vector2 AnchorReference
        {
            get
            {
                RectTransform p = parent as RectTransform;
                if (p == null)
                    return Vector2.zero;
                Rect pr = p.rect;
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return new Vector2(pr.x + pr.width * anchor.x, pr.y + pr.height * anchor.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 p = AnchorReference + anchoredPosition;
                return new Vector3(p.x, p.y, z);
            }
            set
            {
                anchoredPosition = new Vector2(value.x, value.y) - AnchorReference;
                z = value.z;
            }
        }

        public Vector3 anchoredPosition3D
        {
            get { return new Vector3(anchoredPosition.x, anchoredPosition.y, z); }
            set
            {
                anchoredPosition = new Vector2(value.x, value.y);
                z = value.z;
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 d = sizeDelta;
            d[i] = size - ParentSize[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = d;
        }

        /// <summary>Corners of the rect in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>True when the screen point lies inside the rect's world corners (screen space
        /// and world space are the same in this stand-in; the camera is not used).</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera camera)
        {
            Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return rect.rect.Contains(new Vector2(local.x, local.y));
        }
    }
}
