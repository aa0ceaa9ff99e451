// Stand-in for UnityEngine.UI (the engine's UI package): DefaultControls builds the same widget
// tree as the editor's "Create > UI" menu; only the button is stood in for.
namespace UnityEngine.UI
{
    public static partial class DefaultControls
    {
        public struct Resources
        {
            public Sprite standard;
        }

        // A 160 x 30 "Button" with a sliced Image and a Button, and a child "Text" stretched over
        // it reading "Button", as the engine makes it.
        public static GameObject CreateButton(Resources resources)
        {
            var root = new GameObject("Button", typeof(RectTransform));
            ((RectTransform)root.transform).sizeDelta = new Vector2(160f, 30f);

            var image = root.AddComponent<Image>();
            image.sprite = resources.standard;
            image.type = Image.Type.Sliced;

            var button = root.AddComponent<Button>();
            button.image = image;

            var child = new GameObject("Text", typeof(RectTransform));
            child.transform.SetParent(root.transform, false);
            var text = child.AddComponent<Text>();
            text.text = "Button";
            text.alignment = TextAnchor.MiddleCenter;
            text.color = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);

            var rect = (RectTransform)child.transform;
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.sizeDelta = new Vector2(0f, 0f);
            return root;
        }
    }
}
