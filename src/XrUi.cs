/*
 * Moves the game's UIKit canvases into world space under the VR rig's UI anchor when VR starts,
 * and puts each one back when it ends. While converted, the canvases' original parent and scaler
 * state are kept in s_Converted so that ExitVr can restore them. EnterVr also routes the event
 * system's input module through XrPointerInput, so the controller laser and trigger stand in for
 * the mouse, and it creates XrKeyboard. That keyboard shows itself only while a TMP input field is
 * selected, and it writes straight into the field. ExitVr undoes these steps in reverse order, and
 * canvases created while the rig is active are converted through OnCanvasCreated. XrVisuals builds
 * collider-free primitive parts with Standard-shader materials.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeTank
{
    internal static class XrVisuals
    {
        /// <summary>
        /// The shader is looked up once on first use and then reused for every material.
        /// </summary>
        private static Shader s_Shader;

        /// <summary>
        /// Each call makes a new Material, and smoothness is applied only when the shader exposes
        /// _Glossiness.
        /// </summary>
        public static Material Material(Color color, float smoothness)
        {
            if (s_Shader == null) s_Shader = Shader.Find("Standard");
            var material = new Material(s_Shader) { color = color };
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smoothness);
            return material;
        }

        /// <summary>
        /// Creates a purely visual primitive: the collider is removed and shadows are turned off.
        /// Passing false to SetParent keeps the local values that are set next.
        /// </summary>
        public static GameObject Part(Transform parent, PrimitiveType type, Vector3 position,
            Quaternion rotation, Vector3 scale, Material material)
        {
            var obj = GameObject.CreatePrimitive(type);
            var collider = obj.GetComponent<Collider>();
            if (collider != null) Object.Destroy(collider);
            obj.transform.SetParent(parent, false);
            obj.transform.localPosition = position;
            obj.transform.localRotation = rotation;
            obj.transform.localScale = scale;
            var renderer = obj.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return obj;
        }
    }
    public static class XrUi
    {
        // A whole-screen canvas becomes 1.92 m wide: 1920 px * 1 mm.
        public const float ScreenMetersPerPixel = 0.001f;
        /// <summary>
        /// At 1920 by 1080 px and 0.001 m per px, the wall is 1.92 by 1.08 m, placed 2 m ahead of
        /// the anchor and 0.12 m below it.
        /// </summary>
        private const float ScreenDistance = 2.0f;
        private const float ScreenDrop = 0.12f;
        static readonly Vector2 s_ScreenSize = new Vector2(1920f, 1080f);

        /// <summary>
        /// Records just enough about a canvas to undo Convert.
        /// </summary>
        sealed class Saved
        {
            public Canvas Canvas;
            public Transform Parent;
            public bool ScalerEnabled;
        }

        /// <summary>
        /// Keyed by canvas, so Convert skips canvases that are already converted and ExitVr knows
        /// what to restore.
        /// </summary>
        static readonly Dictionary<Canvas, Saved> s_Converted = new Dictionary<Canvas, Saved>();
        static XrPointerInput s_Input;
        static BaseInputModule s_Module;

        // Moves the current canvases into world space, then builds the minimal virtual keyboard.
        internal static void EnterVr()
        {
            HudLayout.End();
            foreach (var canvas in UIKit.Canvases) Convert(canvas);

            // Falls back to a scene search when no event system is current. Without any event
            // system or input module, the pointer override is skipped.
            var system = EventSystem.current != null ? EventSystem.current : Object.FindObjectOfType<EventSystem>();
            if (system != null)
            {
                s_Module = system.GetComponent<BaseInputModule>();
                if (s_Module != null)
                {
                    // Reuses an existing XrPointerInput rather than adding a second one, then
                    // makes the module read its pointer from it.
                    s_Input = system.GetComponent<XrPointerInput>();
                    if (s_Input == null) s_Input = system.gameObject.AddComponent<XrPointerInput>();
                    s_Module.inputOverride = s_Input;
                }
            }
            XrKeyboard.Create();
        }

        internal static void ExitVr()
        {
            // Teardown runs in the reverse order of EnterVr, and the statics are nulled so a later
            // EnterVr starts fresh.
            XrKeyboard.Destroy();
            if (s_Module != null) s_Module.inputOverride = null;
            if (s_Input != null) Object.Destroy(s_Input);
            s_Module = null;
            s_Input = null;
            // Every saved canvas is restored, then the map is emptied so the same canvases can be
            // converted again next time.
            foreach (var saved in new List<Saved>(s_Converted.Values)) Restore(saved);
            s_Converted.Clear();
        }

        /// <summary>
        /// Canvases created outside VR stay in screen space until the next EnterVr.
        /// </summary>
        internal static void OnCanvasCreated(Canvas canvas)
        {
            if (XrRig.IsActive) Convert(canvas);
        }

        /// <summary>
        /// Returns without recording anything when the rig has no UI anchor, so a later call can
        /// still convert the canvas.
        /// </summary>
        static void Convert(Canvas canvas)
        {
            // Name tags are not converted.
            if (canvas == null || s_Converted.ContainsKey(canvas) || canvas.GetComponent<HudNameTags>() != null) return;
            var anchor = XrRig.UiAnchor;
            if (anchor == null) return;

            var saved = new Saved { Canvas = canvas, Parent = canvas.transform.parent };
            var scaler = canvas.GetComponent<CanvasScaler>();
            // The scaler's enabled flag is saved before it is turned off, and Restore sets it
            // back.
            if (scaler != null) { saved.ScalerEnabled = scaler.enabled; scaler.enabled = false; }
            s_Converted[canvas] = saved;

            canvas.renderMode = RenderMode.WorldSpace;
            canvas.worldCamera = XrRig.PointerCamera;
            var rect = (RectTransform)canvas.transform;
            // Passing false keeps the local values, which the code below overwrites.
            rect.SetParent(anchor, false);

            // A dialog remembers where it sits (HudPanel in VR mode); any other
            // canvas falls back to the screen wall.
            var panel = canvas.GetComponent<HudPanel>();
            // A HudPanel positions itself, so the screen-wall placement below is skipped for it.
            if (panel != null) { panel.EnterVr(); return; }
            // Center anchors and pivot plus a 1920 by 1080 size, scaled by 0.001, give a 1.92 m
            // wide panel centered on the anchor's forward axis.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = s_ScreenSize;
            rect.localPosition = new Vector3(0, -ScreenDrop, ScreenDistance);
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one * ScreenMetersPerPixel;
        }

        /// <summary>
        /// Returns early for a canvas destroyed while in VR. Otherwise it always switches to
        /// ScreenSpaceOverlay and resets scale and rotation.
        /// </summary>
        static void Restore(Saved saved)
        {
            var canvas = saved.Canvas;
            if (canvas == null) return;
            var rect = (RectTransform)canvas.transform;
            rect.SetParent(saved.Parent, false);
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.worldCamera = null;
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            var scaler = canvas.GetComponent<CanvasScaler>();
            if (scaler != null) scaler.enabled = saved.ScalerEnabled;
            var panel = canvas.GetComponent<HudPanel>();
            if (panel != null) panel.ExitVr();
        }
    }

    // Replaces the mouse as the UI pointer.
    public sealed class XrPointerInput : BaseInput
    {
        /// <summary>
        /// While the rig is inactive, the ordinary mouse position is used.
        /// </summary>
        public override Vector2 mousePosition => XrRig.IsActive ? XrRig.PointerScreenPosition : base.mousePosition;
        /// <summary>
        /// No scrolling or touch is reported, so the UI reads only the pointer and button 0.
        /// </summary>
        public override Vector2 mouseScrollDelta => Vector2.zero;
        public override bool mousePresent => true;
        public override bool touchSupported => false;
        public override int touchCount => 0;

        /// <summary>
        /// Only button 0 maps to the pointer hand's trigger; other buttons always read false.
        /// </summary>
        public override bool GetMouseButtonDown(int button)
        {
            return button == 0 && XrRig.IsActive && XrInput.TriggerDown(XrInput.PointerHand)
                   // The trigger press that brings the laser up doesn't count.
                   && !XrInput.PointerJustSwitched;
        }

        public override bool GetMouseButtonUp(int button)
        {
            return button == 0 && XrRig.IsActive && XrInput.TriggerUp(XrInput.PointerHand);
        }

        public override bool GetMouseButton(int button)
        {
            return button == 0 && XrRig.IsActive && XrInput.TriggerHeld(XrInput.PointerHand);
        }
    }
    // A keyboard that floats up near the player only while an input field has
    // focus. Edits go straight to the field, never through the event system.
    public sealed class XrKeyboard : MonoBehaviour
    {
        /// <summary>
        /// Splitting on '|' gives four rows of 10, 10, 9 and 7 keys.
        /// </summary>
        const string Rows = "1234567890|QWERTYUIOP|ASDFGHJKL|ZXCVBNM";
        /// <summary>
        /// Measured in canvas pixels. At the keyboard's 0.0008 scale, one key is about 6.7 cm wide.
        /// </summary>
        const float KeySize = 84f;
        const float Gap = 8f;

        /// <summary>
        /// There is a single keyboard instance; Create does nothing when one already exists.
        /// </summary>
        static XrKeyboard s_Instance;

        /// <summary>
        /// Starts true, so letters type in upper case until the shift key toggles it.
        /// </summary>
        bool m_Shift = true;
        RectTransform m_Panel;
        TMP_InputField m_Target;

        internal static void Create()
        {
            if (s_Instance != null) return;
            var canvas = UIKit.CreateCanvas("WeTank VR Keyboard", 49);
            s_Instance = canvas.gameObject.AddComponent<XrKeyboard>();
            s_Instance.Build(canvas);
        }

        internal static void Destroy()
        {
            if (s_Instance != null) { Object.Destroy(s_Instance.gameObject); s_Instance = null; }
        }

        void Build(Canvas canvas)
        {
            var rect = (RectTransform)canvas.transform;
            // 1100 by 480 px at 0.0008 is 0.88 by 0.384 m. It sits 1.25 m ahead and 0.62 m below
            // its parent's origin, tilted 28 degrees about x.
            rect.sizeDelta = new Vector2(1100f, 480f);
            rect.localPosition = new Vector3(0f, -0.62f, 1.25f);
            rect.localRotation = Quaternion.Euler(28f, 0f, 0f);
            rect.localScale = Vector3.one * 0.0008f;

            var backing = UIKit.Panel(rect, UIKit.Cream, 28, 5f, true, "Keyboard");
            m_Panel = backing.rectTransform;
            UIKit.Stretch(m_Panel, 0, 0, 0, 0);
            UIKit.VBox(m_Panel, Gap, new RectOffset(20, 20, 20, 20), TextAnchor.UpperCenter, false);

            foreach (var keys in Rows.Split('|'))
            {
                var row = UIKit.Rect("Row", m_Panel);
                UIKit.HBox(row, Gap, null, TextAnchor.MiddleCenter, false);
                // 1060 is the 1100 px panel width minus the 20 px padding on each side.
                UIKit.Size(row, 1060f, KeySize, -1f, -1f);
                foreach (var key in keys)
                {
                    // Each foreach iteration has its own key variable, so each button's lambda
                    // types its own character.
                    UIKit.Button(row, key.ToString(), UIKit.Blue, UIKit.BlueDark, () => Type(key),
                        KeySize, KeySize, 40f, "Key " + key);
                }
            }

            var last = UIKit.Rect("Row", m_Panel);
            UIKit.HBox(last, Gap, null, TextAnchor.MiddleCenter, false);
            UIKit.Size(last, 1060f, KeySize, -1f, -1f);
            UIKit.Button(last, "abc", UIKit.Grey, UIKit.GreyDark, () => m_Shift = !m_Shift, 150f, KeySize, 34f, "Shift");
            UIKit.Button(last, "SPACE", UIKit.Blue, UIKit.BlueDark, () => Type(' '), 380f, KeySize, 36f, "Space");
            UIKit.Button(last, "DEL", UIKit.Red, UIKit.RedDark, Backspace, 150f, KeySize, 36f, "Backspace");
            UIKit.Button(last, "DONE", UIKit.Green, UIKit.GreenDark, Done, 200f, KeySize, 38f, "Done");

            // Starts hidden, and Update shows it once an input field has focus.
            m_Panel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Chooses the target field every frame and shows the panel only while there is one.
        /// </summary>
        void Update()
        {
            var system = EventSystem.current;
            TMP_InputField input = null;
            if (system != null && system.currentSelectedGameObject != null)
            {
                input = system.currentSelectedGameObject.GetComponent<TMP_InputField>();
                // A click on one of the keys deselects the field an instant
                // before this handler runs: keep the last one targeted.
                if (input == null && m_Target != null
                    && system.currentSelectedGameObject.transform.IsChildOf(transform))
                    input = m_Target;
            }
            // A disabled or inactive field clears the target, which also hides the panel.
            if (input != null && !input.isActiveAndEnabled) input = null;
            m_Target = input;

            var show = input != null;
            // SetActive is called only when the visibility actually changes.
            if (m_Panel.gameObject.activeSelf != show) m_Panel.gameObject.SetActive(show);
        }

        /// <summary>
        /// Always appends at the end of the text and moves the caret there, whatever the caret
        /// position was. A field's validator may change the character or reject it by returning
        /// '\0'.
        /// </summary>
        void Type(char c)
        {
            var field = m_Target;
            if (field == null) return;
            if (char.IsLetter(c) && !m_Shift) c = char.ToLowerInvariant(c);
            var text = field.text ?? "";
            // With a limit of 12, a 12-character text ignores the key; a limit of 0 means no
            // limit.
            if (field.characterLimit > 0 && text.Length >= field.characterLimit) return;
            if (field.onValidateInput != null)
            {
                c = field.onValidateInput(text, text.Length, c);
                if (c == '\0') return;
            }
            field.text = text + c;
            field.caretPosition = field.text.Length;
            Commit(field);
        }

        /// <summary>
        /// Called after every keystroke, so onEndEdit listeners see each change as it happens. An
        /// exception thrown by a listener is logged as a warning instead of escaping the button
        /// callback.
        /// </summary>
        static void Commit(TMP_InputField field)
        {
            try { field.onEndEdit?.Invoke(field.text); }
            catch (System.Exception e) { Debug.LogWarning($"[WeTank] VR keyboard: {e.Message}"); }
        }

        /// <summary>
        /// Removes the last character regardless of the caret, and ignores an empty field.
        /// </summary>
        void Backspace()
        {
            var field = m_Target;
            if (field == null || string.IsNullOrEmpty(field.text)) return;
            field.text = field.text.Substring(0, field.text.Length - 1);
            field.caretPosition = field.text.Length;
            Commit(field);
        }

        /// <summary>
        /// The target is cleared first, and the selection is dropped at the end, so the next Update
        /// hides the panel. Done fires onEndEdit and then onSubmit.
        /// </summary>
        void Done()
        {
            var field = m_Target;
            m_Target = null;
            if (field != null)
            {
                field.onEndEdit?.Invoke(field.text);
                field.onSubmit?.Invoke(field.text);
            }
            var system = EventSystem.current;
            if (system != null) system.SetSelectedGameObject(null);
        }
    }
}
