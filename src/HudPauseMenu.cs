/*
 * Builds one pause menu onto its own canvas at sort order 40 and keeps it hidden. The static
 * Toggle, Hide and IsOpen work through the stored instance and do nothing before Create. Open
 * works only in a session; it sets UIState.PauseOpen, re-syncs the view selector and the button
 * states, and frees the cursor. While open, Update rechecks the minimap label, End Match
 * visibility and the HUD button each frame, and shrinks the card to fit. The menu closes itself
 * when the session ends. Its buttons call into the camera controller, minimap, HUD layout,
 * settings panel, match server, session and application quit.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>The in-match pause menu.</summary>
    public sealed class HudPauseMenu : MonoBehaviour
    {
        const float PanelWidth = 640f;
        const float ButtonWidth = 420f;
        const float ButtonHeight = 70f;
        const float ButtonFont = 36f;

        /// <summary>
        /// The instance that the static accessors act on. OnDestroy clears it only if it still
        /// points at the instance being destroyed.
        /// </summary>
        static HudPauseMenu s_Instance;

        RectTransform m_Root;
        Segmented m_ViewSelector;
        /// <summary>Mini-map toggle - in the pause menu, not the settings panel: it's an in-game thing.</summary>
        Button m_MinimapButton;
        GameObject m_EndMatch;
        Button m_HudButton;
        /// <summary>
        /// The VR state the HUD button was last labelled for. It starts false to match the button's
        /// initial "MOVE HUD" label, so no relabel happens on the desktop.
        /// </summary>
        bool m_ShownVr;
        RectTransform m_Panel;
        /// <summary>
        /// Open refuses to run until Build has finished.
        /// </summary>
        bool m_Built;
        bool m_Open;
        /// <summary>
        /// The minimap state last written to the button, so its label and colours are rewritten
        /// only when the real state changes.
        /// </summary>
        bool m_ShownMinimap;

        /// <summary>Camera views, in match order (single source of truth: CameraViews).</summary>
        internal static string[] ViewLabels => CameraViews.SelectableLabels;

        public static bool IsOpen => s_Instance != null && s_Instance.m_Open;

        public static HudPauseMenu Create()
        {
            var canvas = UIKit.CreateCanvas("WeTank Pause Menu", 40);
            var menu = canvas.gameObject.AddComponent<HudPauseMenu>();
            menu.Build(canvas);
            // The instance is published only after Build returns, so if Build throws, the static
            // calls stay no-ops.
            s_Instance = menu;
            return menu;
        }

        public static void Toggle()
        {
            if (s_Instance == null) return;
            if (s_Instance.m_Open) s_Instance.Close();
            else s_Instance.Open();
        }

        /// <summary>Closes the menu if it's open (scene changes, esc layering).</summary>
        public static void Hide()
        {
            if (s_Instance != null) s_Instance.Close();
        }

        void Build(Canvas canvas)
        {
            m_Root = UIKit.Stretch(UIKit.Rect("Pause Menu", canvas.transform), 0, 0, 0, 0);
            // A full-screen dim layer sits behind the card.
            UIKit.Stretch(UIKit.Fill(m_Root, UIKit.Dim, "Dim").rectTransform, 0, 0, 0, 0);

            var panel = UIKit.Panel(m_Root, UIKit.Cream, 32,
                5f, true, "Panel");
            var rt = panel.rectTransform;
            m_Panel = rt;
            // The width is fixed at PanelWidth. The height starts at 0 and is left to FitContent.
            UIKit.Place(rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(PanelWidth, 0));
            UIKit.VBox(rt, 12f, new RectOffset(40, 40, 26, 36));
            UIKit.FitContent(panel);

            UIKit.Title(rt, "PAUSED", 88, UIKit.Yellow, TextAlignmentOptions.Center, 0.25f, "Title");
            UIKit.Size(UIKit.Text(rt, "The game keeps running - it's multiplayer!", 22, UIKit.GreyDark,
                TextAlignmentOptions.Center, "Note"), 560, 30);

            UIKit.Button(rt, "RESUME", UIKit.Green, UIKit.GreenDark, Close, ButtonWidth, 84, 44);

            // Camera view picker.
            UIKit.Size(UIKit.Text(rt, "CAMERA VIEW  <color=#5E5E66><size=80%>"
                                      + "(bird's-eye: tap Enter or B, 3 s max)</size></color>",
                22, UIKit.GreyDark, TextAlignmentOptions.Center, "Camera Label"), 560, 30);
            // Segment indices follow ViewLabels order, which CurrentView and OnViewPicked both map
            // through CameraViews.
            m_ViewSelector = UIKit.Segmented(rt, ViewLabels, CurrentView(), OnViewPicked,
                150, 60, 26, "Camera View");

            // Mini-map on/off: a persistent preference (GameSettings.MinimapEnabled), synced to the HUD.
            m_MinimapButton = UIKit.Button(rt, "MINIMAP: ON", UIKit.Blue, UIKit.BlueDark,
                OnMinimapToggled, ButtonWidth, ButtonHeight, ButtonFont, "Minimap");
            // Flips to RECENTER VIEW in the headset.
            m_HudButton = UIKit.Button(rt, "MOVE HUD", UIKit.Blue, UIKit.BlueDark,
                OnMoveHud, ButtonWidth, ButtonHeight, ButtonFont, "Move HUD");
            UIKit.Button(rt, "SETTINGS", UIKit.Blue, UIKit.BlueDark, SettingsPanel.Show,
                ButtonWidth, ButtonHeight, ButtonFont, "Settings");
            m_EndMatch = UIKit.Button(rt, "END MATCH", UIKit.Yellow, UIKit.YellowDark, OnEndMatch,
                ButtonWidth, ButtonHeight, ButtonFont, "End Match").gameObject;
            UIKit.Button(rt, "LEAVE GAME", UIKit.Red, UIKit.RedDark, OnLeave,
                ButtonWidth, ButtonHeight, ButtonFont, "Leave");
            UIKit.Button(rt, "QUIT TO DESKTOP", UIKit.Grey, UIKit.GreyDark, OnQuit,
                ButtonWidth, ButtonHeight, ButtonFont, "Quit");

            // Seeded to the opposite of the real state so RefreshMinimap's change check passes.
            // That applies the true label and colour, even though the button was created as "ON".
            m_ShownMinimap = !Minimap.Visible;
            RefreshMinimap();

            m_Root.gameObject.SetActive(false);
            m_Built = true;
            // Both subscriptions are removed again in OnDestroy.
            GameFlow.Changed += OnFlowChanged;
            CameraController.ViewChanged += OnViewChanged;
        }

        void OnDestroy()
        {
            GameFlow.Changed -= OnFlowChanged;
            CameraController.ViewChanged -= OnViewChanged;
            // Only the current instance clears the static and the shared flag, so destroying an
            // older menu leaves a newer one working.
            if (s_Instance == this)
            {
                s_Instance = null;
                UIState.PauseOpen = false;
            }
        }

        void Open()
        {
            // Refuses outside a session, before Build has finished, or when already open.
            if (m_Open || !GameFlow.InSession || !m_Built) return;
            m_Open = true;
            UIState.PauseOpen = true;
            m_Root.gameObject.SetActive(true);
            // The selector is set from CurrentView on every open, not only through the ViewChanged
            // event.
            m_ViewSelector.Select(CurrentView(), false);
            RefreshMinimap();
            RefreshEndMatch();
            RefreshHudButton();
            UIKit.ClearSelection();
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
        }

        void Close()
        {
            if (!m_Open) return;
            m_Open = false;
            UIState.PauseOpen = false;
            if (m_Root != null)
            {
                HudStyle.ReleaseSelection(m_Root);
                m_Root.gameObject.SetActive(false);
            }
        }

        void Update()
        {
            if (!m_Open) return;
            // Ending the session while the menu is open closes it from here as well as from
            // OnFlowChanged.
            if (!GameFlow.InSession) { Close(); return; }
            RefreshMinimap();
            RefreshEndMatch();
            RefreshHudButton();
            FitToScreen();
        }

        /// <summary>
        /// Shrink the card uniformly when it's taller than the screen (a short window height, a big UI
        /// Scale). On screens it fits - the normal desktop and headset case - the scale stays exactly 1,
        /// so proportions are untouched. Pivot-centred, so it never slides off screen.
        /// </summary>
        void FitToScreen()
        {
            if (m_Panel == null || m_Root == null) return;
            const float margin = 20f;
            float height = m_Panel.rect.height;
            float available = m_Root.rect.height - margin * 2f;
            // For a card 1200 tall in a 1000 root, available is 960 and scale is 0.8. In a 500
            // root, 460/1200 ≈ 0.38, which is clamped up to 0.5. The height > 1 test avoids
            // dividing by a zero height before layout.
            float scale = height > available && height > 1f ? Mathf.Max(0.5f, available / height) : 1f;
            HudStyle.SetScale(m_Panel, scale);
        }

        /// <summary>The row flips between the desktop HUD editor and recentring the VR view.</summary>
        void RefreshHudButton()
        {
            if (m_HudButton == null) return;
            bool vr = XrRig.IsActive;
            // Hidden on the desktop between rounds (nothing to move); in the headset it recentres the
            // seated view, which is always meaningful.
            HudStyle.SetActive(m_HudButton.gameObject, vr || HudLayout.CanEdit);
            // The label is rewritten only when the VR state flips.
            if (vr == m_ShownVr) return;
            m_ShownVr = vr;
            UIKit.SetButtonLabel(m_HudButton, vr ? "RECENTER VIEW" : "MOVE HUD");
        }

        void OnMoveHud()
        {
            // In VR the button recentres and closes the menu. On the desktop it calls
            // HudLayout.Begin, which hides this menu itself.
            if (XrRig.IsActive)
            {
                XrRig.Recenter();
                Close();
                return;
            }
            HudLayout.Begin();
        }

        void RefreshMinimap()
        {
            bool visible = Minimap.Visible;
            // If the button is missing, the cache is left unchanged, so the update is retried on
            // the next call.
            if (visible == m_ShownMinimap || m_MinimapButton == null) return;
            m_ShownMinimap = visible;
            UIKit.SetButtonLabel(m_MinimapButton, visible ? "MINIMAP: ON" : "MINIMAP: OFF");
            UIKit.SetButtonColors(m_MinimapButton,
                visible ? UIKit.Blue : UIKit.Grey,
                visible ? UIKit.BlueDark : UIKit.GreyDark);
        }

        /// <summary>End Match is for the host mid-round: drop back to the lobby for everyone.</summary>
        void RefreshEndMatch()
        {
            // Shown only to the host outside the lobby. OnEndMatch checks the same condition again
            // on click.
            HudStyle.SetActive(m_EndMatch, Session.IsServer && MatchClient.Phase != MatchPhase.Lobby);
        }

        static int CurrentView()
        {
            var cam = CameraController.Instance;
            // With no camera controller, the saved camera setting is sanitized and used instead.
            CameraView view = cam != null ? cam.View : CameraViews.Sanitize(GameSettings.CameraView);
            // A view not in the selectable list gives a negative index, which is clamped to the
            // first segment.
            return Mathf.Max(0, CameraViews.IndexOf(view));
        }

        void OnFlowChanged()
        {
            // The exception is logged here so it does not escape into whatever raised
            // GameFlow.Changed.
            try { if (!GameFlow.InSession) Close(); }
            catch (Exception ex) { Debug.LogWarning("[WeTank] Pause menu flow change failed: " + ex); }
        }

        void OnViewChanged(CameraView view)
        {
            try
            {
                int index = CameraViews.IndexOf(view);
                // Selects only a known view that differs from the current segment.
                if (m_ViewSelector != null && index >= 0 && m_ViewSelector.Selected != index)
                    m_ViewSelector.Select(index, false);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[WeTank] Pause menu view sync failed: " + ex.Message);
            }
        }

        static void OnViewPicked(int index)
        {
            var cam = CameraController.Instance;
            if (cam != null) cam.SetView(CameraViews.AtIndex(index), false);
        }

        void OnMinimapToggled()
        {
            // Flips the live minimap state rather than the value the button shows.
            bool visible = !Minimap.Visible;
            Minimap.Visible = visible;               // live on this HUD instantly
            GameSettings.MinimapEnabled = visible;   // persisted; each HUD reads it when it's built
            RefreshMinimap();
        }

        void OnEndMatch()
        {
            // The host and phase are checked again in case they changed since the button was last
            // shown.
            if (Session.IsServer && MatchClient.Phase != MatchPhase.Lobby)
                MatchServer.HostReturnToLobby();
            Close();
        }

        void OnLeave()
        {
            Close();
            Session.Leave(null);
        }

        void OnQuit()
        {
            Debug.Log("[WeTank] Quit to desktop (pause menu).");
            // Settings are saved before quitting so changes made this session are kept.
            GameSettings.Save();
            Application.Quit();
        }
    }
}
