// Stand-in for UnityEngine.UI (the engine's UI package): Selectable, the base of interactive
// widgets, holding the tint per state and the image it tints.
namespace UnityEngine.UI
{
    public partial class Selectable : MonoBehaviour
    {
        public ColorBlock colors { get; set; }
        public Image image { get; set; }
    }
}
