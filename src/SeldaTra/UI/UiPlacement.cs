/*
 * Where a widget sits in its parent: the anchors, the position relative to them, and the size.
 * ApplyTo writes all of it onto a RectTransform at once.
 */
using UnityEngine;

namespace SeldaTra.UI
{
    // A widget's layout within its parent, kept as one value so callers can pass it around.
    internal readonly struct UiPlacement
    {
        public UiPlacement(Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
        {
            _anchorMin = anchorMin;
            _anchorMax = anchorMax;
            _position = position;
            _size = size;
        }

        public void ApplyTo(RectTransform rect)
        {
            rect.anchorMin = _anchorMin;
            rect.anchorMax = _anchorMax;
            rect.anchoredPosition = _position;
            // Between separated anchors sizeDelta is what the rect adds to the anchored area, so
            // a stretched widget passes the margins here rather than an absolute size.
            rect.sizeDelta = _size;
        }

        readonly Vector2 _anchorMin;
        readonly Vector2 _anchorMax;
        readonly Vector2 _position;
        readonly Vector2 _size;
    }
}
