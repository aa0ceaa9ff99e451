/*
 * The game's palette for interactive widgets. ButtonColors tints a button's sprite per state:
 * a muted grey at rest, warm gold under the pointer or when selected, darker while pressed and
 * faded when disabled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SeldaTra.UI
{
    internal static class UiTheme
    {
        public static readonly ColorBlock ButtonColors = new ColorBlock
        {
            normalColor = new Color(0.82f, 0.82f, 0.82f, 1f),
            highlightedColor = new Color(1f, 0.85f, 0.45f, 1f),
            pressedColor = new Color(0.54f, 0.55f, 0.55f, 1f),
            selectedColor = new Color(1f, 0.85f, 0.45f, 1f),
            disabledColor = new Color(0.57f, 0.57f, 0.57f, 0.5f),
            // A ColorBlock built field by field starts with a multiplier of 0, which would tint
            // every state black.
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }
}
