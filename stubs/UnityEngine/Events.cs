// Stand-in for the engine's UnityEngine.Events (not the real engine): UnityAction delegates and
// UnityEvent, which keeps its listeners and calls them in order on Invoke.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
        // A copy for a cloned component: the engine does not copy listeners added from code.
        internal UnityEventBase CloneWithoutListeners()
        {
            UnityEventBase copy = (UnityEventBase)MemberwiseClone();
            copy.ResetListeners();
            return copy;
        }

        internal abstract void ResetListeners();
    }

    public class UnityEvent : UnityEventBase
    {
        private List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
                call();
        }

        internal override void ResetListeners()
        {
            listeners = new List<UnityAction>();
        }
    }
}
