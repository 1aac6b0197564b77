/*
 * Stand-in for Unity's UI components (UnityEngine.UI) and TextMesh Pro (TMPro): the drawable
 * pieces the badge is made of, with the values that decide how they would look. Nothing is drawn;
 * the host reads these values.
 */
using UnityEngine;

namespace UnityEngine.UI
{
    /// <summary>
    /// Anything drawn in the UI: a tint and whether it catches pointer events.
    /// </summary>
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    /// <summary>
    /// A sprite, drawn whole or sliced along its border.
    /// </summary>
    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    /// <summary>
    /// Layout options for one element; ignoreLayout keeps it out of its parent's layout.
    /// </summary>
    public sealed class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public class Button : MonoBehaviour
    {
    }
}

namespace TMPro
{
    public sealed class TMP_FontAsset : ScriptableObject
    {
    }

    public enum TextAlignmentOptions
    {
        Left = 257,
        Center = 514
    }

    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1
    }

    /// <summary>
    /// UI text with its font, alignment and sizing.
    /// </summary>
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public FontStyles fontStyle { get; set; }
    }
}
