// Stand-in for UnityEngine.Events (UnityEvent, UnityAction): listener lists that UI controls invoke.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract partial class UnityEventBase
    {
        public abstract void RemoveAllListeners();
    }

    public partial class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { if (call != null) _calls.Add(call); }
        public void RemoveListener(UnityAction call) { _calls.Remove(call); }
        public override void RemoveAllListeners() { _calls.Clear(); }

        // Listeners run in the order they were added; a listener added or removed while
        // invoking takes effect from the next Invoke.
        public void Invoke()
        {
            foreach (var c in _calls.ToArray()) c();
        }
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { if (call != null) _calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { _calls.Remove(call); }
        public override void RemoveAllListeners() { _calls.Clear(); }

        public void Invoke(T0 arg0)
        {
            foreach (var c in _calls.ToArray()) c(arg0);
        }
    }
}
