/*
 * Runs a match-only HUD arrange mode. Begin sets the editing flag and UIState.HudLayoutOpen,
 * closes the pause menu, shows a centred instruction bar, puts every HudPanel into editing and
 * frees the cursor. End clears the flag, hides the bar, takes the panels out of editing and saves
 * the settings. The bar is built on the first Begin and then kept hidden between uses. Its DONE
 * button calls End, and its RESET button resets every panel's layout and saves. CanEdit limits
 * entry to a non-XR session during countdown or play.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    public static class HudLayout
    {
        static GameObject s_Bar;

        public static bool Editing { get; private set; }
        /// <summary>
        /// Leaves out the lobby and RoundOver phases and XR, so on the desktop arrange mode cannot
        /// start between rounds.
        /// </summary>
        public static bool CanEdit => GameFlow.InSession && !XrRig.IsActive
            && (MatchClient.Phase == MatchPhase.Countdown || MatchClient.Phase == MatchPhase.Playing);

        public static void Begin()
        {
            // Repeated Begin calls do nothing, and so do calls made while CanEdit is false.
            if (Editing || !CanEdit) return;
            Editing = true;
            UIState.HudLayoutOpen = true;
            // Begin is reached from the pause menu's MOVE HUD button, so that menu is closed
            // before the panels become draggable.
            HudPauseMenu.Hide();
            EnsureBar();
            // If EnsureBar failed, s_Bar is still null; arrange mode then goes ahead without the
            // bar.
            if (s_Bar != null) s_Bar.SetActive(true);
            foreach (var panel in HudPanel.All) panel.SetEditing(true);
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
        }

        public static void End()
        {
            // End can be reached from Esc, the DONE button and the CanEdit check, and only the
            // first call has any effect.
            if (!Editing) return;
            Editing = false;
            UIState.HudLayoutOpen = false;
            if (s_Bar != null)
            {
                HudStyle.ReleaseSelection(s_Bar.transform);
                s_Bar.SetActive(false);
            }
            foreach (var panel in HudPanel.All) panel.SetEditing(false);
            GameSettings.Save();
        }

        public static void ResetAll()
        {
            // Does not require Editing; in the code shown it is only reached from the bar's RESET
            // button.
            foreach (var panel in HudPanel.All) panel.ResetLayout();
            GameSettings.Save();
        }

        static void EnsureBar()
        {
            // The bar is built once and reused across Begin/End cycles.
            if (s_Bar != null) return;
            try
            {
                var canvas = UIKit.CreateCanvas("WeTank HUD Layout", 40);
                var holder = UIKit.Stretch(UIKit.Rect("Layout Bar", canvas.transform), 0, 0, 0, 0);
                // Centred bar with the shared panel surface - the edit indicator.
                var bar = UIKit.Panel(holder, UIKit.Cream, 28, 5f,
                    true, "Panel");
                bar.raycastTarget = false;
                UIKit.Place(bar.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(0, -40), new Vector2(640, 0));
                UIKit.VBox(bar.rectTransform, 10f, new RectOffset(30, 30, 20, 26));
                UIKit.FitContent(bar);

                // The bar and its text let pointer presses through; only the buttons catch them.
                UIKit.Title(bar.rectTransform, "MOVE THE HUD", 60, UIKit.Yellow, TMPro.TextAlignmentOptions.Center,
                    0.25f, "Title").raycastTarget = false;

                var help = UIKit.Text(bar.rectTransform,
                    "Drag the yellow panels anywhere on screen.\nIn VR: point at a panel and hold grip.",
                    24, UIKit.GreyDark, TMPro.TextAlignmentOptions.Center, "Help");
                help.raycastTarget = false;
                UIKit.Size(help, 580, 64);

                var buttons = UIKit.Rect("Buttons", bar.rectTransform);
                UIKit.HBox(buttons, 14f, null);
                UIKit.Size(buttons, 580, 76);
                UIKit.Button(buttons, "RESET", UIKit.Grey, UIKit.GreyDark, ResetAll, 240, 76, 38, "Reset");
                UIKit.Button(buttons, "DONE", UIKit.Green, UIKit.GreenDark, End, 240, 76, 38, "Done");

                // s_Bar is set only after every step has succeeded, so a build that throws leaves
                // it null and the next Begin tries again.
                s_Bar = holder.gameObject;
                s_Bar.SetActive(false);
            }
            catch (Exception ex)
            {
                Debug.LogError("[WeTank] Couldn't build the HUD layout bar: " + ex);
            }
        }
    }
}
