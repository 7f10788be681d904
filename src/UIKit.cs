using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>
    /// The building blocks every screen is made of: the colours, canvases, boxes, texts, buttons,
    /// fields and sliders, all built in code (no prefabs), plus the rounded sprites they are drawn
    /// with.
    /// </summary>
    public static class UIKit
    {
        public static readonly Color Blue = Hex(0x1B67AE);
        public static readonly Color BlueDark = Hex(0x114575);
        public static readonly Color Cream = Hex(0xFFF6E4);
        public static readonly Color CreamDark = Hex(0xF1E3C6);
        public static readonly Color Dim = new Color(0f, 0f, 0f, 0.55f);
        public static readonly Color Green = Hex(0x3DAE4B);
        public static readonly Color GreenDark = Hex(0x257A32);
        public static readonly Color Grey = Hex(0x9A9AA3);
        public static readonly Color GreyDark = Hex(0x5E5E66);
        public static readonly Color Ink = Hex(0x1F1B2B);
        public static readonly Color Red = Hex(0xE04A3F);
        public static readonly Color RedDark = Hex(0x9E2A22);
        public static readonly Color TextDark = Hex(0x2E2A36);
        public static readonly Color Yellow = Hex(0xFFC21A);
        public static readonly Color YellowDark = Hex(0xC08A00);

        static readonly List<Canvas> s_Canvases = new List<Canvas>();
        /// <summary>
        /// Sprites are made once per shape and shared; key = radius * 1000 + ring width.
        /// </summary>
        static readonly Dictionary<int, Sprite> s_Sprites = new Dictionary<int, Sprite>();
        static Sprite s_Circle;

        /// <summary>Every canvas made here that still exists (destroyed ones are dropped on read).</summary>
        public static IReadOnlyList<Canvas> Canvases
        {
            get { s_Canvases.RemoveAll(c => c == null); return s_Canvases; }
        }

        static Color Hex(int rgb)
        {
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
        }

        public static Color WithAlpha(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }

        /// <summary>A full-screen overlay canvas that takes clicks, scaled from a 1920x1080 design.</summary>
        public static Canvas CreateCanvas(string name, int order)
        {
            return MakeCanvas(name, order, true);
        }

        /// <summary>
        /// Shared by HudStyle.CreatePassiveCanvas. Every canvas is listed and handed to XrUi, which
        /// moves it into the headset's world when VR is running.
        /// </summary>
        internal static Canvas MakeCanvas(string name, int order, bool raycaster)
        {
            var go = new GameObject(name, typeof(RectTransform));
            UnityEngine.Object.DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            if (raycaster) go.AddComponent<GraphicRaycaster>();
            s_Canvases.Add(canvas);
            XrUi.OnCanvasCreated(canvas);
            return canvas;
        }

        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            return rt;
        }

        /// <summary>Fills the parent, inset by the given edges (negative insets grow past it).</summary>
        public static RectTransform Stretch(RectTransform rt, float left = 0f, float bottom = 0f,
            float right = 0f, float top = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
            return rt;
        }

        /// <summary>Pins to one anchor point of the parent with a fixed size.</summary>
        public static void Place(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
        {
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.sizeDelta = size;
            rt.anchoredPosition = position;
        }

        /// <summary>
        /// The size a layout group gives the element; negative values leave a setting alone. The
        /// rect is also sized, so it looks right before a layout pass.
        /// </summary>
        public static LayoutElement Size(Component target, float preferredWidth = -1f, float preferredHeight = -1f,
            float flexibleWidth = -1f, float flexibleHeight = -1f)
        {
            var go = target.gameObject;
            var le = go.GetComponent<LayoutElement>();
            if (le == null) le = go.AddComponent<LayoutElement>();
            var rt = (RectTransform)go.transform;
            if (preferredWidth >= 0f) { le.preferredWidth = preferredWidth; rt.sizeDelta = new Vector2(preferredWidth, rt.sizeDelta.y); }
            if (preferredHeight >= 0f) { le.preferredHeight = preferredHeight; rt.sizeDelta = new Vector2(rt.sizeDelta.x, preferredHeight); }
            if (flexibleWidth >= 0f) le.flexibleWidth = flexibleWidth;
            if (flexibleHeight >= 0f) le.flexibleHeight = flexibleHeight;
            return le;
        }

        /// <summary>Stacks the children top to bottom at their preferred heights.</summary>
        public static void VBox(RectTransform rt, float spacing, RectOffset padding = null,
            TextAnchor childAlignment = TextAnchor.UpperCenter, bool forceWidth = false)
        {
            var box = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            Setup(box, spacing, padding, childAlignment);
            box.childForceExpandWidth = forceWidth;
        }

        /// <summary>Lines the children up left to right at their preferred widths.</summary>
        public static void HBox(RectTransform rt, float spacing, RectOffset padding = null,
            TextAnchor childAlignment = TextAnchor.MiddleCenter, bool forceHeight = false)
        {
            var box = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
            Setup(box, spacing, padding, childAlignment);
            box.childForceExpandHeight = forceHeight;
        }

        static void Setup(HorizontalOrVerticalLayoutGroup box, float spacing, RectOffset padding, TextAnchor alignment)
        {
            box.spacing = spacing;
            if (padding != null) box.padding = padding;
            box.childAlignment = alignment;
            box.childControlWidth = true;
            box.childControlHeight = true;
            box.childForceExpandWidth = false;
            box.childForceExpandHeight = false;
        }

        /// <summary>Grows the element to its content: in height (the default) or else in width.</summary>
        public static void FitContent(Component target, bool vertical = true)
        {
            var go = target.gameObject;
            var fitter = go.GetComponent<ContentSizeFitter>();
            if (fitter == null) fitter = go.AddComponent<ContentSizeFitter>();
            if (vertical) fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            else fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        /// <summary>A plain coloured rectangle that lets clicks through.</summary>
        public static Image Fill(Transform parent, Color color, string name)
        {
            var image = Rect(name, parent).gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// A rounded surface that catches clicks. A border draws an ink rim of that width; shadow
        /// adds a soft drop shadow under it.
        /// </summary>
        public static Image Panel(Transform parent, Color color, int radius, float border, bool shadow, string name)
        {
            var image = Rect(name, parent).gameObject.AddComponent<Image>();
            image.sprite = RoundedSprite(radius);
            image.type = Image.Type.Sliced;
            image.color = color;
            if (border > 0f) HudStyle.AddOutline(image, Ink, border);
            if (shadow)
            {
                var drop = image.gameObject.AddComponent<Shadow>();
                drop.effectColor = new Color(0f, 0f, 0f, 0.3f);
                drop.effectDistance = new Vector2(0f, -Mathf.Max(4f, border * 1.5f));
            }
            return image;
        }

        /// <summary>Heavy text with an ink outline of the given width (TextMeshPro units, 0 = none).</summary>
        public static TextMeshProUGUI Title(Transform parent, string text, float size, Color color,
            TextAlignmentOptions alignment, float outline, string name)
        {
            var t = Text(parent, text, size, color, alignment, name);
            t.fontStyle = FontStyles.Bold;
            t.outlineWidth = outline;
            t.outlineColor = Ink;
            return t;
        }

        public static TextMeshProUGUI Text(Transform parent, string text, float size, Color color,
            TextAlignmentOptions alignment, string name)
        {
            var t = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            if (SceneRefs.BodyFont != null) t.font = SceneRefs.BodyFont;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = alignment;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// A rounded button with a white label. The dark colour is its rim; every click plays the
        /// UI click before the action runs.
        /// </summary>
        public static Button Button(Transform parent, string label, Color color, Color dark, Action onClick,
            float width, float height, float fontSize, string name = null)
        {
            var image = Panel(parent, color, 18, 0f, false, name ?? label);
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var rim = image.gameObject.AddComponent<Outline>();
            rim.effectColor = dark;
            rim.effectDistance = new Vector2(3f, -3f);
            Size(image, width, height);
            Stretch(Title(image.transform, label, fontSize, Color.white, TextAlignmentOptions.Center,
                0.2f, "Label").rectTransform, 6f, 2f, 6f, 2f);
            button.onClick.AddListener(() =>
            {
                Sfx.Play(SfxId.UiClick);
                onClick?.Invoke();
            });
            return button;
        }

        /// <summary>A one-line TextMeshPro field with a placeholder and a character limit.</summary>
        public static TMP_InputField Input(Transform parent, string placeholder, int characterLimit,
            float width, float height, float fontSize, string name)
        {
            var image = Panel(parent, Color.white, 16, 3f, false, name);
            Size(image, width, height);
            var area = Stretch(Rect("Text Area", image.transform), 16f, 6f, 16f, 6f);
            var hint = Text(area, placeholder, fontSize, WithAlpha(GreyDark, 0.6f), TextAlignmentOptions.Left, "Placeholder");
            Stretch(hint.rectTransform);
            var text = Text(area, "", fontSize, TextDark, TextAlignmentOptions.Left, "Text");
            Stretch(text.rectTransform);
            var field = image.gameObject.AddComponent<TMP_InputField>();
            field.targetGraphic = image;
            field.textViewport = area;
            field.textComponent = text;
            field.placeholder = hint;
            field.characterLimit = characterLimit;
            return field;
        }

        /// <summary>A 0..1 slider: a cream track, a blue fill and a round white handle.</summary>
        public static Slider Slider(Transform parent, float value, Action<float> onChanged,
            float width, float height, string name)
        {
            var root = Rect(name, parent);
            Size(root, width, height);
            float track = height * 0.36f;
            Stretch(Panel(root, CreamDark, 10, 2f, false, "Background").rectTransform, 0f, track, 0f, track);
            var fillArea = Stretch(Rect("Fill Area", root), height * 0.5f, track, height * 0.5f, track);
            var fill = Panel(fillArea, Blue, 10, 0f, false, "Fill");
            fill.raycastTarget = false;
            Stretch(fill.rectTransform, -height * 0.5f, 0f, 0f, 0f);
            var handleArea = Stretch(Rect("Handle Slide Area", root), height * 0.5f, 0f, height * 0.5f, 0f);
            var handle = Fill(handleArea, Color.white, "Handle");
            handle.sprite = CircleSprite();
            handle.raycastTarget = true;
            HudStyle.AddOutline(handle, Ink, 2f);
            handle.rectTransform.sizeDelta = new Vector2(height, 0f);
            var slider = root.gameObject.AddComponent<Slider>();
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.SetValueWithoutNotify(value);
            slider.onValueChanged.AddListener(v => onChanged?.Invoke(v));
            return slider;
        }

        /// <summary>
        /// A row of buttons of which one is picked (see Segmented); starts on selected without
        /// raising onSelect.
        /// </summary>
        public static Segmented Segmented(Transform parent, string[] labels, int selected, Action<int> onSelect,
            float width, float height, float fontSize, string name)
        {
            const float gap = 8f;
            var row = Rect(name, parent);
            HBox(row, gap);
            Size(row, labels.Length * width + (labels.Length - 1) * gap, height);
            var seg = row.gameObject.AddComponent<Segmented>();
            for (int i = 0; i < labels.Length; i++)
            {
                int index = i;
                seg.Buttons.Add(Button(row, labels[i], Grey, GreyDark, () => seg.Select(index, true),
                    width, height, fontSize, labels[i]));
            }
            seg.OnSelect = onSelect;
            seg.Select(selected, false);
            return seg;
        }

        public static void SetButtonLabel(Button button, string label)
        {
            var text = button.GetComponentInChildren<TMP_Text>(true);
            if (text != null && text.text != label) text.text = label;
        }

        public static void SetButtonColors(Button button, Color color, Color dark)
        {
            var image = button.GetComponent<Image>();
            if (image != null) image.color = color;
            var rim = button.GetComponent<Outline>();
            if (rim != null) rim.effectColor = dark;
        }

        /// <summary>
        /// A white rounded square for sliced images: radius px corners, or only a ring of that
        /// width when ring is above 0.
        /// </summary>
        public static Sprite RoundedSprite(int radius, int ring = 0)
        {
            radius = Mathf.Max(1, radius);
            int key = radius * 1000 + ring;
            if (s_Sprites.TryGetValue(key, out var sprite) && sprite != null) return sprite;
            sprite = MakeSprite(radius * 2 + 2, radius, ring);
            s_Sprites[key] = sprite;
            return sprite;
        }

        /// <summary>A white disc (sliceable at its middle, so it stretches into a pill).</summary>
        public static Sprite CircleSprite()
        {
            if (s_Circle == null) s_Circle = MakeSprite(64, 32, 0);
            return s_Circle;
        }

        static Sprite MakeSprite(int size, int radius, int ring)
        {
            var tex = new Texture2D(size, size);
            var pixels = new Color[size * size];
            float inner = size - radius; // the corner circles' centres are at radius and size - radius
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distance past the rounded edge, measured from the nearest corner centre.
                    float cx = Mathf.Clamp(x + 0.5f, radius, inner), cy = Mathf.Clamp(y + 0.5f, radius, inner);
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
                    float a = Mathf.Clamp01(radius - d + 0.5f);
                    if (ring > 0) a *= Mathf.Clamp01(d - (radius - ring) + 0.5f);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            float b = radius;
            return Sprite.Create(tex, new UnityEngine.Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(b, b, b, b));
        }

        public static void ClearSelection()
        {
            var es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(null);
        }

        /// <summary>True while a text field has the keyboard (typing must not drive the tank).</summary>
        public static bool AnyInputFocused()
        {
            var es = EventSystem.current;
            var go = es != null ? es.currentSelectedGameObject : null;
            if (go == null) return false;
            var field = go.GetComponent<TMP_InputField>();
            return field != null && field.isFocused;
        }
    }
}
