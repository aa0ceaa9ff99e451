// Stand-in for UnityEngine.UI (the engine's UI package): Text, the legacy UI label.
namespace UnityEngine.UI
{
    public partial class Text : Graphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
    }
}
