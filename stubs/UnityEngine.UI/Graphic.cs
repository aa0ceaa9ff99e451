// Stand-in for UnityEngine.UI (the engine's UI package): Graphic, the base of drawn UI elements,
// with its colour (white unless set).
namespace UnityEngine.UI
{
    public abstract partial class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
    }
}
