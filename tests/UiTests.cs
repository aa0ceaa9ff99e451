/*
 * Checks that UiButton.Create builds a button under its parent with the given placement, the
 * game's sliced sprite, click sound, colours and caption style, and that a click runs the action
 * once.
 */
using SeldaTra.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

public class UiTests
{
    // A created button is placed under its parent and wears the game's sprite, sound,
    // colours and caption style; its click runs the action.
    [Fact]
    public void CreateMakesAGameStyledButtonThatRunsItsAction()
    {
        // The sprite and sound object exist before Create because the assertions expect the button
        // to hold these very instances.
        var sprite = new Sprite { name = "button" };
        var sound = new GameObject("sfx_gui_button");
        var parent = new GameObject("Menu", typeof(RectTransform));
        try
        {
            var clicks = 0;
            var button = UiButton.Create(parent.transform, "Start",
                new UiPlacement(new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(10f, -20f), new Vector2(-40f, 30f)),
                () => clicks++);

            // UiPlacement's four vectors land in order on anchorMin, anchorMax, anchoredPosition
            // and sizeDelta.
            var rect = (RectTransform)button.transform;
            Assert.Same(parent.transform, rect.parent);
            Assert.Equal((new Vector2(0f, 1f), new Vector2(1f, 1f)), (rect.anchorMin, rect.anchorMax));
            Assert.Equal((new Vector2(10f, -20f), new Vector2(-40f, 30f)), (rect.anchoredPosition, rect.sizeDelta));

            var image = button.GetComponent<Image>();
            Assert.Same(image, button.image);
            Assert.Same(sprite, image.sprite);
            Assert.Equal(Image.Type.Sliced, image.type);
            Assert.Equal(UiScene.SlicedPixelsPerUnit, image.pixelsPerUnitMultiplier);

            var sfx = button.GetComponent<ButtonSfx>();
            Assert.Same(sound, sfx.m_sfxPrefab);
            Assert.Null(sfx.m_selectSfxPrefab);
            Assert.Equal(UiTheme.ButtonColors, button.colors);

            // Passing true includes inactive children, so the caption is found whether or not it
            // is active.
            var caption = button.GetComponentInChildren<Text>(true);
            var style = UiTextStyle.Button;
            Assert.Equal("Start", caption.text);
            Assert.Equal((style.FontSize, style.Color, style.Alignment), (caption.fontSize, caption.color, caption.alignment));

            button.onClick.Invoke();
            Assert.Equal(1, clicks);
        }
        finally
        {
            // Destroying the parent also removes the button; doing it in finally keeps these
            // objects out of later tests even when an assertion fails.
            Object.Destroy(parent);
            Object.Destroy(sound);
            Object.Destroy(sprite);
        }
    }
}
