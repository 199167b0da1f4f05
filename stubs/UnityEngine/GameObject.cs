// Stand-in for the engine's GameObject (not the real engine): a named node with a Transform, a list
// of components and an active flag; live objects are kept in a registry that Find searches.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();

        internal List<Component> components = new List<Component>();
        private bool active = true;

        /// <summary>
        /// A plain field with no range check in this stub, unlike Unity, whose layer property
        /// accepts only layers 0 to 31 and logs an error for any other value.
        /// </summary>
        public int layer;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Transform t = rect ? new RectTransform() : new Transform();
            t.gameObject = this;
            this.components.Add(t);
            Register(this);
            foreach (Type type in components)
            {
                if (type != typeof(Transform) && type != typeof(RectTransform))
                    AddComponent(type);
            }
        }

        internal static void Register(GameObject g)
        {
            Live.Add(g);
        }

        public Transform transform
        {
            get { return (Transform)components[0]; }
        }

        public bool activeSelf
        {
            get { return active; }
        }

        public bool activeInHierarchy
        {
            get
            {
                Transform parent = transform.parent;
                return active && !destroyed && (parent == null || parent.gameObject.activeInHierarchy);
            }
        }

        public void SetActive(bool value)
        {
            if (active == value)
                return;
            MonoBehaviour[] behaviours = GetComponentsInChildren<MonoBehaviour>(true);
            var wasActive = new List<bool>();
            foreach (MonoBehaviour behaviour in behaviours)
                wasActive.Add(behaviour.gameObject.activeInHierarchy);
            active = value;
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                bool isActive = behaviour.gameObject.activeInHierarchy;
                if (isActive && !wasActive[i])
                {
                    behaviour.RunAwake();
                    if (behaviour.enabled)
                        behaviour.Call("OnEnable");
                }
                else if (!isActive && wasActive[i] && behaviour.enabled)
                {
                    behaviour.Call("OnDisable");
                }
            }
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (GameObject g in Live)
                {
                    if (g.transform.parent == null && g.name == parts[0] && g.activeInHierarchy)
                    {
                        Transform found = g.transform.Find(parts[1]);
                        if (found != null && found.gameObject.activeInHierarchy)
                            return found.gameObject;
                    }
                }
                return null;
            }
            foreach (GameObject g in Live)
            {
                if (g.name == name && g.activeInHierarchy)
                    return g;
            }
            return null;
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
                return ReplaceWithRectTransform();
            if (type == typeof(Transform))
                return transform;
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour behaviour)
            {
                MonoBehaviour.Register(behaviour);
                if (activeInHierarchy)
                    behaviour.RunAwake();
            }
            return c;
        }

        private RectTransform ReplaceWithRectTransform()
        {
            Transform old = transform;
            if (old is RectTransform existing)
                return existing;
            var rect = new RectTransform();
            rect.gameObject = this;
            rect.CopyFrom(old);
            components[0] = rect;
            old.destroyed = true;
            return rect;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T found)
                    return found;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject g, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !g.activeInHierarchy)
                return;
            foreach (Component c in g.components)
            {
                if (c is T found)
                    list.Add(found);
            }
            foreach (Transform child in g.transform.children)
                Collect(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy)
                    continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default(T);
        }

        internal void RemoveComponent(Component c)
        {
            components.Remove(c);
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour behaviour)
                    behaviour.Dispose();
                c.destroyed = true;
            }
            Transform parent = transform.parent;
            if (parent != null)
                parent.children.Remove(transform);
            transform.parentTransform = null;
            Live.Remove(this);
            base.DestroyNow();
        }
    }
}
