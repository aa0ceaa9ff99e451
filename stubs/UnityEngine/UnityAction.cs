// Stand-in for UnityEngine (the engine): UnityAction, a listener of a UnityEvent.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
