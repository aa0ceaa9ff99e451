/*
 * Applies a UiTextStyle to a Unity UI Text.
 */
using UnityEngine.UI;

namespace SeldaTra.UI
{
    internal static class UiText
    {
        public static void Style(Text text, UiTextStyle style)
        {
            text.fontSize = style.FontSize;
            text.color = style.Color;
            text.alignment = style.Alignment;
        }
    }
}
