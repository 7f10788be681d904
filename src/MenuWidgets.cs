using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>
    /// The front-end pieces on top of UIKit: cards, labels, spacers, and the rules for the name
    /// and join-code fields.
    /// </summary>
    public static class MenuWidgets
    {
        /// <summary>The gap between items of a one-line hint, with a middle dot when the font has one.</summary>
        public static string Separator => "   " + HudStyle.Glyph(SceneRefs.BodyFont, '·', "|") + "   ";

        /// <summary>A rounded inner surface of a menu panel (no shadow); border is its ink rim.</summary>
        public static Image Card(Transform parent, Color color, int radius, float border, string name)
        {
            return UIKit.Panel(parent, color, radius, border, false, name);
        }

        /// <summary>A one-line heavy caption without an outline.</summary>
        public static TextMeshProUGUI Label(Transform parent, string text, float size, Color color,
            TextAlignmentOptions alignment, string name)
        {
            var label = UIKit.Title(parent, text, size, color, alignment, 0f, name);
            label.enableWordWrapping = false;
            return label;
        }

        /// <summary>Empty room in a box that takes a share of the leftover height.</summary>
        public static void Spacer(RectTransform parent, float flexibleHeight)
        {
            UIKit.Size(UIKit.Rect("Spacer", parent), -1f, 0f, -1f, flexibleHeight);
        }

        public static void SetText(TMP_Text text, string value)
        {
            if (text != null && text.text != value) text.text = value;
        }

        /// <summary>Names take letters, digits, spaces and a few marks; the rest is refused as typed.</summary>
        public static void SetupNameInput(TMP_InputField field)
        {
            field.onValidateInput = (text, index, c) =>
                char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' || c == '.' || c == '\'' ? c : '\0';
        }

        /// <summary>Upper-case letters and digits only, at most length of them; "" for null.</summary>
        public static string NormalizeCode(string code, int length)
        {
            if (string.IsNullOrEmpty(code)) return "";
            var sb = new System.Text.StringBuilder(length);
            foreach (char c in code)
            {
                char k = ValidateCodeChar(null, sb.Length, c);
                if (k != '\0' && sb.Length < length) sb.Append(k);
            }
            return sb.ToString();
        }

        /// <summary>The join field's validator: letters come up upper-case, anything but A-Z/0-9 is refused.</summary>
        public static char ValidateCodeChar(string text, int charIndex, char addedChar)
        {
            char c = char.ToUpperInvariant(addedChar);
            return (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ? c : '\0';
        }
    }
}
