using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;
using UnityEngine.XR.OpenXR;
using WeTank;
using Xunit;

namespace WeTank.Tests
{
    /// VR on the headset stand-in, played as a user would: the mouse up to PLAY IN VR, then the controllers'
    /// laser, trigger, grip and buttons. Every test ends with VR off and the headset unplugged.
    public class VrTests
    {
        // The run plays on Windows, the one platform offering VR, so the menus get their VR rows whichever
        // test boots the game; the headset stays unplugged unless a test attaches it.
        [ModuleInitializer]
        internal static void OnWindows() => Application.PlatformOverride = RuntimePlatform.WindowsPlayer;

        static Transform s_FlatParent;
        static int s_FlatMask;
        static HeadsetStandIn.Controller Right => HeadsetStandIn.Right;

        /// Runs the body with the headset attached (and VR started from the main menu when asked), then unplugs it.
        static void Headset(Action body, bool on = true)
        {
            Game.Reset();
            s_FlatParent = SceneRefs.MainCamera.transform.parent;
            s_FlatMask = SceneRefs.MainCamera.cullingMask;
            HeadsetStandIn.Reset();
            HeadsetStandIn.Attached = true;
            try
            {
                if (on)
                {
                    Game.Click("PLAY IN VR");
                    Game.Until(() => XrRig.IsActive, 5f, "VR on");
                    Game.Frames(2);
                }
                body();
            }
            finally
            {
                // The game keeps the last pointing hand between sessions: a pull at nothing gives the laser back to the right.
                HeadsetStandIn.Reset();
                Right.Rotation = Quaternion.Euler(0f, 180f, 0f);
                Right.Trigger = 1f;
                Game.Frames(2);
                XrSession.Stop();
                HeadsetStandIn.Attached = false;
                HeadsetStandIn.Reset();
                OnWindows();
                Game.Reset();
            }
        }

        /// Points the controller at a world point; its pose is in the tracking space that holds the hands.
        static void Aim(Vector3 world, HeadsetStandIn.Controller hand)
        {
            var space = XrRig.Instance.transform.Find("Tracking Space");
            hand.Rotation = Quaternion.LookRotation(space.InverseTransformPoint(world) - hand.Position);
            Game.Frames(2);
        }

        static Vector3 At(Component widget)
        {
            var c = new Vector3[4];
            ((RectTransform)widget.transform).GetWorldCorners(c);
            return (c[0] + c[2]) * 0.5f;
        }

        /// A trigger pull with the controller aimed at the widget.
        static void Pull(Component widget, HeadsetStandIn.Controller hand = null)
        {
            hand ??= Right;
            Aim(At(widget), hand);
            hand.Trigger = 1f;
            Game.Frames(2);
            hand.Trigger = 0f;
            Game.Frames(3);
        }

        static void Pull(string label, HeadsetStandIn.Controller hand = null) => Pull(Game.Button(label), hand);
        static void PullKey(string name) => Pull(Named<Button>(name));

        static void Press(ref bool button)
        {
            button = true;
            Game.Frames(2);
            button = false;
            Game.Frames(2);
        }

        /// Practice started and readied (with the laser in VR, else the mouse), until the round plays.
        static void Match()
        {
            Action<string> click = XrRig.IsActive ? s => Pull(s) : Game.Click;
            click("PRACTICE VS BOTS");
            Game.Until(() => GameFlow.InSession && Game.Shows("READY"), 5f, "the lobby");
            click("READY");
            Game.Until(() => MatchClient.Phase == MatchPhase.Playing && ActorRegistry.LocalPlayer != null, 10f, "the round");
        }

        static float Angle(Vector3 a, Vector3 b) => (float)(Math.Acos(Math.Clamp(Vector3.Dot(a.normalized, b.normalized), -1f, 1f)) * 180 / Math.PI);
        static string Label(Button b) => b.GetComponentInChildren<TMP_Text>().text;
        static T Named<T>(string name) where T : Component => UnityEngine.Object.FindObjectsOfType<T>().Last(c => c.name == name);
        static Transform Keyboard => UIKit.Canvases.First(c => c.name == "WeTank VR Keyboard").transform.Find("Keyboard");

