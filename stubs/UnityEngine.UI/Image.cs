// Stand-in for UnityEngine.UI (the engine's UI package): Image, a sprite drawn in the UI.
namespace UnityEngine.UI
{
    public partial class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }
}
