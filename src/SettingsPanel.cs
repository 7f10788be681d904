/*
 * Builds the Settings dialog on its own canvas and keeps it hidden until Open is called. Open
 * copies the current values from GameSettings, Minimap, Screen and XrSession into the controls
 * without firing their callbacks, and sets UIState.SettingsOpen. Close clears that flag and saves
 * GameSettings. While the dialog is open, each control's callback writes its value to GameSettings
 * and applies it at once. GameFlow.Changed lets a dialog opened during a session close itself when
 * that session ends, and XrSession.Changed relabels the VR toggle. OnDestroy removes both
 * handlers.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace WeTank
{
    // The Settings dialog of the main and pause menus, centred on the full-screen canvas. Volume changes apply live
    // and are saved when the dialog closes. The minimap and fullscreen toggles apply straight away
    // too. Opening sets UIState.SettingsOpen, so the gameplay controls give way while the pointer
    // works the sliders.
    public sealed class SettingsPanelView : MonoBehaviour
    {
        /// <summary>
        /// Widths fit together: a 720 panel minus 40+40 padding leaves the 640 row, and label 250 +
        /// slider 270 + value 84 + two 16 gaps = 636.
        /// </summary>
        const float PanelWidth = 720f;
        const float RowWidth = 640f;
        const float LabelWidth = 250f;
        const float SliderWidth = 270f;

        /// <summary>
        /// Lazily filled cache of "0%".."100%", so dragging a slider reuses the strings instead of
        /// building a new one on each change.
        /// </summary>
        static readonly string[] s_Percent = new string[101];

        RectTransform m_Root;
        Slider m_Music;
        Slider m_Sfx;
        TextMeshProUGUI m_MusicValue;
        TextMeshProUGUI m_SfxValue;
        Segmented m_Camera;
        Button m_Minimap;
        Button m_Fullscreen;
        Button m_Vr;
        bool m_Built;
        bool m_Open;
        /// <summary>
        /// Whether Open was called while in a session; OnFlowChanged closes the dialog only in that
        /// case.
        /// </summary>
        bool m_OpenedInSession;
        /// <summary>
        /// The fullscreen state that was asked for, kept because Screen.fullScreen can lag behind a
        /// resolution change.
        /// </summary>
        bool m_FullscreenOn;
        /// <summary>
        /// The minimap state the toggle currently shows; RefreshMinimap redraws only when
        /// Minimap.Visible differs from it.
        /// </summary>
        bool m_ShownMinimap;

        internal static SettingsPanelView Create()
        {
            var canvas = UIKit.CreateCanvas("WeTank Settings", 41);
            var view = canvas.gameObject.AddComponent<SettingsPanelView>();
            view.Build(canvas);
            return view;
        }

        void Build(Canvas canvas)
        {
            m_Root = UIKit.Stretch(UIKit.Rect("Settings", canvas.transform));

            var dim = UIKit.Fill(m_Root, UIKit.Dim, "Dim");
            UIKit.Stretch(dim.rectTransform);

            var panel = UIKit.Panel(m_Root, UIKit.Cream, 32, 5f, true, "Panel");
            var panelRect = panel.rectTransform;
            // Height 0 because FitContent sizes the panel vertically to its rows.
            UIKit.Place(panelRect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(PanelWidth, 0f));
            UIKit.VBox(panelRect, 14f, new RectOffset(40, 40, 26, 36), TextAnchor.UpperCenter);
            UIKit.FitContent(panel, vertical: true);

            UIKit.Title(panelRect, "SETTINGS", 80, UIKit.Blue,
                TextAlignmentOptions.Center, 0.25f, "Title");

            var musicRow = Row(panelRect, "MUSIC");
            m_Music = UIKit.Slider(musicRow, GameSettings.MusicVolume, OnMusicChanged, SliderWidth, 44f, "Music Slider");
            m_MusicValue = ValueText(musicRow);

            var sfxRow = Row(panelRect, "SOUND EFFECTS");
            m_Sfx = UIKit.Slider(sfxRow, GameSettings.SfxVolume, OnSfxChanged, SliderWidth, 44f, "Sfx Slider");
            // The click plays on pointer-up, so the new effects volume is previewed once per drag
            // rather than on every value change.
            m_Sfx.gameObject.AddComponent<HudSliderRelease>().Released = OnSfxReleased;
            m_SfxValue = ValueText(sfxRow);

            UIKit.Size(UIKit.Text(panelRect, "DEFAULT CAMERA", 26, UIKit.TextDark,
                TextAlignmentOptions.Left, "Camera Label"), RowWidth, 36f);
            // The labels are shared with HudPauseMenu.
            m_Camera = UIKit.Segmented(panelRect, HudPauseMenu.ViewLabels, CameraSetting(),
                OnCameraPicked, 150f, 60f, 26f, "Default Camera");

            var minimapRow = Row(panelRect, "MINIMAP");
            m_Minimap = UIKit.Button(minimapRow, "ON", UIKit.Green, UIKit.GreenDark, OnMinimapToggled,
                180f, 62f, 32f, "Minimap Toggle");
            UIKit.Button(Row(panelRect, "HUD LAYOUT"), "RESET", UIKit.Grey, UIKit.GreyDark, HudLayout.ResetAll,
                180f, 62f, 32f, "HUD Reset");

            var fullscreenRow = Row(panelRect, "FULLSCREEN");
            m_Fullscreen = UIKit.Button(fullscreenRow, "ON", UIKit.Green, UIKit.GreenDark, OnFullscreenToggled,
                180f, 62f, 32f, "Fullscreen Toggle");

            // Without support m_Vr stays null, and RefreshVr and RefreshToggle return early on
            // null.
            if (XrSession.Supported)
            {
                var vrRow = Row(panelRect, "VR HEADSET");
                m_Vr = UIKit.Button(vrRow, "OFF", UIKit.Grey, UIKit.GreyDark, OnVrToggled,
                    180f, 62f, 32f, "VR Toggle");
                // OnDestroy removes this handler even when it was never added, which does nothing
                // for a C# event.
                XrSession.Changed += RefreshVr;
            }

            UIKit.Button(panelRect, "CLOSE", UIKit.Blue, UIKit.BlueDark, Close, 360f, 80f, 42f, "Close");

            // Fills the controls once at build time; Open syncs them again each time the dialog
            // opens.
            SyncFromSettings();
            m_Root.gameObject.SetActive(false);
            m_Built = true;
            // Subscribed only after m_Built is set, because Open refuses to run before then.
            GameFlow.Changed += OnFlowChanged;
        }

        void OnDestroy()
        {
            GameFlow.Changed -= OnFlowChanged;
            XrSession.Changed -= RefreshVr;
            // Clears the flag if the dialog is destroyed while open, so the gameplay controls are
            // not left held back.
            if (m_Open) UIState.SettingsOpen = false;
        }

        static RectTransform Row(RectTransform parent, string label)
        {
            var row = UIKit.Rect("Row " + label, parent);
            UIKit.HBox(row, 16f, childAlignment: TextAnchor.MiddleLeft);
            UIKit.Size(row, RowWidth, 64f);
            var labelText = UIKit.Text(row, label, 26, UIKit.TextDark, TextAlignmentOptions.Left, "Label");
            labelText.enableWordWrapping = false;
            UIKit.Size(labelText, LabelWidth, 50f);
            return row;
        }

        static TextMeshProUGUI ValueText(RectTransform row)
        {
            var text = UIKit.Title(row, "", 32, UIKit.TextDark,
                TextAlignmentOptions.Right, 0f, "Value");
            UIKit.Size(text, 84f, 50f);
            return text;
        }

        static string Percent(float value)
        {
            // Rounds then clamps: 0.456 becomes 45.6, which rounds to 46 and gives "46%"; values
            // below 0 or above 1 show 0% or 100%.
            int clamped = Mathf.Clamp(Mathf.RoundToInt(value * 100f), 0, 100);
            return s_Percent[clamped] ?? (s_Percent[clamped] = clamped + "%");
        }

        /// <summary>
        /// Gives the segment index of the stored default camera view.
        /// </summary>
        static int CameraSetting()
        {
            // Sanitize turns an unknown stored view into the default; the Max only guards the index.
            return Mathf.Max(0, CameraViews.IndexOf(CameraViews.Sanitize(GameSettings.CameraView)));
        }

        internal void Open()
        {
            if (!m_Built) return;
            // A repeat Open only sets the flag again; it does not re-sync the controls or touch
            // the cursor.
            if (!m_Open)
            {
                m_Open = true;
                m_OpenedInSession = GameFlow.InSession;
                SyncFromSettings();
                m_Root.gameObject.SetActive(true);
                UIKit.ClearSelection();
                // Unlocks and shows the cursor so the pointer can work the controls.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            UIState.SettingsOpen = true;
        }

        internal void Close()
        {
            // Cleared before the m_Open check, so even a Close on an already-closed dialog
            // releases the gameplay controls.
            UIState.SettingsOpen = false;
            if (!m_Open) return;
            m_Open = false;
            if (m_Root != null)
            {
                HudStyle.ReleaseSelection(m_Root);
                m_Root.gameObject.SetActive(false);
            }
            // Volume changes were applied live, so this is where they persist.
            GameSettings.Save();
        }

        void SyncFromSettings()
        {
            float music = GameSettings.MusicVolume;
            float sfx = GameSettings.SfxVolume;
            // WithoutNotify keeps the sync from running OnMusicChanged and OnSfxChanged, which
            // would write the values back and set the volumes again.
            m_Music.SetValueWithoutNotify(music);
            m_Sfx.SetValueWithoutNotify(sfx);
            m_MusicValue.text = Percent(music);
            m_SfxValue.text = Percent(sfx);
            m_Camera.Select(CameraSetting(), notify: false);
            // Seeded with the opposite value so that RefreshMinimap sees a difference and always
            // redraws the toggle.
            m_ShownMinimap = !Minimap.Visible;
            RefreshMinimap();
            m_FullscreenOn = Screen.fullScreen;
            RefreshToggle(m_Fullscreen, m_FullscreenOn);
            RefreshVr();
        }

        void RefreshVr()
        {
            if (m_Vr == null) return;
            // While the headset is starting, the toggle shows "..." in yellow instead of ON or
            // OFF.
            if (XrSession.Current == XrSession.Status.Starting)
            {
                UIKit.SetButtonLabel(m_Vr, "...");
                UIKit.SetButtonColors(m_Vr, UIKit.Yellow, UIKit.YellowDark);
                return;
            }
            RefreshToggle(m_Vr, XrSession.IsOn);
        }

        static void OnVrToggled()
        {
            if (XrSession.IsOn)
            {
                XrSession.Stop();
            }
            else if (GameFlow.InSession && MatchClient.Phase != MatchPhase.Lobby)
            {
                HudScreen.ShowLocalNotice("Turn VR on from the lobby or the main menu.");
            }
            else
            {
                XrSession.Start();
            }
        }

        void Update()
        {
            if (m_Open) RefreshMinimap(); // the minimap can be toggled from elsewhere
        }

        void OnFlowChanged()
        {
            // A failure inside Close is logged as a warning instead of escaping the
            // GameFlow.Changed raise.
            try
            {
                // Settings reached from a match's pause menu close themselves when the match ends
                // underneath them.
                if (m_Open && m_OpenedInSession && !GameFlow.InSession) Close();
            }
            catch (Exception e) { Debug.LogWarning("[WeTank] Settings panel flow change failed: " + e); }
        }

        void RefreshMinimap()
        {
            bool visible = Minimap.Visible;
            if (visible == m_ShownMinimap) return;
            m_ShownMinimap = visible;
            RefreshToggle(m_Minimap, visible);
        }

        static void RefreshToggle(Button button, bool on)
        {
            if (button == null) return;
            UIKit.SetButtonLabel(button, on ? "ON" : "OFF");
            UIKit.SetButtonColors(button, on ? UIKit.Green : UIKit.Grey, on ? UIKit.GreenDark : UIKit.GreyDark);
        }

        void OnMusicChanged(float value)
        {
            GameSettings.MusicVolume = value;
            Music.SetVolume(value);
            m_MusicValue.text = Percent(value);
        }

        void OnSfxChanged(float value)
        {
            GameSettings.SfxVolume = value;
            Sfx.SetVolume(value);
            m_SfxValue.text = Percent(value);
        }

        static void OnSfxReleased()
        {
            Sfx.Play(SfxId.UiClick);
        }

        static void OnCameraPicked(int index)
        {
            var view = CameraViews.AtIndex(index);
            GameSettings.CameraView = (int)view;
            CameraController camera = CameraController.Instance;
            // In the menus or the lobby only the saved default changes; the live camera takes the
            // new view only mid-match.
            if (camera != null && GameFlow.InSession && MatchClient.Phase != MatchPhase.Lobby)
            {
                camera.SetView(view); // and the camera takes it on the spot mid-match
            }
        }

        void OnMinimapToggled()
        {
            // Flips the live Minimap.Visible rather than m_ShownMinimap, because the minimap can
            // be toggled elsewhere.
            bool on = !Minimap.Visible;
            Minimap.Visible = on;
            GameSettings.MinimapEnabled = on;
            RefreshMinimap();
        }

        void OnFullscreenToggled()
        {
            bool on = !m_FullscreenOn; // track our own wish: Screen.fullScreen lags a resolution change
            m_FullscreenOn = on;
            RefreshToggle(m_Fullscreen, on);
            try
            {
                // With no main display or a zero size reported, the code falls back to flipping
                // Screen.fullScreen.
                int systemWidth = Display.main != null ? Display.main.systemWidth : 0;
                int systemHeight = Display.main != null ? Display.main.systemHeight : 0;
                if (systemWidth <= 0 || systemHeight <= 0)
                {
                    Screen.fullScreen = on;
                }
                else if (on)
                {
                    Screen.SetResolution(systemWidth, systemHeight, FullScreenMode.FullScreenWindow);
                }
                else
                {
                    // Windowed mode uses 75% of the display height and a 16:9 width capped at 90%
                    // of the display width: on 1920×1080 that gives a height of 810 and a width of
                    // min(1440, 1728) = 1440.
                    int windowHeight = Mathf.RoundToInt(systemHeight * 0.75f);
                    Screen.SetResolution(Mathf.Min(Mathf.RoundToInt(windowHeight * 16f / 9f),
                        Mathf.RoundToInt(systemWidth * 0.9f)), windowHeight, FullScreenMode.Windowed);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WeTank] Couldn't change fullscreen: " + e.Message);
                // If SetResolution throws, the plain fullscreen flag is set instead.
                Screen.fullScreen = on;
            }
        }
    }

    // Reports when the pointer is released over a slider, i.e. when a drag finishes.
    public sealed class HudSliderRelease : MonoBehaviour, IPointerUpHandler
    {
        /// <summary>
        /// Left null, a pointer-up does nothing; SettingsPanelView assigns it right after adding
        /// the component.
        /// </summary>
        public System.Action Released;

        public void OnPointerUp(PointerEventData eventData)
        {
            Released?.Invoke();
        }
    }
}