        [Fact]
        public void PlayInVrMovesTheGameIntoTheHeadset() => Headset(() =>
        {
            var button = Game.Button("PLAY IN VR");
            Input.SetMousePosition(Game.Centre((RectTransform)button.transform));
            Game.Frames(1);
            Input.SetMouseButton(0, true);
            Game.Frames(1);
            Input.SetMouseButton(0, false);
            Game.Frames(1);
            Assert.Equal("STARTING...", Label(button));
            Game.Until(() => XrRig.IsActive, 5f, "VR on");
            Game.Frames(2);
            Assert.Equal("EXIT VR", Label(button));

            var cam = SceneRefs.MainCamera;
            Assert.True(cam.transform.IsChildOf(XrRig.Instance.transform) && cam.stereoEnabled);
            Assert.Equal(0, cam.cullingMask & (1 << XrRig.UiLayer));
            foreach (var canvas in UIKit.Canvases)
            {
                bool tags = canvas.GetComponent<HudNameTags>() != null;
                Assert.Equal(tags ? RenderMode.ScreenSpaceOverlay : RenderMode.WorldSpace, canvas.renderMode);
                if (tags) continue;
                Assert.Same(XrRig.UiAnchor, canvas.transform.parent);
                Assert.True(cam.transform.InverseTransformPoint(canvas.transform.position).z > 0f, canvas.name + " is behind");
            }
            Assert.NotEmpty(HudPanel.All);
            foreach (var t in HudPanel.All.Select(p => p.transform))
            {
                // A billboard faces the player from its place around the anchor.
                Assert.True(Angle(t.forward, t.position - XrRig.UiAnchor.position) < 1f, t.name);
                Assert.Equal(HudPanel.VrMetersPerPixel, t.localScale.x, 5);
            }
        }, on: false);

        [Fact]
        public void TheLaserOfThePointingHandClicksWithTheTrigger() => Headset(() =>
        {
            Pull("SETTINGS");
            Assert.True(SettingsPanel.IsOpen);
            // The other hand's first pull only takes the laser over.
            Pull("CLOSE", HeadsetStandIn.Left);
            Assert.Equal(XrInput.Hand.Left, XrInput.PointerHand);
            Assert.True(SettingsPanel.IsOpen);
            Pull("CLOSE", HeadsetStandIn.Left);
            Assert.False(SettingsPanel.IsOpen);
        });

        [Fact]
        public void GripMovesAHudPanelAndSavesItsPlace()
        {
            Headset(() =>
            {
                var panel = HudPanel.All.First(p => p.Id == "minimap");
                Match();
                Game.Until(() => panel.Canvas.enabled, 2f, "the minimap");
                Vector3 before = panel.transform.localPosition;
                Aim(panel.transform.position, Right);
                Right.Grip = 1f;
                Game.Frames(2);
                Assert.True(panel.IsGrabbed);
                // The other hand cannot take a held panel.
                Aim(panel.transform.position, HeadsetStandIn.Left);
                HeadsetStandIn.Left.Grip = 1f;
                Game.Frames(2);
                Assert.False(XrRig.IsGrabbing(XrInput.Hand.Left));
                Right.Rotation = Quaternion.Euler(0f, -25f, 0f) * Right.Rotation;
                Game.Frames(2);
                // A hand that loses tracking lets go too; the place is saved.
                Right.IsTracked = false;
                Game.Frames(2);
                Assert.False(panel.IsGrabbed);
                var at = panel.transform.localPosition;
                Assert.True(Vector3.Distance(before, at) > 0.2f);
                string yaw = PlayerPrefs.GetString("wtt.hud.minimap.vr", "").Split(',')[0];
                Assert.Equal(Mathf.Atan2(at.x, at.z) * Mathf.Rad2Deg, float.Parse(yaw, CultureInfo.InvariantCulture), 1);
                panel.ResetLayout();
            });
        }

