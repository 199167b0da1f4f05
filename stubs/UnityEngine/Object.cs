// Stand-in for the engine's UnityEngine.Object (not the real engine): a named object that can be
// cloned with Instantiate and destroyed; a destroyed object compares equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int instanceId = ++nextId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            return this == other as Object;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        private static bool IsDead(Object o)
        {
            return (object)o == null || o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aDead = IsDead(a), bDead = IsDead(b);
            if (aDead || bDead)
                return aDead && bDead;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original, null, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Instantiate((Object)original, parent, worldPositionStays);
        }

        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (original == null)
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceObject = original as GameObject;
            Component sourceComponent = original as Component;
            if (sourceComponent != null)
                sourceObject = sourceComponent.gameObject;
            if (sourceObject == null)
            {
                Object copy = (Object)original.MemberwiseClone();
                copy.objectName = original.name + "(Clone)";
                copy.destroyed = false;
                copy.OnCloned(original);
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clones = new List<Object>();
            GameObject rootClone = CloneTree(sourceObject, map, clones);
            foreach (Object clone in clones)
                RepointFields(clone, map);
            rootClone.name = sourceObject.name + "(Clone)";
            Transform rootTransform = rootClone.transform;
            rootTransform.parentTransform = null;
            if (parent != null)
                rootTransform.SetParent(parent, worldPositionStays);
            GameObject.Register(rootClone);
            foreach (Object clone in clones)
            {
                if (clone is GameObject g && g != rootClone)
                    GameObject.Register(g);
            }
            foreach (Object clone in clones)
            {
                if (clone is MonoBehaviour behaviour)
                    MonoBehaviour.Register(behaviour);
            }
            foreach (Object clone in clones)
            {
                if (clone is MonoBehaviour behaviour && behaviour.gameObject.activeInHierarchy)
                    behaviour.RunAwake();
            }
            if (sourceComponent != null)
                return (Object)map[sourceComponent];
            return rootClone;
        }

        // Called on a member-wise copy of a non-GameObject object (textures copy their pixels).
        internal virtual void OnCloned(Object original)
        {
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map, List<Object> clones)
        {
            GameObject copy = (GameObject)source.MemberwiseClone();
            copy.destroyed = false;
            copy.components = new List<Component>();
            map[source] = copy;
            clones.Add(copy);
            foreach (Component component in source.components)
            {
                // Every field is copied as it stands, private and non-serialised ones included.
                // Unity clones through serialisation, so a field it does not serialise starts on
                // the clone with its initial value. Here such a field keeps the original's value,
                // or even the same object, unless RepointFields maps or copies it.
                Component c = (Component)component.MemberwiseClone();
                c.destroyed = false;
                c.OnCloned(component);
                map[component] = c;
                clones.Add(c);
                copy.components.Add(c);
            }
            foreach (Transform child in source.transform.children)
                CloneTree(child.gameObject, map, clones);
            return copy;
        }

        // Fields that point inside the cloned tree are re-pointed to the clones; arrays and lists
        // are copied so the clone does not share them with the original.
        private static void RepointFields(Object clone, Dictionary<object, object> map)
        {
            for (Type t = clone.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly && field.FieldType.IsValueType)
                        continue;
                    object value = field.GetValue(clone);
                    if (value == null || value is string)
                        continue;
                    if (value is Object)
                    {
                        if (map.TryGetValue(value, out object mapped))
                            field.SetValue(clone, mapped);
                    }
                    else if (value is Events.UnityEventBase unityEvent)
                    {
                        field.SetValue(clone, unityEvent.CloneWithoutListeners());
                    }
                    else if (value is Array array)
                    {
                        Array copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                        {
                            object item = copy.GetValue(i);
                            if (item != null && map.TryGetValue(item, out object mappedItem))
                                copy.SetValue(mappedItem, i);
                        }
                        field.SetValue(clone, copy);
                    }
                    else if (value is IList list && value.GetType().IsGenericType)
                    {
                        IList copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list)
                            copy.Add(item != null && map.TryGetValue(item, out object mappedItem) ? mappedItem : item);
                        field.SetValue(clone, copy);
                    }
                }
            }
        }

        // ---- Destroy ----

        public static void Destroy(Object obj)
        {
            if (IsDead(obj))
                return;
            // Destruction is immediate: the object compares equal to null as soon as this returns.
            // Unity defers Destroy until after the current frame's update loop, so the object
            // stays usable until then.
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }
    }
}
