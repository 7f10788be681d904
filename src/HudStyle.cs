using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>
    /// The in-match look (pills, outlines, readable colours, number text) and the write-on-change
    /// helpers the HUD calls every frame, so unchanged values never dirty a canvas.
    /// </summary>
    public static class HudStyle
    {
        static readonly string[] s_Numbers = new string[1000];
        static readonly Regex s_ColorTag = new Regex("<color=#([0-9A-Fa-f]{6})>");

        /// <summary>A HUD canvas that never takes clicks: no raycaster.</summary>
        public static Canvas CreatePassiveCanvas(string name, int order)
        {
            return UIKit.MakeCanvas(name, order, false);
        }

        /// <summary>A rounded, click-through backing.</summary>
        public static Image Pill(Transform parent, Color color, int radius, string name)
        {
            var image = UIKit.Fill(parent, color, name);
            image.sprite = UIKit.RoundedSprite(radius);
            image.type = Image.Type.Sliced;
            return image;
        }

        public static Outline AddOutline(Graphic graphic, Color color, float width)
        {
            var outline = graphic.gameObject.AddComponent<Outline>();
            outline.effectColor = color;
            outline.effectDistance = new Vector2(width, -width);
            return outline;
        }

        /// <summary>The text outline that keeps a coloured name legible: ink, or cream under a very dark colour.</summary>
        public static Color OutlineFor(Color color)
        {
            return Luma(color) < 0.22f ? UIKit.Cream : UIKit.Ink;
        }

        /// <summary>The colour as "#RRGGBB", lifted toward white when too dark to read on the HUD's dark pills.</summary>
        public static string ReadableHex(Color color)
        {
            float luma = Luma(color);
            if (luma < 0.45f) color = Color.Lerp(color, Color.white, (0.45f - luma) / 0.45f * 0.6f);
            return "#" + Byte(color.r) + Byte(color.g) + Byte(color.b);
        }

        /// <summary>Server notices carry raw palette colours in their color tags; make each readable.</summary>
        public static string FixNoticeColors(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            return s_ColorTag.Replace(text, m =>
            {
                int rgb = System.Convert.ToInt32(m.Groups[1].Value, 16);
                return "<color=" + ReadableHex(new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f)) + ">";
            });
        }

        static string Byte(float v)
        {
            return Mathf.RoundToInt(Mathf.Clamp01(v) * 255f).ToString("X2");
        }

        static float Luma(Color c)
        {
            return 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
        }

        /// <summary>The character when the font has it, else the plain fallback.</summary>
        public static string Glyph(TMP_FontAsset font, char c, string fallback)
        {
            return font != null && font.HasCharacter(c) ? c.ToString() : fallback;
        }

        /// <summary>A cached string for 0..999, so per-frame readouts don't allocate.</summary>
        public static string Number(int value)
        {
            if (value < 0 || value >= s_Numbers.Length) return value.ToString();
            return s_Numbers[value] ?? (s_Numbers[value] = value.ToString());
        }

        /// <summary>The respawn line for the tenths left: a countdown, then "Respawning...", "" when unknown (-1).</summary>
        public static string RespawnText(int tenths)
        {
            if (tenths < 0) return "";
            if (tenths == 0) return "Respawning...";
            return "Respawn in " + Number(tenths / 10) + "." + Number(tenths % 10) + " s";
        }

        /// <summary>Ease that overshoots a little before settling at 1.</summary>
        public static float EaseOutBack(float t)
        {
            const float c1 = 1.70158f, c3 = c1 + 1f;
            float u = t - 1f;
            return 1f + c3 * u * u * u + c1 * u * u;
        }

        public static void SetActive(GameObject go, bool active)
        {
            if (go != null && go.activeSelf != active) go.SetActive(active);
        }

        public static void SetAlpha(CanvasGroup group, float alpha)
        {
            if (group != null && group.alpha != alpha) group.alpha = alpha;
        }

        public static void SetScale(Transform t, float scale)
        {
            var s = new Vector3(scale, scale, 1f);
            if (t != null && t.localScale != s) t.localScale = s;
        }

        /// <summary>Drops the keyboard selection if it sits on something under root (about to hide).</summary>
        public static void ReleaseSelection(Transform root)
        {
            var es = EventSystem.current;
            var go = es != null ? es.currentSelectedGameObject : null;
            if (go != null && root != null && go.transform.IsChildOf(root)) es.SetSelectedGameObject(null);
        }
    }
}
