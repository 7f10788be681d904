// Stand-in for TextMeshPro's text and font asset (no Unity here): the text settings, and preferred sizes
// estimated from the character count (0.55 em wide, 1.2 em per line) since nothing is rendered.
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    // Glyphs: printable ASCII and Latin-1 (no glyph rendering here, so that is what "the font has" means).
    public class TMP_FontAsset : ScriptableObject
    {
        /// <summary>
        /// Ignores both flags and answers from a fixed character range. TextMeshPro's HasCharacter
        /// looks the character up in the font asset's own table, and in its fallbacks when asked.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            (character >= 0x20 && character <= 0x7E) || (character >= 0xA0 && character <= 0xFF);
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public bool richText { get; set; } = true;
        public bool isRightToLeftText { get; set; }

        /// <summary>
        /// Empty in this stub, so calling it lays out and updates nothing. TextMeshPro regenerates
        /// the text's mesh and layout data here.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        // Unconstrained width; height wrapped at the rect's width when wrapping is on.
        public float preferredWidth => Measure(m_Text, float.PositiveInfinity).x;
        public float preferredHeight => Measure(m_Text, enableWordWrapping && rectTransform != null && rectTransform.rect.width > 0f ? rectTransform.rect.width : float.PositiveInfinity).y;
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string text) => Measure(text, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => Measure(m_Text, width);
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width);

        // The estimate: size = fontSize (fontSizeMax when auto sizing); spacing values are in 1/100 em like TMP's.
        Vector2 Measure(string source, float width)
        {
            if (string.IsNullOrEmpty(source)) return Vector2.zero;
            string s = richText ? StripTags(source) : source;
            float size = enableAutoSizing ? fontSizeMax : fontSize;
            float charW = size * (0.55f + characterSpacing / 100f);
            float lineH = size * (1.2f + lineSpacing / 100f);
            float inner = width - margin.x - margin.z;
            int perLine = enableWordWrapping && !float.IsInfinity(width) && charW > 0f ? Mathf.Max(1, (int)(inner / charW)) : int.MaxValue;
            int lines = 0, widest = 0;
            foreach (var para in s.Split('\n')) lines += Wrap(para, perLine, ref widest);
            return new Vector2(widest * charW + margin.x + margin.z, lines * lineH + margin.y + margin.w);
        }

        static int Wrap(string para, int perLine, ref int widest)
        {
            if (para.Length <= perLine) { widest = Mathf.Max(widest, para.Length); return 1; }
            int lines = 0, cur = 0;
            foreach (var word in para.Split(' '))
            {
                int len = word.Length;
                if (cur > 0 && cur + 1 + len <= perLine) { cur += 1 + len; continue; }
                if (cur > 0) { widest = Mathf.Max(widest, cur); lines++; }
                while (len > perLine) { widest = perLine; lines++; len -= perLine; }
                cur = len;
            }
            widest = Mathf.Max(widest, cur);
            return lines + 1;
        }

        static string StripTags(string s)
        {
            if (s.IndexOf('<') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                int close = s[i] == '<' ? s.IndexOf('>', i + 1) : -1;
                if (close > i + 1) { i = close; continue; }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
