// Stand-in for the engine's Transform (not the real engine): parent, ordered children, local
// position/rotation/scale and the world position derived from the parent chain.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        private Vector3 position3 = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public virtual Vector3 localPosition
        {
            get { return position3; }
            set { position3 = value; }
        }

        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value, true); }
        }

        public int childCount
        {
            get { return children.Count; }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            Vector3 worldScale = lossyScale;
            if (parentTransform != null)
                parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null)
                newParent.children.Add(this);
            // Only position and scale are restored; localRotation is left unchanged, so the world
            // rotation changes under a rotated parent, whereas Unity also keeps the world
            // rotation.
            if (worldPositionStays)
            {
                position = world;
                Vector3 parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
        }

        private static float Divide(float a, float b)
        {
            return b == 0f ? a : a / b;
        }

        public void SetSiblingIndex(int index)
        {
            // A root transform is left in place, where Unity reorders it among the scene's root
            // objects.
            if (parentTransform == null)
                return;
            List<Transform> list = parentTransform.children;
            list.Remove(this);
            if (index < 0)
                index = 0;
            if (index > list.Count)
                index = list.Count;
            list.Insert(index, this);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        public void SetAsFirstSibling()
        {
            SetSiblingIndex(0);
        }

        /// <summary>Finds a descendant by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                    return null;
                current = next;
            }
            return current;
        }

        // ---- world space ----

        public Vector3 lossyScale
        {
            get
            {
                if (parentTransform == null)
                    return localScale;
                return Vector3.Scale(parentTransform.lossyScale, localScale);
            }
        }

        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 inParent = localRotation * Vector3.Scale(localScale, vector);
            return parentTransform == null ? inParent : parentTransform.TransformVector(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            Vector3 local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Divide(local.x, localScale.x), Divide(local.y, localScale.y), Divide(local.z, localScale.z));
        }

        internal virtual void CopyFrom(Transform other)
        {
            parentTransform = other.parentTransform;
            children = other.children;
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
            if (parentTransform != null)
            {
                int index = parentTransform.children.IndexOf(other);
                parentTransform.children[index] = this;
            }
            foreach (Transform child in children)
                child.parentTransform = this;
        }
    }
}
