/*
 * How a piece of UI text looks: its font size, colour and alignment. Button is the style of the
 * captions on the game's menu buttons.
 */
using UnityEngine;

namespace SeldaTra.UI
{
    // A text look as one value, applied by UiText.Style.
    internal readonly struct UiTextStyle
    {
        public UiTextStyle(int fontSize, Color color, TextAnchor alignment)
        {
            FontSize = fontSize;
            Color = color;
            Alignment = alignment;
        }

        public readonly int FontSize;
        public readonly Color Color;
        public readonly TextAnchor Alignment;

        // The warm orange of the game's menu captions, centred on the button.
        public static readonly UiTextStyle Button =
            new UiTextStyle(16, new Color(1f, 0.63f, 0.24f, 1f), TextAnchor.MiddleCenter);
    }
}
