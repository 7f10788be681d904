using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using WeTank;
using Xunit;

namespace WeTank.Tests
{
    /// The in-match screens of issue 3: the pause menu, the HUD layout editor and the sound volumes,
    /// run in a practice match started by clicks.
    public class HudScreenTests
    {
        static void StartMatch()
        {
            Game.Reset();
            Game.Click("PRACTICE VS BOTS");
            Game.Until(() => Game.Shows("NOT READY"), 10, "the lobby");
            Game.Click("READY");
            // The 3 s countdown in tenths of a second: fewer frames, the same game time.
            for (int i = 0; i < 60 && MatchClient.Phase != MatchPhase.Playing; i++) EngineLoop.Step(0.1f);
            Assert.Equal(MatchPhase.Playing, MatchClient.Phase);
        }

        static bool HasButton(string label) => UnityEngine.Object.FindObjectsOfType<Button>()
            .Any(b => b.isActiveAndEnabled && b.GetComponentInChildren<TMPro.TMP_Text>()?.text == label);

        static HudPanel Panel(string id) => HudPanel.All.First(p => p.Id == id);

        /// A left-button drag through the EventSystem: press, move in steps, release.
        static void Drag(Vector2 from, Vector2 to)
        {
            Input.SetMousePosition(from);
            Game.Frames(1);
            Input.SetMouseButton(0, true);
            Game.Frames(1);
            for (int i = 1; i <= 6; i++)
            {
                Input.SetMousePosition(Vector2.Lerp(from, to, i / 6f));
                Game.Frames(1);
            }
            Input.SetMouseButton(0, false);
            Game.Frames(2);
        }

        static void Near(Vector2 want, Vector2 got, float slack = 1f) =>
            Assert.True((want - got).magnitude <= slack, $"want {want} got {got}");

        [Fact]
        public void PauseMenuButtons()
        {
            StartMatch();
            int kept = GameSettings.CameraView;
            Game.Key(KeyCode.V);   // the picker shows the view the match is in, not the saved one
            Game.Key(KeyCode.Escape);
            Assert.True(HudPauseMenu.IsOpen && Game.Shows("PAUSED"));
            var picker = UnityEngine.Object.FindObjectsOfType<Segmented>().Single(s => s.isActiveAndEnabled);
            Assert.Equal(CameraViews.IndexOf(CameraController.Instance.View), picker.Selected);
            Assert.NotEqual(CameraViews.Sanitize(kept), CameraController.Instance.View);
            Game.Click("ISO");
            Assert.Equal(CameraView.Isometric, CameraController.Instance.View);
            Assert.Equal(kept, GameSettings.CameraView);   // for this match only
            Game.Click("CHASE");
            Game.Click("MINIMAP: ON");
            Assert.True(HasButton("MINIMAP: OFF") && !Minimap.Visible && !GameSettings.MinimapEnabled);
            Game.Click("MINIMAP: OFF");
            Assert.True(Minimap.Visible && GameSettings.MinimapEnabled);
            Game.Click("SETTINGS");
            Assert.True(SettingsPanel.IsOpen);
            Game.Click("CLOSE");
            Assert.True(!SettingsPanel.IsOpen && HudPauseMenu.IsOpen);
            Game.Click("RESUME");
            Assert.False(HudPauseMenu.IsOpen);

            // END MATCH takes everyone back to the lobby; there the menu has neither it nor MOVE HUD.
            Game.Key(KeyCode.Escape);
            Assert.True(HasButton("END MATCH") && HasButton("MOVE HUD"));
            Game.Click("END MATCH");
            Assert.True(MatchClient.Phase == MatchPhase.Lobby && !HudPauseMenu.IsOpen);
            Game.Key(KeyCode.Escape);
            Assert.True(HudPauseMenu.IsOpen && HasButton("LEAVE GAME"));
            Assert.False(HasButton("END MATCH") || HasButton("MOVE HUD"));
            Game.Click("LEAVE GAME");
            Game.Until(() => Game.Shows("PRACTICE VS BOTS"), 5, "the main menu");
            Assert.True(GameFlow.State == FlowState.MainMenu && !HudPauseMenu.IsOpen);
            Game.Key(KeyCode.Escape);   // no match, no pause menu
            Assert.False(HudPauseMenu.IsOpen);
        }

