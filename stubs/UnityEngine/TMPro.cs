// Stand-in for TextMesh Pro: text components holding their text, font, size, colour and alignment as plain data.
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        // Sizes are estimated: a character half the font size wide, a line 1.2 font sizes tall.
        private string[] Lines => Regex.Replace(text ?? "", "<[^>]*>", "").Split('\n');
        public float preferredWidth => Lines.Max(l => l.Length) * fontSize * 0.5f;
        public float preferredHeight
        {
            get
            {
                float w = textWrappingMode == TextWrappingModes.Normal ? rectTransform.rect.width : 0f;
                return Lines.Sum(l => w > 0f ? Mathf.Max(1f, Mathf.Ceil(l.Length * fontSize * 0.5f / w)) : 1f) * fontSize * 1.2f;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