        [Fact]
        public void TheVrKeyboardTypesIntoTheFocusedField()
        {
            Headset(() =>
            {
                var field = Named<TMP_InputField>("Join Code");
                field.text = "";
                Assert.False(Keyboard.gameObject.activeSelf);
                Pull(field);
                Assert.True(Keyboard.gameObject.activeSelf);
                var anchor = XrRig.UiAnchor;
                Assert.True(anchor.InverseTransformPoint(Keyboard.position).y < anchor.InverseTransformPoint(At(field)).y);
                // Lower case still comes up upper case in the join code, which takes six characters.
                PullKey("Shift");
                foreach (var key in "QWERTYU") PullKey("Key " + key);
                Assert.Equal("QWERTY", field.text);
                // Too short a code to join on DONE.
                for (int i = 0; i < 3; i++) PullKey("Backspace");
                Assert.Equal("QWE", field.text);
                PullKey("Done");
                Assert.False(Keyboard.gameObject.activeSelf);
                field.text = "";
            });
        }

        [Fact]
        public void TheMenuButtonOpensThePauseMenuWhereRecenterViewWorks() => Headset(() =>
        {
            Press(ref Right.MenuButton);
            Assert.False(HudPauseMenu.IsOpen);
            Match();
            Press(ref Right.MenuButton);
            Assert.True(HudPauseMenu.IsOpen);
            HeadsetStandIn.HeadPosition = new Vector3(0.3f, 0.1f, -0.2f);
            HeadsetStandIn.HeadRotation = Quaternion.Euler(0f, 50f, 0f);
            Game.Frames(2);
            var head = SceneRefs.MainCamera.transform;
            var rig = XrRig.Instance.transform;
            Assert.True(Vector3.Distance(head.position, rig.position) > 0.2f);
            Pull("RECENTER VIEW");
            Assert.False(HudPauseMenu.IsOpen);
            Assert.True(Vector3.Distance(head.position, rig.position) < 0.01f);
            Assert.True(Angle(head.forward, rig.forward) < 0.5f);
        });

        [Fact]
        public void TheCameraViewsPlaceThePlayer() => Headset(() =>
        {
            Match();
            var cc = CameraController.Instance;
            var rig = XrRig.Instance.transform;
            var tank = ActorRegistry.LocalPlayer.transform;
            Assert.Equal(CameraView.Chase, cc.View);
            Assert.Equal(1f, XrRig.Scale);
            // The stick click steps to the next view.
            Press(ref Right.StickClick);
            Assert.Equal(CameraView.Cockpit, cc.View);
            TankVisuals.TryGetCockpitEye(out Vector3 eye);
            Assert.True(Vector3.Distance(tank.TransformPoint(eye), rig.position) < 0.01f);
            Assert.Equal(tank.eulerAngles.y, rig.eulerAngles.y, 1);
            Press(ref Right.StickClick);
            Assert.Equal(CameraView.Isometric, cc.View);
            Assert.Equal(45f, rig.eulerAngles.y, 1);
            // A giant, so the arena is a model at the player's feet.
            Assert.Equal((rig.position.y - SceneRefs.TankRootY) / 1.6f, XrRig.Scale, 2);
            Assert.True(XrRig.Scale > 2f);
        });

        [Theory]
        [InlineData("EXIT VR", null)]
        [InlineData("standby", "The VR headset stopped, so the game is back on the monitor.")]
        [InlineData("quit", "The VR runtime closed, so the game is back on the monitor.")]
        [InlineData("restart", "The VR runtime closed, so the game is back on the monitor.")]
        public void LeavingVrPutsTheGameBackOnTheMonitor(string way, string notice) => Headset(() =>
        {
            if (way == "EXIT VR") Pull(way);
            else if (way == "standby")
            {
                HeadsetStandIn.Stop();
                // A short standby is ridden out; a longer one hands the game back.
                Game.Seconds(1f);
                Assert.True(XrRig.IsActive);
                Game.Seconds(1f);
            }
            // The runtime's requests are declined: the game stays open.
            else Assert.False(way == "quit" ? OpenXRRuntime.RaiseWantsToQuit() : OpenXRRuntime.RaiseWantsToRestart());
            Game.Frames(2);
            Assert.False(XrRig.IsActive || EngineLoop.QuitRequested);
            Assert.Equal(XrSession.Status.Off, XrSession.Current);
            Assert.Same(s_FlatParent, SceneRefs.MainCamera.transform.parent);
            Assert.Equal(s_FlatMask, SceneRefs.MainCamera.cullingMask);
            Assert.All(UIKit.Canvases, c => Assert.Equal(RenderMode.ScreenSpaceOverlay, c.renderMode));
            Assert.True(Game.Shows(notice ?? "PLAY IN VR"));
            // A new session does not inherit the loss.
            Game.Click("PLAY IN VR");
            Game.Until(() => XrRig.IsActive, 5f, "VR on");
            Game.Frames(10);
            Assert.True(XrRig.IsActive);
        });