        [Fact]
        public void QuitToDesktopSavesAndAsksToQuit()
        {
            StartMatch();
            Game.Key(KeyCode.Escape);
            int asked = 0;
            Func<bool> veto = () => { asked++; return false; };   // keeps the shared game running
            Application.wantsToQuit += veto;
            try
            {
                File.Delete(Game.PrefsFile);
                Game.Click("QUIT TO DESKTOP");
            }
            finally
            {
                Application.wantsToQuit -= veto;
                // Session's own handler took the vetoed quit for a real one; later failures must still show.
                typeof(Session).GetField("s_Quitting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            }
            Assert.Equal(1, asked);
            Assert.False(EngineLoop.QuitRequested);
            Assert.Contains("wtt.", File.ReadAllText(Game.PrefsFile));
        }

        [Fact]
        public void F2AndMoveHudShowTheHandlesAndEscClosesTheTopOverlay()
        {
            StartMatch();
            HudPanel map = Panel("minimap");
            Game.Key(KeyCode.M);   // a panel switched off is still shown to be arranged
            Assert.False(map.Canvas.enabled);
            Game.Key(KeyCode.F2);
            Assert.True(HudLayout.Editing && Game.Shows("MOVE THE HUD"));
            Assert.All(HudPanel.All, p =>
            {
                var handle = p.Frame.Find("Move Handle").GetComponent<Image>();
                Assert.True(p.Canvas.enabled && handle.isActiveAndEnabled, p.Id);
                Assert.Equal(UIKit.Yellow.r, handle.color.r, 3);
            });
            Game.Key(KeyCode.F2);
            Assert.False(HudLayout.Editing || map.Canvas.enabled);
            Assert.All(HudPanel.All, p => Assert.False(p.Frame.Find("Move Handle").gameObject.activeInHierarchy));
            Game.Key(KeyCode.M);
            Assert.True(map.Canvas.enabled);

            // Settings over the pause menu, then arrange mode (which hid the menu), then the menu.
            Game.Key(KeyCode.Escape);
            Game.Click("SETTINGS");
            Game.Key(KeyCode.Escape);
            Assert.True(!SettingsPanel.IsOpen && HudPauseMenu.IsOpen);
            Game.Click("MOVE HUD");
            Assert.True(HudLayout.Editing && !HudPauseMenu.IsOpen);
            Game.Key(KeyCode.Escape);
            Assert.True(!HudLayout.Editing && !HudPauseMenu.IsOpen);
            Game.Key(KeyCode.Escape);
            Assert.True(HudPauseMenu.IsOpen);
            Game.Key(KeyCode.Escape);
            Assert.False(HudPauseMenu.IsOpen);

            // The round ending closes arrange mode, and F2 does nothing in the lobby.
            Game.Key(KeyCode.F2);
            MatchServer.HostReturnToLobby();
            Game.Frames(2);
            Assert.False(HudLayout.Editing);
            Game.Key(KeyCode.F2);
            Assert.False(HudLayout.Editing);
        }

        [Fact]
        public void DraggedPanelsStayOnScreenAreSavedAndReset()
        {
            StartMatch();
            Game.Key(KeyCode.F2);
            HudPanel map = Panel("minimap"), scores = Panel("scores");
            Vector2 mapHome = Game.Centre(map.Frame), scoresHome = Game.Centre(scores.Frame);

            // The grabbed spot follows the pointer.
            Vector2 grab = mapHome + new Vector2(40f, -30f), to = grab + new Vector2(-900f, -400f);
            Drag(grab, to);
            Near(mapHome + (to - grab), Game.Centre(map.Frame));
            Drag(scoresHome, scoresHome + new Vector2(0f, -300f));
            Near(scoresHome + new Vector2(0f, -300f), Game.Centre(scores.Frame));

            // Dragged far past the corner, it stops at the screen's edge.
            Vector2 here = Game.Centre(map.Frame);
            Drag(here, here + new Vector2(3000f, 3000f));
            var corners = new Vector3[4];
            map.Frame.GetWorldCorners(corners);
            Near(new Vector2(Screen.width, Screen.height), corners[2]);

            // DONE saves it; a restart (prefs read back, the panel made again) puts it there again.
            Vector2 saved = Game.Centre(map.Frame);
            Game.Click("DONE");
            Assert.False(HudLayout.Editing);
            Assert.Contains("wtt.hud.minimap\t", File.ReadAllText(Game.PrefsFile));
            PlayerPrefs.FilePath = Game.PrefsFile;
            var again = HudPanel.Create("minimap", "Minimap", 10, Vector2.one, Vector2.one,
                new Vector2(-24f, -24f), map.Frame.rect.size, 36f, 14f, 1.5f);
            try { Near(saved, Game.Centre(again.Frame)); }
            finally { UnityEngine.Object.DestroyImmediate(again.gameObject); }

            // RESET puts every panel back and forgets the spots.
            Game.Key(KeyCode.F2);
            Game.Click("RESET");
            Near(mapHome, Game.Centre(map.Frame));
            Near(scoresHome, Game.Centre(scores.Frame));
            Assert.Equal("", PlayerPrefs.GetString("wtt.hud.minimap", ""));
            Game.Click("DONE");
            Assert.DoesNotContain("wtt.hud.", File.ReadAllText(Game.PrefsFile));
        }

        [Fact]
        public void SoundsPlayAtTheirVolumes()
        {
            float music = GameSettings.MusicVolume, sfx = GameSettings.SfxVolume;
            StartMatch();
            var loop = GameObject.Find("WeTank Music").GetComponents<AudioSource>().First(s => s.loop);
            Assert.True(loop.isPlaying);
            Assert.Equal(music, loop.volume, 3);

            Game.Key(KeyCode.Escape);
            Game.Click("SETTINGS");
            var sliders = UnityEngine.Object.FindObjectsOfType<Slider>();
            try
            {
                // A press on a slider's track sets the volume there; the loop follows at once,
                // and the click played on the sound slider's release is at the new volume.
                foreach (var slider in sliders.Where(s => s.isActiveAndEnabled))
                {
                    var rt = (RectTransform)slider.transform;
                    Game.ClickAt(Game.Centre(rt) - new Vector2(rt.rect.width * 0.3f, 0f));
                }
                Assert.True(GameSettings.MusicVolume < music - 0.1f && GameSettings.SfxVolume < sfx - 0.1f);
                Assert.Equal(GameSettings.MusicVolume, loop.volume, 3);
                var clicks = UnityEngine.Object.FindObjectsOfType<AudioSource>()
                    .Where(s => s.isPlaying && s.clip != null && s.clip.name == "UiClick").ToList();
                Assert.NotEmpty(clicks);
                Assert.All(clicks, s => Assert.Equal(GameSettings.SfxVolume, s.volume, 3));
            }
            finally
            {
                GameSettings.MusicVolume = music;
                GameSettings.SfxVolume = sfx;
                Music.SetVolume(music);
                Sfx.SetVolume(sfx);
                Game.Click("CLOSE");
            }
            Game.Reset();
            Assert.False(loop.isPlaying);   // silent in the menus
        }
    }
}
