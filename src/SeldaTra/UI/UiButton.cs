/*
 * Builds and styles buttons to match the game's menus. Create makes a Unity UI button with
 * DefaultControls, parents and places it, then styles it, sets its caption and wires the click.
 * Style can also be applied to an existing button. It fits the sliced menu sprite and the theme
 * colours, attaches the click sound taken from the game's assets, and styles any caption text.
 */
using System;
using SeldaTra.Assets;
using UnityEngine;
using UnityEngine.UI;

namespace SeldaTra.UI
{
    // A button in the game's own visual language: its menu sprite, its text, its click sound and its palette.
    internal static class UiButton
    {
        public static Button Create(Transform parent, string label, UiPlacement placement,
            Action onClick = null, UiTextStyle? text = null)
        {
            var gameObject = DefaultControls.CreateButton(new DefaultControls.Resources
            {
                standard = UiSprites.Get(StandardButton)
            });
            // worldPositionStays false keeps the local layout values, so the placement applied
            // next is relative to the parent.
            gameObject.transform.SetParent(parent, false);
            placement.ApplyTo((RectTransform)gameObject.transform);

            var button = gameObject.GetComponent<Button>();
            Style(button, text);

            var caption = gameObject.GetComponentInChildren<Text>(true);
            if (caption != null) caption.text = label;

            // A null onClick adds no listener.
            if (onClick != null) button.onClick.AddListener(() => onClick());
            return button;
        }

        public static void Style(Button button, UiTextStyle? text = null)
        {
            var gameObject = button.gameObject;

            var image = gameObject.GetComponent<Image>();
            if (image != null)
            {
                image.sprite = UiSprites.Get(StandardButton);
                image.type = Image.Type.Sliced;
                // A sliced image keeps the sprite's borders fixed while the button is resized.
                image.pixelsPerUnitMultiplier = UiScene.SlicedPixelsPerUnit;
                button.image = image;
            }

            var sound = gameObject.GetComponent<ButtonSfx>();
            // Reusing an existing ButtonSfx means styling a button twice does not add a second
            // sound component.
            if (sound == null) sound = gameObject.AddComponent<ButtonSfx>();
            sound.m_sfxPrefab = AssetLookup.Find<GameObject>("sfx_gui_button");
            // Only the click sound is set; the select sound prefab is cleared.
            sound.m_selectSfxPrefab = null;

            button.colors = UiTheme.ButtonColors;

            var caption = gameObject.GetComponentInChildren<Text>(true);
            // A button without Text is left unstyled, and a null style falls back to
            // UiTextStyle.Button.
            if (caption != null) UiText.Style(caption, text ?? UiTextStyle.Button);
        }

        // The game's own menu button sprite.
        const string StandardButton = "button";
    }
}