        [Fact]
        public void WithoutAHeadsetPlayInVrSaysSo()
        {
            Game.Reset();
            Game.Click("PLAY IN VR");
            Game.Until(() => XrSession.Current == XrSession.Status.Off, 5f, "the attempt");
            Assert.True(Game.Shows("No VR headset found."));
            Assert.True(Game.Shows("PLAY IN VR"));
        }

        [Fact]
        public void TheSettingsVrRowTurnsVrOnAndOffOutsideARound() => Headset(() =>
        {
            Game.Click("SETTINGS");
            var toggle = Named<Button>("VR Toggle");
            Assert.Equal("OFF", Label(toggle));
            Game.Click(toggle);
            Game.Until(() => XrRig.IsActive, 5f, "VR on");
            Game.Frames(2);
            Assert.Equal("ON", Label(toggle));
            Pull(toggle);
            Assert.False(XrRig.IsActive);
            Assert.Equal("OFF", Label(toggle));
            Game.Click("CLOSE");
            // During a round it waits for the lobby.
            Match();
            Game.Key(KeyCode.Escape);
            Game.Click("SETTINGS");
            Game.Click(toggle);
            Assert.True(Game.Shows("Turn VR on from the lobby or the main menu."));
            Assert.Equal(XrSession.Status.Off, XrSession.Current);
        }, on: false);

        [Fact]
        public void VrTurnedOnInTheLobbyBringsTheNearPlaneIn() => Headset(() =>
        {
            Game.Click("PRACTICE VS BOTS");
            Game.Until(() => GameFlow.InSession && Game.Shows("READY"), 5f, "the lobby");
            Game.Key(KeyCode.Escape);
            Game.Click("SETTINGS");
            Game.Click(Named<Button>("VR Toggle"));
            Game.Until(() => XrRig.IsActive, 5f, "VR on");
            Game.Frames(2);
            // The lobby's tank places the player at their own size, and the near plane at 5 cm keeps
            // the hands and close panels from being clipped.
            Assert.Equal(1f, XrRig.Scale);
            Assert.Equal(0.05f, SceneRefs.MainCamera.nearClipPlane, 3);
        }, on: false);

        [Fact]
        public void TheUnattendedRunWithAHeadsetPlaysInVr()
        {
            // The example host, built beside the tests by the solution.
            string dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "WeTank.Tests"), "example"), "WeTank.Example.dll");
            Assert.True(File.Exists(dll), dll + " is not built");
            string prefs = Path.GetTempFileName();
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(dll);
            start.ArgumentList.Add("-autopilot");
            start.Environment["WETANK_HEADSET"] = "1";
            start.Environment["WETANK_PREFS"] = prefs;
            using var run = Process.Start(start);
            run.StandardError.ReadToEndAsync();
            var output = run.StandardOutput.ReadToEndAsync();
            bool ended = run.WaitForExit(240_000);
            if (!ended) run.Kill(true);
            File.Delete(prefs);
            Assert.True(ended, "the run did not end");
            foreach (var line in new[] { "hud-move-vr ok=True", "vr-stop ok=True", "vr-restart ok=True" })
                Assert.Contains("FEATURE " + line, output.Result);
        }
    }
}
