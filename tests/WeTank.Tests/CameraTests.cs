/*
 * End-to-end checks of the camera views, the bird's-eye peek, the middle-mouse look and the
 * minimap, driven through clicks and simulated keys. The in-game tests begin through Practice or
 * Lobby, which call Game.Reset. They advance simulated time with Game.Seconds, Frames and Until,
 * then read the main camera's transform, the shown texts and the game's static state. Tests that
 * change the stored camera view or the minimap setting put them back in a finally block, so later
 * tests start from the usual values. The last test runs the example program as its own dotnet
 * process with -autopilot and checks the report it prints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using WeTank;
using Xunit;

namespace WeTank.Tests
{
    public class CameraTests
    {
        static CameraController Cam => CameraController.Instance;
        static TankActor Me => ActorRegistry.LocalPlayer;
        static Transform CamT => SceneRefs.MainCamera.transform;

        /// A practice match started by clicks, played until the round is live; unless told to keep it,
        /// the saved default camera is CHASE first.
        static void Practice(bool keepDefault = false)
        {
            Lobby(keepDefault);
            Game.Click("READY");
            Game.Until(() => MatchClient.Phase == MatchPhase.Playing && Me != null, 10f, "playing");
            Game.Seconds(1f);
        }

        static void Lobby(bool keepDefault = false)
        {
            Game.Reset();
            // The default is written before the menu click because a match starts in the stored
            // default view, as the settings test checks. keepDefault leaves a default that the
            // test stored itself.
            if (!keepDefault) GameSettings.CameraView = (int)CameraView.Chase;
            Game.Click("PRACTICE VS BOTS");
            // Waits up to 5 simulated seconds until the session is on, the phase is Lobby and
            // READY is on screen, so callers can click READY straight away.
            Game.Until(() => GameFlow.InSession && MatchClient.Phase == MatchPhase.Lobby && Game.Shows("READY"), 5f, "lobby");
        }

        static void Press(KeyCode key, bool down, float seconds)
        {
            // Holds or releases the key and then lets the given time pass, so the game sees the
            // new key state across those frames. Releases pass Game.Frame so that exactly one
            // frame sees them.
            Input.SetKey(key, down);
            Game.Seconds(seconds);
        }

        /// The labelled button under the named canvas (the pause menu and the settings share labels).
        static Button In(string canvas, string label) => GameObject.Find(canvas).GetComponentsInChildren<Button>()
            .Last(b => b.isActiveAndEnabled && b.GetComponentInChildren<TMP_Text>().text.Trim() == label);

        /// <summary>
        /// A tag counts only while its object is active and enabled, so a tag that is present but
        /// hidden reads as not shown.
        /// </summary>
        static bool NameTagShown(string name) => GameObject.Find("WeTank Name Tags").GetComponentsInChildren<TMP_Text>()
            .Any(t => t.isActiveAndEnabled && t.text == name);

        /// <summary>
        /// Single throws unless exactly one panel has the id minimap.
        /// </summary>
        static HudPanel MinimapPanel => HudPanel.All.Single(p => p.Id == "minimap");

        /// <summary>
        /// Only active and enabled icons count, so an icon that is present but hidden is left out.
        /// </summary>
        static List<Image> Icons(string name) => MinimapPanel.GetComponentsInChildren<Image>()
            .Where(i => i.isActiveAndEnabled && i.name == name).ToList();

        [Fact]
        public void VCyclesTheViewsAroundTheLocalTank()
        {
            Practice();
            Transform tank = Me.transform;
            Assert.True(Game.Shows("VIEW: CHASE"));
            // In the tank's local frame, chase puts the camera more than 5 units behind the tank
            // (z < -5) and more than 3 above it.
            Vector3 back = tank.InverseTransformPoint(CamT.position);
            Assert.True(back.z < -5f && back.y > 3f);

            Game.Key(KeyCode.V);
            Game.Seconds(1f);
            Assert.True(Game.Shows("VIEW: COCKPIT"));
            Assert.True(TankVisuals.TryGetCockpitEye(out Vector3 eye));
            // In cockpit view, the camera sits within 0.01 of the cockpit eye point, converted
            // from tank space to world space.
            Assert.True((CamT.position - tank.TransformPoint(eye)).magnitude < 0.01f);
            var head = tank.GetComponentsInChildren<Transform>().First(t => t.name == "Crew_Head").GetComponentInChildren<Renderer>();
            // The crew head must not block the cockpit picture: its renderer is either off or only
            // casts shadows.
            Assert.True(!head.enabled || head.shadowCastingMode == ShadowCastingMode.ShadowsOnly);
            Assert.False(NameTagShown(Me.DisplayName));

            Game.Key(KeyCode.V);
            Game.Seconds(1f);
            Assert.True(Game.Shows("VIEW: ISOMETRIC"));
            Vector3 d = CamT.position - tank.position;
            // Isometric view is more than 10 up and more than 5 off on both horizontal axes, which
            // places the camera diagonally above the tank.
            Assert.True(d.y > 10f && Mathf.Abs(d.x) > 5f && Mathf.Abs(d.z) > 5f);
            // Leaving cockpit view restores the head's full rendering and the player's own name
            // tag.
            Assert.True(head.enabled && head.shadowCastingMode == ShadowCastingMode.On);
            Assert.True(NameTagShown(Me.DisplayName));

            Game.Key(KeyCode.V);
            // The cycle wraps from isometric back to chase, and here the label is checked straight
            // after the key.
            Assert.True(Game.Shows("VIEW: CHASE"));
        }

        [Fact]
        public void PausePickerAndSettingsDefaultCameraChooseViews()
        {
            try
            {
                Practice();
                Game.Key(KeyCode.Escape);
                Game.Click(In("WeTank Pause Menu", "COCKPIT"));
                Assert.Equal(CameraView.Cockpit, Cam.View);
                Assert.Equal((int)CameraView.Chase, GameSettings.CameraView); // picked for this match only
                Game.Click(In("WeTank Pause Menu", "SETTINGS"));
                Game.Click(In("WeTank Settings", "ISO"));
                Assert.Equal((int)CameraView.Isometric, GameSettings.CameraView);
                // One Escape for each open menu, settings first and then pause.
                Game.Key(KeyCode.Escape);
                Game.Key(KeyCode.Escape);
                // Choosing ISO in the settings opened from the pause menu stores it as the
                // default, and the running match shows it once both menus close.
                Assert.True(Game.Shows("VIEW: ISOMETRIC"));

                // Set from the main menu's settings, the default is the view the next match starts in.
                Game.Reset();
                Game.Click("SETTINGS");
                Game.Click(In("WeTank Settings", "COCKPIT"));
                Game.Click(In("WeTank Settings", "CLOSE"));
                // Passing true keeps the Cockpit default stored just above instead of resetting it
                // to Chase.
                Practice(true);
                Assert.True(Game.Shows("VIEW: COCKPIT"));
                Game.Key(KeyCode.V);
                Assert.True(Game.Shows("VIEW: ISOMETRIC")); // for this match, the default stays
                Assert.Equal((int)CameraView.Cockpit, GameSettings.CameraView);
                GameSettings.CameraView = (int)CameraView.Follow; // a stored view no one may pick
                Practice(true);
                // The stored Follow is refused when the match starts, and the view falls back to
                // Chase.
                Assert.Equal(CameraView.Chase, Cam.View);
            }
            finally { GameSettings.CameraView = (int)CameraView.Chase; }
        }

        [Fact]
        public void BirdsEyePeekTapRechargeAndHold()
        {
            Practice();
            Game.Key(KeyCode.Return);
            Game.Frames(36);
            // frames starts from the frames already run since the tap and counts up until the peek
            // ends. The cap of 600 turns a peek that never ends into a failed range check instead
            // of an endless loop.
            int frames = 38;
            Assert.True(Game.Shows("VIEW: BIRD'S-EYE"));
            // The label shows the time left with one decimal, for example "BIRD'S-EYE 2.4s".
            Assert.Matches(new Regex(@"^BIRD'S-EYE [0-9]\.[0-9]s$"), Game.ShownText("BIRD'S-EYE ").text);
            // The whole arena fits the picture, seen from straight above.
            Rect a = SceneRefs.PlayArea;
            // A dot product above 0.999 puts the view within about 2.6 degrees of straight down.
            Assert.True(Vector3.Dot(CamT.forward, Vector3.down) > 0.999f);
            foreach (var c in new[] { a.min, a.max, new Vector2(a.xMin, a.yMax), new Vector2(a.xMax, a.yMin) })
            {
                // Each corner of the play area, at tank-root height, must lie in front of the
                // camera (z > 0) and inside the screen.
                Vector3 s = SceneRefs.MainCamera.WorldToScreenPoint(new Vector3(c.x, SceneRefs.TankRootY, c.y));
                Assert.True(s.z > 0f && s.x >= 0f && s.x <= Screen.width && s.y >= 0f && s.y <= Screen.height);
            }
            for (; Cam.BirdsEyeActive && frames < 600; frames++) Game.Frames(1);
            // frames * Game.Frame is the peek's length in seconds. If a frame were 1/60 s, 180
            // frames would give 3.0 s, inside 2.8 to 3.2.
            Assert.InRange(frames * Game.Frame, 2.8f, 3.2f); // a tap ends by itself

            Game.Key(KeyCode.Return); // the charge refills: ignored
            Assert.False(Cam.BirdsEyeActive);
            Assert.True(Game.Shows("RECHARGING"));
            // The tap's cooldown must end within 7 seconds.
            Game.Until(() => Game.Shows("BIRD'S-EYE READY"), 7f, "recharge");

            Press(KeyCode.B, true, 1f);
            // Holding B for a second keeps the peek running.
            Assert.True(Cam.BirdsEyeActive);
            Press(KeyCode.B, false, Game.Frame);
            Assert.False(Cam.BirdsEyeActive); // a held peek ends on release
            Game.Frames(2);
            // Two frames after the peek ends, the saved chase view is back.
            Assert.True(Game.Shows("VIEW: CHASE"));
        }

        [Fact]
        public void MiddleDragTurnsTheViewAndLetGoBringsItBack()
        {
            Practice();
            // The chase camera's look, in degrees to the right of the tank's heading.
            float Turned() => Mathf.DeltaAngle(Me.transform.eulerAngles.y, Quaternion.LookRotation(CamT.forward).eulerAngles.y);
            // Before any drag, the look lies within 10 degrees of the tank's heading.
            Assert.InRange(Turned(), -10f, 10f);
            Input.SetMousePosition(new Vector2(960f, 540f));
            Press(KeyCode.Mouse2, true, 0.2f);
            // With the middle button held, the mouse moves 300 pixels to the right.
            Input.SetMousePosition(new Vector2(1260f, 540f));
            Game.Seconds(1f);
            // After a second, that drag has turned the view between 75 and 105 degrees to the
            // right.
            Assert.InRange(Turned(), 75f, 105f);
            Press(KeyCode.Mouse2, false, 2f);
            // Two seconds after release, the look is back within 10 degrees of the heading.
            Assert.InRange(Turned(), -10f, 10f);
        }

        [Fact]
        public void PeekAndViewKeysHeldBackByMenusAndLobby()
        {
            Lobby();
            Game.Key(KeyCode.V);
            Game.Key(KeyCode.Return);
            // In the lobby, V and Return change nothing.
            Assert.Equal(CameraView.Chase, Cam.View); // not in the lobby
            Assert.False(Cam.BirdsEyeActive);

            Game.Click("READY");
            Game.Until(() => MatchClient.Phase == MatchPhase.Playing, 10f, "playing");
            // Remembers the minimap's state so the test can show that M behind the pause menu
            // leaves it alone.
            bool shown = Minimap.Visible;
            Game.Key(KeyCode.Escape);
            Game.Key(KeyCode.V);
            Game.Key(KeyCode.Return);
            Game.Key(KeyCode.M);
            Assert.Equal(CameraView.Chase, Cam.View); // the pause menu holds the keys back
            Assert.False(Cam.BirdsEyeActive);
            Assert.Equal(shown, Minimap.Visible);
            Game.Key(KeyCode.Escape);

            Game.Key(KeyCode.B);
            Game.Key(KeyCode.B); // a second press ends a running peek
            Assert.False(Cam.BirdsEyeActive);
            // A peek ended early still has to recharge before B works again.
            Game.Until(() => Cam.BirdsEyeReady, 7f, "recharge");
            Press(KeyCode.B, true, 0.5f);
            Game.Key(KeyCode.Escape);
            Press(KeyCode.B, false, Game.Frame); // a release behind the menu still ends the hold
            Assert.False(Cam.BirdsEyeActive);
            Game.Key(KeyCode.Escape);
        }

        [Fact]
        public void MToggleMinimapWithTanksAndBombsFollowedByMenus()
        {
            try
            {
                // As at a fresh start whose saved settings have the minimap off.
                typeof(Minimap).GetField("s_Visible", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                GameSettings.MinimapEnabled = false;
                Practice();
                // The minimap starts hidden because the saved setting is off.
                Assert.False(MinimapPanel.Canvas.enabled);

                Game.Key(KeyCode.M);
                Assert.True(MinimapPanel.Canvas.enabled);
                // M toggles the panel and also writes the saved setting.
                Assert.True(GameSettings.MinimapEnabled);
                var live = ActorRegistry.All.Where(t => t != null && t.Kind != TankKind.MenuBot && t.IsAlive).ToList();
                // One icon per live tank, with menu bots left out, coloured in the tank's palette
                // colour. Both sides are sorted by the colour's text form so the order of icons
                // does not matter.
                Assert.Equal(live.Select(t => Palette.Get(t.ColorIndex)).OrderBy(c => c.ToString()),
                    Icons("Tank Icon").Select(i => i.color).OrderBy(c => c.ToString()));
                var mine = Icons("Tank Icon").Single(i => i.rectTransform.sizeDelta.x > 25f).rectTransform; // the own, bigger dot
                Rect a = SceneRefs.PlayArea;
                Vector3 at = Me.transform.position;
                // The icon's anchor is the tank's position scaled into the play area. For example,
                // x = 25 in an area running from 0 to 100 gives 0.25; the test allows a gap of up
                // to 0.02.
                Assert.True((mine.anchorMin - new Vector2((at.x - a.xMin) / a.width, (at.z - a.yMin) / a.height)).magnitude < 0.02f);
                Game.Key(KeyCode.E);
                Game.Frames(2);
                var bombs = new List<Vector3>();
                BombSystem.Instance.GetLiveBombs(bombs);
                Assert.NotEmpty(bombs);
                // After E, at least one bomb is live two frames later, and each live bomb has
                // exactly one icon.
                Assert.Equal(bombs.Count, Icons("Bomb Icon").Count);

                Game.Key(KeyCode.Escape);
                Game.Click(In("WeTank Pause Menu", "MINIMAP: ON"));
                // The pause menu's button flips its own label.
                Assert.True(Game.Shows("MINIMAP: OFF"));
                Game.Click(In("WeTank Pause Menu", "SETTINGS"));
                var toggle = GameObject.Find("Minimap Toggle").GetComponent<Button>();
                // The settings toggle reflects the change made from the pause menu. Clicking it
                // turns the setting back on and updates the pause label too.
                Assert.Equal("OFF", toggle.GetComponentInChildren<TMP_Text>().text);
                Game.Click(toggle);
                Assert.True(Game.Shows("MINIMAP: ON"));
                Assert.True(GameSettings.MinimapEnabled);
                Game.Key(KeyCode.Escape);
                Game.Key(KeyCode.Escape);
                // Once both menus close, the panel follows the setting that was turned back on.
                Assert.True(MinimapPanel.Canvas.enabled);
                Game.Key(KeyCode.M);
                Assert.False(MinimapPanel.Canvas.enabled);
                Game.Key(KeyCode.Escape);
                // M, used outside the menus, updates the pause menu's label as well.
                Assert.True(Game.Shows("MINIMAP: OFF"));
                Game.Key(KeyCode.Escape);
            }
            finally { Minimap.Visible = GameSettings.MinimapEnabled = true; }
        }

        /// The README's start command with -autopilot, run as its own process.
        [Fact]
        public async System.Threading.Tasks.Task AutopilotPlaysARoundAndReports()
        {
            // The example's output sits beside the tests' one: <root>/example/bin/<configuration>/<framework>/.
            var bin = new DirectoryInfo(AppContext.BaseDirectory);
            // Five levels up from <root>/tests/WeTank.Tests/bin/<configuration>/<framework>/ is
            // the root. The example's path reuses the same configuration and framework folder
            // names.
            string dll = Path.Combine(bin.Parent.Parent.Parent.Parent.Parent.FullName, "example", "bin",
                bin.Parent.Name, bin.Name, "WeTank.Example.dll");
            // The process id makes the temporary file's name unique per test run, and the finally
            // block deletes the file.
            string prefs = Path.Combine(Path.GetTempPath(), "wetank-autopilot-" + Environment.ProcessId + ".txt");
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(dll);
            info.ArgumentList.Add("-autopilot");
            // Hands the child the temporary path through WETANK_PREFS.
            info.Environment["WETANK_PREFS"] = prefs;
            try
            {
                using var p = Process.Start(info);
                // Both streams are read while the process runs, so a full pipe cannot stall the
                // child before it exits.
                var output = p.StandardOutput.ReadToEndAsync();
                var err = p.StandardError.ReadToEndAsync();
                using var cap = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(3));
                // The run is capped at 3 minutes. On timeout the whole process tree is killed and
                // the test fails.
                try { await p.WaitForExitAsync(cap.Token); }
                catch (OperationCanceledException) { p.Kill(true); Assert.Fail("the run did not end by itself"); }
                string text = await output + await err;
                // The run must exit with code 0 and print every marker line listed.
                Assert.Equal(0, p.ExitCode);
                foreach (var line in new[] { "MUSICTEST jingle", "MUSICTEST loop", "MUSICTEST done", "peek-autoend ok=True",
                    "peek-no-chain ok=True", "peek-hold ok=True", "overview-not-keepable ok=True",
                    "follow-not-keepable ok=True", "hud-move ok=True", "FEATURE done", "[WeTank:Auto] done" })
                    Assert.Contains(line, text);
                // No check may report ok=False, and no feature run may abort.
                Assert.DoesNotMatch(new Regex("ok=False|FEATURE abort"), text);
            }
            finally { File.Delete(prefs); }
        }
    }
}
