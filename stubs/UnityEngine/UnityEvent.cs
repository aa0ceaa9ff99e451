// Stand-in for UnityEngine (the engine): UnityEvent, which calls its listeners in the order they
// were added.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public partial class UnityEvent
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            // A copy, so a listener that adds another does not break the loop.
            foreach (var listener in _listeners.ToArray()) listener();
        }
    }
}
