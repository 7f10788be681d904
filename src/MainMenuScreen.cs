/*
 * Builds and runs the game's front menu on its own canvas. It holds a left-side panel with the
 * title, an editable name, a colour grid beside a turning tank preview, the session buttons, a
 * practice bot stepper and a controls hint, plus an error banner at the top right. Create builds
 * the whole hierarchy once and leaves it hidden. Each frame, Update polls GameFlow.State and
 * Session to show or hide the root, lock input while connecting, enable the session buttons and
 * rescale the panel. Name, colour and bot changes are written back at once, re-read whenever the
 * menu reappears, and every failure reaches the player through ShowError's self-closing banner.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    /// The front door: title, tank card (name, colour, turning preview) and the
    /// HOST ONLINE / JOIN / PRACTICE choices.
    public sealed class MainMenuScreen : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key for the practice bot count, written on every stepper press and read
        /// back, clamped, in Build.
        /// </summary>
        const string PracticeBotsKey = "wtt.practicebots";
        const int MinPracticeBots = 1;
        const int MaxPracticeBots = 5;
        const int DefaultPracticeBots = 3;
        /// <summary>
        /// Caps the join code field's length and the length NormalizeCode produces; OnJoin still
        /// refuses codes shorter than 4 characters.
        /// </summary>
        const int JoinCodeLength = 6;
        const float PanelWidth = 800f;
        const float Margin = 28f;
        const float ButtonRowWidth = 620f;
        const float ErrorWidth = 680f;
        /// <summary>
        /// Seconds a banner stays open, counted in unscaled time so a zero time scale doesn't
        /// freeze the countdown.
        /// </summary>
        const float ErrorSeconds = 12f;
        /// <summary>
        /// Used when the measured minimum panel height comes back under 200, which FitPanel takes
        /// as a layout that wasn't ready.
        /// </summary>
        const float FallbackMinHeight = 990f;

        RectTransform m_CanvasRect;
        GameObject m_Root;
        CanvasGroup m_Group;
        RectTransform m_Panel;

        TMP_InputField m_NameInput;
        TMP_InputField m_CodeInput;
        ColorPickerGrid m_Colors;
        TankPreviewView m_Preview;
        TextMeshProUGUI m_ColorName;

        Button m_HostButton;
        Button m_JoinButton;
        Button m_PracticeButton;
        Button m_BotsMinus;
        Button m_BotsPlus;
        TextMeshProUGUI m_BotsLabel;
        Button m_VrButton;

        /// <summary>
        /// Error banner state: m_ErrorMessage is the text on show, compared against
        /// Session.LastError; m_ErrorShown is the 0..1 fade progress; m_ErrorOpen is the state the
        /// fade moves toward.
        /// </summary>
        RectTransform m_Error;
        CanvasGroup m_ErrorGroup;
        TextMeshProUGUI m_ErrorText;
        string m_ErrorMessage;
        float m_ErrorHideAt;
        float m_ErrorShown;
        bool m_ErrorOpen;

        int m_Color;
        int m_Bots = DefaultPracticeBots;
        bool m_Visible;
        /// <summary>
        /// Both start true to match the freshly built UI, so Tick only writes to the CanvasGroup or
        /// buttons when the polled state actually differs.
        /// </summary>
        bool m_Interactable = true;
        bool m_SessionButtons = true;
        /// <summary>
        /// Measured lazily on the first FitPanel call and kept afterwards; zero means not yet
        /// measured.
        /// </summary>
        float m_MinHeight;
        /// <summary>
        /// A size no rect can have, so the next FitPanel call always recomputes; SetVisible resets
        /// it to this for the same reason.
        /// </summary>
        Vector2 m_CanvasSize = new Vector2(-1f, -1f);
        /// <summary>
        /// Set only after Build returns. Update, OnVrChanged and OnSessionFailed all check it
        /// because OnEnable subscribes before any widget exists.
        /// </summary>
        bool m_Built;
        /// <summary>
        /// Limits Update's exception logging to the first failure so a broken frame doesn't flood
        /// the log every frame.
        /// </summary>
        bool m_LoggedError;

        internal static MainMenuScreen Create()
        {
            var canvas = UIKit.CreateCanvas("WeTank Main Menu", 20);
            try
            {
                // On an active GameObject, AddComponent runs OnEnable right away, so the
                // Session.Failed subscription exists before Build runs.
                var screen = canvas.gameObject.AddComponent<MainMenuScreen>();
                screen.Build(canvas);
                screen.m_Built = true;
                return screen;
            }
            catch (System.Exception)
            {
                // Destroying the canvas also removes the half-built component, whose OnDisable
                // drops the event subscription; the exception is then rethrown to the caller.
                Destroy(canvas.gameObject);
                throw;
            }
        }

        void Build(Canvas canvas)
        {
            m_CanvasRect = (RectTransform)canvas.transform;

            var root = UIKit.Stretch(UIKit.Rect("Root", canvas.transform));
            m_Root = root.gameObject;
            // Tick toggles this group's interactable and blocksRaycasts to freeze the whole menu
            // during Connecting.
            m_Group = m_Root.AddComponent<CanvasGroup>();

            // One tall panel on the left of the screen; FitPanel() shrinks
            // it uniformly when the window is shorter than it.
            m_Panel = UIKit.Panel(root, UIKit.Cream, 36, 6f, true, "Menu Panel").rectTransform;
            // The 1000 height is only a starting value; FitPanel overwrites size, scale and
            // position once the canvas size is known.
            UIKit.Place(m_Panel, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(Margin, 0f), new Vector2(PanelWidth, 1000f));
            UIKit.VBox(m_Panel, 10f, new RectOffset(28, 28, 20, 16),
                TextAnchor.UpperCenter, forceWidth: true);

            BuildHeader(m_Panel);
            BuildTankCard(m_Panel);
            MenuWidgets.Spacer(m_Panel, 1f);
            BuildButtons(m_Panel);
            MenuWidgets.Spacer(m_Panel, 1f);
            BuildFooter(m_Panel);
            BuildErrorBanner(root);

            // A stored value outside 1..5 is pulled into range, e.g. a stored 9 becomes 5 and a
            // stored 0 becomes 1.
            m_Bots = Mathf.Clamp(PlayerPrefs.GetInt(PracticeBotsKey, DefaultPracticeBots),
                MinPracticeBots, MaxPracticeBots);
            UpdateBotsLabel();
            m_Color = GameSettings.ColorIndex;
            ApplyColor(m_Color);
            // SetTextWithoutNotify fills the fields without running their change callbacks.
            m_NameInput.SetTextWithoutNotify(GameSettings.PlayerName);
            m_CodeInput.SetTextWithoutNotify(
                MenuWidgets.NormalizeCode(GameSettings.LastJoinCode, JoinCodeLength));

            // Starts hidden with m_Visible false, so the first Tick in MainMenu or Connecting
            // calls SetVisible(true), which re-reads the saved values.
            m_Root.SetActive(false);
            m_Visible = false;
        }

        static void BuildHeader(RectTransform parent)
        {
            var header = UIKit.Rect("Header", parent);
            UIKit.VBox(header, -6f, null, TextAnchor.UpperCenter, true);
            var title = UIKit.Title(header, "WE TANK TOGETHER", 96f, UIKit.Yellow,
                TextAlignmentOptions.Center, 0.24f, "Title");
            // Auto-sizing lets the title shrink to as little as 60 when the header is too narrow
            // for 96.
            title.enableAutoSizing = true;
            title.fontSizeMin = 60f;
            title.fontSizeMax = 96f;
            UIKit.Size(title, preferredHeight: 98f);
            UIKit.Size(UIKit.Text(header, "Tank battles with friends", 30f,
                UIKit.GreyDark, TextAlignmentOptions.Center, "Subtitle"), preferredHeight: 34f);
        }

        void BuildTankCard(RectTransform parent)
        {
            var card = MenuWidgets.Card(parent, UIKit.CreamDark, 28, 0f, "Your Tank");
            var box = card.rectTransform;
            UIKit.VBox(box, 10f, new RectOffset(18, 18, 14, 16),
                TextAnchor.UpperCenter, forceWidth: true);

            // Name (editable).
            var nameRow = UIKit.Rect("Name Row", box);
            UIKit.HBox(nameRow, 14f, null, TextAnchor.MiddleLeft, false);
            UIKit.Size(nameRow, preferredHeight: 72f);
            UIKit.Size(MenuWidgets.Label(nameRow, "YOUR TANK", 40f, UIKit.TextDark,
                TextAlignmentOptions.Left, "Label"), 190f, 72f);
            m_NameInput = UIKit.Input(nameRow, "Your name", GameSettings.MaxNameLength, 504f, 72f, 36f, "Name Input");
            MenuWidgets.SetupNameInput(m_NameInput);
            // The name is committed only when editing ends, via OnNameEdited, not on every
            // keystroke.
            m_NameInput.onEndEdit.AddListener(OnNameEdited);

            // The showcase: turning preview next to the colour grid.
            var showcase = UIKit.Rect("Colour Row", box);
            UIKit.HBox(showcase, 16f, null, TextAnchor.MiddleLeft, false);
            UIKit.Size(showcase, preferredHeight: 234f);

            var previewImage = MenuWidgets.Card(showcase, UIKit.Cream, 24, 3f, "Preview Frame");
            UIKit.Size(previewImage, 340f, 234f);
            // The preview is created at the frame's size and then stretched to fill the frame
            // exactly.
            m_Preview = TankPreviewView.Create(previewImage.transform, 340f, 234f, "Tank Preview");
            UIKit.Stretch(m_Preview.transform as RectTransform);
            UIKit.Stretch(UIKit.Text(previewImage.transform, "drag to spin", 18f,
                UIKit.WithAlpha(UIKit.GreyDark, 0.8f), TextAlignmentOptions.Bottom,
                "Hint").rectTransform, 8f, 6f, 8f, 6f);

            var colours = UIKit.Rect("Colours", showcase);
            UIKit.VBox(colours, 10f, null, TextAnchor.MiddleCenter, false);
            UIKit.Size(colours, 352f, 234f);
            m_Colors = ColorPickerGrid.Create(colours, 64f, 54f, 8f, 5, "Colour Grid");
            // A pick from the grid goes through OnColorPicked, which saves the index and refreshes
            // the preview and label.
            m_Colors.Picked = OnColorPicked;
            m_ColorName = UIKit.Title(colours, "", 40f, Color.white,
                TextAlignmentOptions.Center, 0.24f, "Colour Name");
            m_ColorName.characterSpacing = 6f;
            UIKit.Size(m_ColorName, 352f, 46f);
        }

        void BuildButtons(RectTransform parent)
        {
            var stack = UIKit.Rect("Buttons", parent);
            UIKit.VBox(stack, 10f, null, TextAnchor.UpperCenter, false);

            m_HostButton = UIKit.Button(stack, "HOST ONLINE", UIKit.Blue, UIKit.BlueDark,
                OnHost, ButtonRowWidth, 88f, 46f);

            var joinRow = Row(stack, "Join Row");
            m_CodeInput = UIKit.Input(joinRow, "JOIN CODE", JoinCodeLength,
                390f, 84f, 42f, "Join Code");
            // Each typed character passes through ValidateCodeChar before it reaches the field.
            m_CodeInput.onValidateInput = MenuWidgets.ValidateCodeChar;
            m_CodeInput.textComponent.alignment = TextAlignmentOptions.Center;
            m_CodeInput.textComponent.characterSpacing = 10f;
            if (m_CodeInput.placeholder is TMP_Text hint)
            {
                hint.alignment = TextAlignmentOptions.Center;
            }
            // Pressing Enter in the code field joins through OnCodeSubmitted, which adds an
            // interactable check.
            m_CodeInput.onSubmit.AddListener(OnCodeSubmitted);
            m_JoinButton = UIKit.Button(joinRow, "JOIN", UIKit.Yellow, UIKit.YellowDark,
                OnJoin, 216f, 88f, 46f);

            var practiceRow = Row(stack, "Practice Row");
            m_PracticeButton = UIKit.Button(practiceRow, "PRACTICE VS BOTS",
                UIKit.Green, UIKit.GreenDark, OnPractice, 374f, 88f, 40f);
            BuildBotsStepper(practiceRow, 232f);

            var extra = Row(stack, "Settings Row", 78f);
            // Three buttons share the row with two 14-unit gaps: (620 - 28) / 3 is about 197.3
            // each. Without VR, two buttons with one gap get (620 - 14) / 2 = 303 each.
            if (XrSession.Supported)
            {
                float w = (ButtonRowWidth - 28f) / 3f;
                UIKit.Button(extra, "SETTINGS", UIKit.Grey, UIKit.GreyDark, OnSettings,
                    w, 78f, 36f);
                m_VrButton = UIKit.Button(extra, "PLAY IN VR", UIKit.Blue, UIKit.BlueDark,
                    OnVr, w, 78f, 36f, "Play In VR");
                UIKit.Button(extra, "QUIT", UIKit.Red, UIKit.RedDark, OnQuit, w, 78f, 36f);
                XrSession.Changed += OnVrChanged;
            }
            else
            {
                float w = (ButtonRowWidth - 14f) / 2f;
                UIKit.Button(extra, "SETTINGS", UIKit.Grey, UIKit.GreyDark, OnSettings,
                    w, 78f, 40f);
                UIKit.Button(extra, "QUIT", UIKit.Red, UIKit.RedDark, OnQuit, w, 78f, 40f);
            }
        }

        /// <summary>
        /// Clears focus first so a keyboard submit can't press the button again, then toggles the
        /// XR session.
        /// </summary>
        static void OnVr()
        {
            UIKit.ClearSelection();
            if (XrSession.IsOn) XrSession.Stop();
            else XrSession.Start();
        }

        /// <summary>
        /// Relabels and recolours the VR button for Starting, On, and every other status; returns
        /// early when no VR button exists.
        /// </summary>
        void OnVrChanged()
        {
            if (m_VrButton == null) return;
            switch (XrSession.Current)
            {
                case XrSession.Status.Starting:
                    UIKit.SetButtonLabel(m_VrButton, "STARTING...");
                    UIKit.SetButtonColors(m_VrButton, UIKit.Yellow, UIKit.YellowDark);
                    break;
                case XrSession.Status.On:
                    UIKit.SetButtonLabel(m_VrButton, "EXIT VR");
                    UIKit.SetButtonColors(m_VrButton, UIKit.Yellow, UIKit.YellowDark);
                    break;
                default:
                    UIKit.SetButtonLabel(m_VrButton, "PLAY IN VR");
                    UIKit.SetButtonColors(m_VrButton, UIKit.Blue, UIKit.BlueDark);
                    // Show a failed VR attempt on the flat screen.
                    if (!string.IsNullOrEmpty(XrSession.LastError)
                        && m_Built && GameFlow.State == FlowState.MainMenu)
                    {
                        ShowError(XrSession.LastError);
                    }
                    break;
            }
        }

        /// <summary>
        /// Every button row is ButtonRowWidth wide, which keeps the rows aligned under the host
        /// button.
        /// </summary>
        static RectTransform Row(RectTransform parent, string name,
            float height = 88f)
        {
            var row = UIKit.Rect(name, parent);
            UIKit.HBox(row, 14f, null, TextAnchor.MiddleCenter, false);
            UIKit.Size(row, ButtonRowWidth, height);
            return row;
        }

        /// -/+ stepper for practice mode's bot count.
        void BuildBotsStepper(RectTransform parent, float width)
        {
            var card = MenuWidgets.Card(parent, UIKit.CreamDark, 22, 4f, "Bots Stepper");
            UIKit.Size(card, width, 84f);
            var box = card.rectTransform;
            UIKit.HBox(box, 6f, new RectOffset(12, 10, 8, 8),
                TextAnchor.MiddleCenter, false);
            UIKit.Size(MenuWidgets.Label(box, "BOTS", 28f, UIKit.TextDark,
                TextAlignmentOptions.Center, "Label"), 58f, 60f);
            // The lambdas pass -1 and +1; ChangeBots clamps the result, and UpdateBotsLabel
            // disables the button at each end of the range.
            m_BotsMinus = UIKit.Button(box, "-", UIKit.Grey, UIKit.GreyDark,
                () => ChangeBots(-1), 48f, 60f, 40f, "Fewer Bots");
            // The "3" is a placeholder; Build calls UpdateBotsLabel, which replaces it with the
            // loaded count.
            m_BotsLabel = UIKit.Title(box, "3", 44f, UIKit.Yellow,
                TextAlignmentOptions.Center, 0.25f, "Bot Count");
            UIKit.Size(m_BotsLabel, 36f, 60f);
            m_BotsPlus = UIKit.Button(box, "+", UIKit.Grey, UIKit.GreyDark,
                () => ChangeBots(1), 48f, 60f, 40f, "More Bots");
        }

        static void BuildFooter(RectTransform parent)
        {
            string sep = MenuWidgets.Separator;
            string controls = "WASD drive" + sep + "R / Click / Space fire" + sep
                + "Right click / E bomb" + sep + "Enter bird's-eye (3 s)\n"
                + "V change view" + sep + "Middle drag look" + sep + "M minimap"
                + sep + "F2 move HUD" + sep + "Esc menu";
            var controlsText = UIKit.Text(parent, controls, 19f, UIKit.GreyDark,
                TextAlignmentOptions.Center, "Controls Hint");
            // The negative line spacing packs the two lines of hints into the 46-unit preferred
            // height.
            controlsText.lineSpacing = -8f;
            UIKit.Size(controlsText, preferredHeight: 46f);
        }

        void BuildErrorBanner(RectTransform parent)
        {
            // Anchored to the top right corner and inset 40 units on each axis, outside the left
            // panel.
            m_Error = UIKit.Panel(parent, UIKit.Red, 26, 5f, true, "Error Banner").rectTransform;
            UIKit.Place(m_Error, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-40f, -40f), new Vector2(ErrorWidth, 96f));
            UIKit.HBox(m_Error, 16f, new RectOffset(18, 16, 16, 18),
                TextAnchor.MiddleLeft, false);
            // Vertical fitting lets the banner grow taller when a long message wraps.
            UIKit.FitContent(m_Error, vertical: true);

            // A round ! badge.
            var badge = UIKit.Fill(m_Error, Color.white, "Icon");
            badge.sprite = UIKit.CircleSprite();
            badge.type = Image.Type.Sliced;
            badge.raycastTarget = false;
            UIKit.Size(badge, 56f, 56f);
            var bang = UIKit.Title(badge.transform, "!", 44f, UIKit.Red,
                TextAlignmentOptions.Center, 0f, "Bang");
            UIKit.Stretch(bang.rectTransform, 0f, 2f, 0f, 0f);

            m_ErrorText = UIKit.Text(m_Error, "", 28f, Color.white,
                TextAlignmentOptions.Left, "Message");
            // Overflow mode lets the text draw past its rect instead of clipping; with vertical
            // fitting, the banner grows around it.
            m_ErrorText.overflowMode = TextOverflowModes.Overflow;
            UIKit.Size(m_ErrorText, flexibleWidth: 1f);

            var close = UIKit.Button(m_Error, "X", UIKit.RedDark, UIKit.Ink,
                OnDismissError, 56f, 60f, 34f, "Dismiss");
            // Zero flexible width on the close button leaves all spare width to the message, which
            // has flexibleWidth 1.
            close.GetComponent<LayoutElement>().flexibleWidth = 0f;

            // The CanvasGroup drives the fade's alpha. The banner starts inactive until ShowError
            // switches it on.
            m_ErrorGroup = m_Error.gameObject.AddComponent<CanvasGroup>();
            m_Error.gameObject.SetActive(false);
        }

        /// <summary>
        /// The subscription follows the component's enabled state and is removed in OnDisable.
        /// </summary>
        void OnEnable()
        {
            Session.Failed += OnSessionFailed;
        }

        void OnDisable()
        {
            Session.Failed -= OnSessionFailed;
        }

        void Update()
        {
            if (!m_Built) return;
            try
            {
                // Tick does all per-frame work; the try block keeps one failure from repeating
                // unreported each frame.
                Tick();
            }
            catch (System.Exception e)
            {
                // An exception out of Update() kills the frame loop; contain it
                // so the menu degrades instead of freezing.
                if (!m_LoggedError)
                {
                    m_LoggedError = true;
                    Debug.LogError("[WeTank] Main menu update failed: " + e);
                }
            }
        }

        /// <summary>
        /// Runs in order: visibility, input lock, session buttons, panel fit, then banner
        /// animation. The later steps are skipped entirely while hidden.
        /// </summary>
        void Tick()
        {
            FlowState flow = GameFlow.State;
            // The menu stays visible behind the connecting overlay during Connecting, but only
            // MainMenu makes it interactive.
            bool show = flow == FlowState.MainMenu || flow == FlowState.Connecting;
            if (show != m_Visible) SetVisible(show);
            if (!show) return;

            bool live = flow == FlowState.MainMenu;
            if (live != m_Interactable)
            {
                m_Interactable = live;
                m_Group.interactable = live;
                m_Group.blocksRaycasts = live;
                if (!live)
                {
                    // While connecting: clear stale error text and the
                    // keyboard selection.
                    HideError(true);
                    UIKit.ClearSelection();
                }
            }

            // The session buttons stay disabled until a new session can start.
            bool canStart = Session.CanStartNewSession;
            // Cached so the three buttons are only touched when CanStartNewSession flips.
            if (canStart != m_SessionButtons)
            {
                m_SessionButtons = canStart;
                m_HostButton.interactable = canStart;
                m_JoinButton.interactable = canStart;
                m_PracticeButton.interactable = canStart;
            }

            // Cheap each frame: FitPanel returns at once unless the canvas size changed.
            FitPanel();
            UpdateErrorBanner();
        }

        void SetVisible(bool visible)
        {
            m_Visible = visible;
            if (!visible)
            {
                m_Root.SetActive(false);
                return;
            }
            m_Root.SetActive(true);
            // Forces FitPanel to recompute, since the window may have resized while the root was
            // inactive.
            m_CanvasSize = new Vector2(-1f, -1f);
            // Re-read the persisted values on every re-entry.
            if (!m_NameInput.isFocused) m_NameInput.SetTextWithoutNotify(GameSettings.PlayerName);
            m_Color = GameSettings.ColorIndex;
            ApplyColor(m_Color);
            // The join code is refilled from settings only when the field is empty, so a typed
            // code survives.
            if (string.IsNullOrEmpty(m_CodeInput.text))
            {
                m_CodeInput.SetTextWithoutNotify(
                    MenuWidgets.NormalizeCode(GameSettings.LastJoinCode, JoinCodeLength));
            }
            string fail = Session.LastError;
            // Surfaces a session error raised while the menu was hidden, without re-showing one
            // already on the banner.
            if (!string.IsNullOrEmpty(fail) && fail != m_ErrorMessage) ShowError(fail);
        }

        /// Sizes the panel to the window: as tall as the whole screen when
        /// there's room, shrunk uniformly when the window is too short or
        /// too narrow for it.
        void FitPanel()
        {
            Vector2 size = m_CanvasRect.rect.size;
            if (size == m_CanvasSize) return;
            m_CanvasSize = size;

            // The forced rebuild makes the layout report up-to-date sizes before the minimum
            // height is measured.
            if (m_MinHeight <= 0f)
            {
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(m_Panel);
                m_MinHeight = LayoutUtility.GetMinHeight(m_Panel);
                if (m_MinHeight < 200f) m_MinHeight = FallbackMinHeight;
            }

            // Example with a measured minimum of 990: at 1280x720, availableH = 720 - 56 = 664 and
            // availableW = 793.6 - 28 = 765.6. Scale is min(1, 0.671, 0.957) = 0.671. At 1920x1080
            // both ratios exceed 1, so scale stays 1.
            float availableH = Mathf.Max(200f, size.y - 2f * Margin);
            float availableW = Mathf.Max(200f, size.x * 0.62f - Margin);
            float scale = Mathf.Min(1f, availableH / m_MinHeight, availableW / PanelWidth);
            m_Panel.localScale = new Vector3(scale, scale, 1f);
            // Dividing by the scale makes the scaled panel fill exactly availableH: 664 / 0.671
            // gives 990 units, which display as 664.
            m_Panel.sizeDelta = new Vector2(PanelWidth, availableH / scale);
            m_Panel.anchoredPosition = new Vector2(Margin, 0f);
        }

        /// <summary>
        /// The text is sanitized; if nothing is left, the field reverts to the stored name without
        /// saving. Either way the field then shows the value in effect.
        /// </summary>
        void OnNameEdited(string text)
        {
            string name = GameSettings.SanitizeName(text);
            if (string.IsNullOrEmpty(name)) name = GameSettings.PlayerName;
            else
            {
                GameSettings.PlayerName = name;
                GameSettings.Save();
            }
            m_NameInput.SetTextWithoutNotify(name);
        }

        void OnColorPicked(int index)
        {
            // The index is clamped through Palette before it is saved, so the stored colour is one
            // Palette.Clamp accepts.
            m_Color = Palette.Clamp(index);
            GameSettings.ColorIndex = m_Color;
            GameSettings.Save();
            ApplyColor(m_Color);
        }

        /// <summary>
        /// Keeps the grid selection, the preview tank, and the upper-cased name label and its tint
        /// in step with one index.
        /// </summary>
        void ApplyColor(int index)
        {
            m_Colors.SetSelected(index);
            m_Preview.ColorIndex = index;
            m_ColorName.text = Palette.Name(index).ToUpperInvariant();
            m_ColorName.color = Palette.Get(index);
        }

        void OnHost()
        {
            UIKit.ClearSelection(); // don't let a stray focus press this again
            if (Session.CanStartNewSession) Session.HostOnline();
        }

        /// <summary>
        /// Also checks m_Interactable, because Enter in a focused field can still reach this while
        /// the menu is locked for connecting.
        /// </summary>
        void OnCodeSubmitted(string text)
        {
            if (m_Interactable && Session.CanStartNewSession) OnJoin();
        }

        /// <summary>
        /// The code is normalized and written back so the player sees what is sent. Under 4
        /// characters, the banner explains and focus returns to the field.
        /// </summary>
        void OnJoin()
        {
            UIKit.ClearSelection();
            if (!Session.CanStartNewSession) return;
            string code = MenuWidgets.NormalizeCode(m_CodeInput.text, JoinCodeLength);
            m_CodeInput.SetTextWithoutNotify(code);
            if (code.Length < 4)
            {
                ShowError("Type the join code the host sees in their lobby, then press JOIN.");
                m_CodeInput.Select();
                m_CodeInput.ActivateInputField();
                return;
            }
            Session.Join(code);
        }

        void OnPractice()
        {
            UIKit.ClearSelection();
            if (Session.CanStartNewSession) Session.HostPractice(m_Bots);
        }

        /// <summary>
        /// Clamped, so pressing + at 5 keeps 5. The new value goes straight to PlayerPrefs, and the
        /// label and button states refresh.
        /// </summary>
        void ChangeBots(int delta)
        {
            UIKit.ClearSelection();
            m_Bots = Mathf.Clamp(m_Bots + delta, MinPracticeBots, MaxPracticeBots);
            PlayerPrefs.SetInt(PracticeBotsKey, m_Bots);
            UpdateBotsLabel();
        }

        void UpdateBotsLabel()
        {
            m_BotsLabel.text = m_Bots.ToString();
            // Grey out the direction that would leave the allowed range.
            m_BotsMinus.interactable = m_Bots > MinPracticeBots;
            m_BotsPlus.interactable = m_Bots < MaxPracticeBots;
        }

        static void OnSettings()
        {
            UIKit.ClearSelection();
            SettingsPanel.Show();
        }

        /// <summary>
        /// Settings are saved before quitting.
        /// </summary>
        static void OnQuit()
        {
            Debug.Log("[WeTank] Quit from the main menu.");
            GameSettings.Save();
            Application.Quit();
        }

        void OnDismissError()
        {
            UIKit.ClearSelection();
            HideError(false);
        }

        /// <summary>
        /// The m_Built check covers events raised before Build finishes, since subscription happens
        /// in OnEnable during AddComponent.
        /// </summary>
        void OnSessionFailed(string message)
        {
            if (m_Built && !string.IsNullOrEmpty(message)) ShowError(message);
        }

        /// <summary>
        /// Each call restarts the countdown. The fade resets to zero only when the banner was
        /// inactive, so a new message on an open banner just swaps the text.
        /// </summary>
        void ShowError(string message)
        {
            m_ErrorMessage = message;
            m_ErrorText.text = message;
            m_ErrorHideAt = Time.unscaledTime + ErrorSeconds;
            m_ErrorOpen = true;
            if (!m_Error.gameObject.activeSelf)
            {
                m_ErrorShown = 0f;
                m_Error.gameObject.SetActive(true);
            }
            ApplyErrorAnimation();
            Debug.Log("[WeTank] Menu error: " + message);
        }

        /// <summary>
        /// Returns early when already closed and inactive. A non-immediate hide only clears
        /// m_ErrorOpen, leaving UpdateErrorBanner to fade the banner out and deactivate it.
        /// </summary>
        void HideError(bool immediate)
        {
            if (!m_ErrorOpen && !m_Error.gameObject.activeSelf) return;
            m_ErrorOpen = false;
            // Clearing the matching Session.LastError stops SetVisible from showing the same
            // dismissed error again on re-entry.
            if (m_ErrorMessage != null && Session.LastError == m_ErrorMessage) Session.LastError = null;
            m_ErrorMessage = null;
            if (immediate)
            {
                m_ErrorShown = 0f;
                m_Error.gameObject.SetActive(false);
            }
        }

        void UpdateErrorBanner()
        {
            if (!m_Error.gameObject.activeSelf) return;
            // Closes the banner once ErrorSeconds have passed since the last ShowError.
            if (m_ErrorOpen && Time.unscaledTime >= m_ErrorHideAt) HideError(false);

            float target = m_ErrorOpen ? 1f : 0f;
            if (m_ErrorShown != target)
            {
                // At 6 units per second, a full fade in or out takes about 0.17 seconds whatever
                // the frame rate.
                m_ErrorShown = Mathf.MoveTowards(m_ErrorShown, target, Time.unscaledDeltaTime * 6f);
                ApplyErrorAnimation();
            }
            // The banner is deactivated only after it has fully faded out.
            if (!m_ErrorOpen && m_ErrorShown <= 0f) m_Error.gameObject.SetActive(false);
        }

        void ApplyErrorAnimation()
        {
            float t = m_ErrorShown;
            // Ease-out curve: t = 0.5 gives eased 0.75 and scale 0.92 + 0.06 = 0.98, while alpha
            // stays linear at 0.5.
            float eased = 1f - (1f - t) * (1f - t);
            m_ErrorGroup.alpha = t;
            // A closing banner stops blocking clicks at once, before its fade ends.
            m_ErrorGroup.blocksRaycasts = m_ErrorOpen;
            float scale = 0.92f + 0.08f * eased;
            m_Error.localScale = new Vector3(scale, scale, 1f);
        }
    }
}
