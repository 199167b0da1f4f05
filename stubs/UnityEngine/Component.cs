// Stand-in for the engine's Component, Behaviour and MonoBehaviour (not the real engine).
// MonoBehaviour keeps a registry of live behaviours; the host runs their lifecycle methods
// (Start, Update, LateUpdate...) through MonoBehaviour.RunFrame / CallOnAll.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject
        {
            get { return owner; }
            internal set { owner = value; }
        }

        public Transform transform
        {
            get { return owner.transform; }
        }

        public override string name
        {
            get { return owner.name; }
            set { owner.name = value; }
        }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return owner.GetComponentInParent<T>();
        }

        internal override void DestroyNow()
        {
            if (this is Transform)
            {
                // Destroying a Transform is refused by the engine; destroy nothing.
                return;
            }
            if (this is MonoBehaviour behaviour)
                behaviour.Dispose();
            owner.RemoveComponent(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value)
                    return;
                isEnabled = value;
                if (this is MonoBehaviour behaviour && gameObject.activeInHierarchy)
                {
                    behaviour.RunAwake();
                    behaviour.Call(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return isEnabled && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        internal bool awakened;
        internal bool started;

        /// <summary>Every live (not destroyed) behaviour, in creation order.</summary>
        public static IReadOnlyList<MonoBehaviour> All
        {
            get { return live; }
        }

        internal static void Register(MonoBehaviour behaviour)
        {
            live.Add(behaviour);
        }

        internal override void OnCloned(Object original)
        {
            awakened = false;
            started = false;
        }

        internal void RunAwake()
        {
            if (awakened)
                return;
            awakened = true;
            Call("Awake");
            if (enabled && gameObject.activeInHierarchy)
                Call("OnEnable");
        }

        internal void Dispose()
        {
            if (!live.Remove(this))
                return;
            if (awakened)
            {
                if (enabled && gameObject.activeInHierarchy)
                    Call("OnDisable");
                Call("OnDestroy");
            }
        }

        /// <summary>Invokes the named parameterless method (any visibility, declared on the
        /// behaviour's class or a base class) if the behaviour has one.</summary>
        public void Call(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try
                    {
                        m.Invoke(this, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException);
                    }
                    return;
                }
            }
        }

        /// <summary>Host entry point: calls the named method on every active and enabled behaviour.</summary>
        public static void CallOnAll(string method)
        {
            foreach (MonoBehaviour behaviour in live.ToArray())
            {
                if (!behaviour.destroyed && behaviour.isActiveAndEnabled)
                    behaviour.Call(method);
            }
        }

        /// <summary>Host entry point for one frame: Start (once) on behaviours that have not
        /// started, then Update, then LateUpdate on every active and enabled behaviour.</summary>
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in live.ToArray())
            {
                if (!behaviour.destroyed && !behaviour.started && behaviour.isActiveAndEnabled)
                {
                    behaviour.started = true;
                    behaviour.Call("Start");
                }
            }
            CallOnAll("Update");
            CallOnAll("LateUpdate");
        }
    }
}
