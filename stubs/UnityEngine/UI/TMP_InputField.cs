// Stand-in for TextMeshPro's input field (no Unity here): focus through the event system's selection, typing
// from Input.inputString (validated, limited), Backspace/Delete/arrows, Enter submits, Escape cancels.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        string m_Text = "";
        string m_OriginalText = "";
        bool m_Focused;
        int m_Anchor, m_Caret;
        TMP_Text m_TextComponent;
        Graphic m_Placeholder;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public OnValidateInput onValidateInput { get; set; }
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public int characterLimit { get; set; }
        /// <summary>
        /// In TMP, setting the content type also sets characterValidation, for example Integer for
        /// IntegerNumber; here contentType only decides whether Password and Pin text is masked
        /// with asterisks.
        /// </summary>
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public bool readOnly { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool isFocused => m_Focused;

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        public int caretPosition { get => m_Caret; set => selectionAnchorPosition = selectionFocusPosition = value; }
        public int selectionAnchorPosition { get => m_Anchor; set => m_Anchor = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionFocusPosition { get => m_Caret; set => m_Caret = Mathf.Clamp(value, 0, m_Text.Length); }

        void SetText(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            m_Anchor = Mathf.Min(m_Anchor, value.Length);
            m_Caret = Mathf.Min(m_Caret, value.Length);
            UpdateLabel();
            if (notify) onValueChanged.Invoke(m_Text);
        }

        void UpdateLabel()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        // Focus now; selects everything when onFocusSelectAll (TMP's default), otherwise puts the caret at the end.
        public void ActivateInputField()
        {
            // TMP's own ActivateInputField only flags the field and focuses it on its next
            // LateUpdate; in this stub isFocused is true as soon as this returns.
            if (m_Focused || !IsActive() || !IsInteractable()) return;
            m_Focused = true;
            m_OriginalText = m_Text;
            m_Anchor = onFocusSelectAll ? 0 : m_Text.Length;
            m_Caret = m_Text.Length;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_Focused) return;
            m_Focused = false;
            m_Anchor = m_Caret;
            onEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(m_Text);
        }

        // A press selects the field (which focuses it); a press on a focused field drops the selection, caret at the end.
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            bool hadFocus = m_Focused;
            var es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(gameObject, eventData);
            base.OnPointerDown(eventData);
            if (hadFocus) caretPosition = m_Text.Length;
        }

        protected override void OnDisable() { DeactivateInputField(); base.OnDisable(); }

        void Update()
        {
            if (!m_Focused || !IsInteractable()) return;
            string typed = Input.inputString ?? "";
            foreach (char c in typed)
            {
                if (c == '\b') Delete(-1);
                else if (c == '\n' || c == '\r')
                {
                    if (lineType == LineType.MultiLineNewline) Append('\n');
                    else { Finish(true); return; }
                }
                else if (c == (char)27) { Finish(false); return; }
                else if (!char.IsControl(c)) Append(c);
            }
            if (Input.GetKeyDown(KeyCode.Backspace) && typed.IndexOf('\b') < 0) Delete(-1);
            if (Input.GetKeyDown(KeyCode.Delete)) Delete(1);
            // Real TMP extends the selection with Shift plus the arrow keys and has select-all and
            // clipboard shortcuts; here an arrow key always collapses the selection, and no such
            // shortcuts exist.
            if (Input.GetKeyDown(KeyCode.LeftArrow)) caretPosition = m_Anchor != m_Caret ? Mathf.Min(m_Anchor, m_Caret) : m_Caret - 1;
            if (Input.GetKeyDown(KeyCode.RightArrow)) caretPosition = m_Anchor != m_Caret ? Mathf.Max(m_Anchor, m_Caret) : m_Caret + 1;
            if (Input.GetKeyDown(KeyCode.Home)) caretPosition = 0;
            if (Input.GetKeyDown(KeyCode.End)) caretPosition = m_Text.Length;
            bool enter = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            if (enter && typed.IndexOf('\n') < 0 && typed.IndexOf('\r') < 0)
            {
                if (lineType == LineType.MultiLineNewline) Append('\n');
                else { Finish(true); return; }
            }
            if (Input.GetKeyDown(KeyCode.Escape) && typed.IndexOf((char)27) < 0) Finish(false);
        }

        // Enter: edit ends (onEndEdit), the selection is released, then onSubmit - so a submit handler may refocus.
        // Escape: the text from before the edit comes back (restoreOriginalTextOnEscape), no submit.
        void Finish(bool submit)
        {
            if (!submit && restoreOriginalTextOnEscape) SetText(m_OriginalText, true);
            DeactivateInputField();
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject == gameObject && !es.alreadySelecting) es.SetSelectedGameObject(null);
            if (submit && !readOnly) onSubmit.Invoke(m_Text);
        }

        void Append(char c)
        {
            if (readOnly) return;
            int pos = Mathf.Min(m_Anchor, m_Caret);
            if (onValidateInput != null) c = onValidateInput(m_Text, pos, c);
            else if (characterValidation != CharacterValidation.None) c = Validate(pos, c);
            if (c == '\0') return;
            DeleteSelection();
            if (characterLimit > 0 && m_Text.Length >= characterLimit) return;
            SetText(m_Text.Insert(m_Caret, c.ToString()), true);
            caretPosition = m_Caret + 1;
        }

        /// <summary>
        /// TMP also checks Name and EmailAddress input and matches Regex patterns; in this stub
        /// those modes, like CustomValidator, let every character through unchanged.
        /// </summary>
        char Validate(int pos, char c)
        {
            switch (characterValidation)
            {
                case CharacterValidation.Digit: return char.IsDigit(c) ? c : '\0';
                case CharacterValidation.Integer: return char.IsDigit(c) || (c == '-' && pos == 0 && m_Text.IndexOf('-') < 0) ? c : '\0';
                case CharacterValidation.Decimal: return char.IsDigit(c) || (c == '-' && pos == 0) || (c == '.' && m_Text.IndexOf('.') < 0) ? c : '\0';
                case CharacterValidation.Alphanumeric: return char.IsLetterOrDigit(c) && c < 128 ? c : '\0';
                default: return c;
            }
        }

        bool DeleteSelection()
        {
            if (m_Anchor == m_Caret) return false;
            int from = Mathf.Min(m_Anchor, m_Caret), to = Mathf.Max(m_Anchor, m_Caret);
            m_Anchor = m_Caret = from;
            SetText(m_Text.Remove(from, to - from), true);
            return true;
        }

        // dir -1: Backspace (the character before the caret), +1: Delete (the one after).
        void Delete(int dir)
        {
            if (readOnly || DeleteSelection()) return;
            int at = dir < 0 ? m_Caret - 1 : m_Caret;
            if (at < 0 || at >= m_Text.Length) return;
            SetText(m_Text.Remove(at, 1), true);
            caretPosition = at;
        }
    }
}
