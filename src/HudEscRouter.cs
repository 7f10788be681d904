using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Esc during a match, whatever else is on screen: closes the top overlay (settings panel, layout bar)
    /// when one is open, otherwise toggles the pause menu. LateUpdate, so a canvas's own
    /// "close on esc" handling runs first and doesn't double-toggle in the same frame.
    /// </summary>
    public sealed class HudEscRouter : MonoBehaviour
    {
        /// <summary>
        /// An Esc that ends text entry would count as pause the next frame; a one-frame hold-off
        /// covers that.
        /// </summary>
        bool m_InputFocusedLastFrame;

        public static HudEscRouter Create()
        {
            var host = new GameObject("WeTank HUD Input");
            // The router outlives scene loads, so Esc and F2 keep working through scene changes.
            DontDestroyOnLoad(host);
            return host.AddComponent<HudEscRouter>();
        }

        void LateUpdate()
        {
            bool inputFocused = UIKit.AnyInputFocused();
            // F2 is ignored while typing or with settings open, so the layout bar never opens over
            // the settings panel.
            if (Input.GetKeyDown(KeyCode.F2) && !inputFocused && GameFlow.InSession
                && !SettingsPanel.IsOpen)
            {
                // F2 toggles HUD arrange mode.
                if (HudLayout.Editing) HudLayout.End();
                else HudLayout.Begin();
            }

            if (Input.GetKeyDown(KeyCode.Escape) && !inputFocused && !m_InputFocusedLastFrame)
            {
                // Priority runs settings, arrange mode, pause menu, then opening pause, so one Esc
                // closes only the top overlay.
                if (SettingsPanel.IsOpen) SettingsPanel.Hide();
                else if (HudLayout.Editing) HudLayout.End();   // leave arrange mode, HUD comes back
                else if (HudPauseMenu.IsOpen) HudPauseMenu.Hide();
                else if (GameFlow.InSession) HudPauseMenu.Toggle();
            }
            m_InputFocusedLastFrame = inputFocused;

            // Arrange mode only exists mid-match; losing the session closes it.
            if (HudLayout.Editing && !HudLayout.CanEdit) HudLayout.End();
        }

        /// <summary>True in a session during the countdown, play, or the round-over beat.</summary>
        internal static bool HudPhase()
        {
            var phase = MatchClient.Phase;
            return GameFlow.InSession &&
                   (phase == MatchPhase.Countdown || phase == MatchPhase.Playing || phase == MatchPhase.RoundOver);
        }
    }
}
