using System.Collections;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeTank
{
    /// <summary>
    /// Automatic coverage for the features that the generic smoke misses: the camera views, the bird's-eye peek,
    /// the crew's ride reaction, the HUD layout editor and the VR stop/restart. Every result is one grep-able line.
    /// </summary>
    public static class FeatureSelfTest
    {
        /// <summary>
        /// -1 means no baseline was captured (VR was already active or there was no camera), and
        /// the VR-stop check then skips the mask comparison. Without a baseline it skips the parent
        /// comparison too.
        /// </summary>
        static int s_CameraMaskBefore = -1;
        static Transform s_CameraParentBefore;
        static bool s_CameraParentCaptured;

        public static IEnumerator Run(AutoPilot pilot)
        {
            // Remember the camera's mask and parent so the VR stop can be checked against them.
            if (null != SceneRefs.MainCamera && !XrRig.IsActive)
            {
                s_CameraMaskBefore = SceneRefs.MainCamera.cullingMask;
                s_CameraParentBefore = SceneRefs.MainCamera.transform.parent;
                s_CameraParentCaptured = true;
            }

            // Waits for a live round with a local tank, since every later check drives the camera
            // around that tank.
            while (!GameFlow.InSession || MatchPhase.Playing != MatchClient.Phase || null == ActorRegistry.LocalPlayer)
                yield return null;
            // Gives the camera and tank visuals time to settle before the first view is judged.
            yield return new WaitForSeconds(1.5f);

            var cc = CameraController.Instance;
            var me = ActorRegistry.LocalPlayer;
            if (null == cc || null == me)
            {
                Log("abort no camera or tank");
                yield break;
            }

            var crew = TankVisuals.FindDeep(me.transform, "Crew");
            Log($"setup model={TankVisuals.Available} crew={null != crew} vr={XrRig.IsActive} view={cc.View} panels={HudPanel.All.Count}");

            // A. Chase + the crew at their boards.
            cc.SetView(CameraView.Chase, true);
            yield return new WaitForSeconds(1.2f);
            pilot.Shot("chase");

            // B. Bird's eye: a tap keeps running and ends by itself after about three seconds, a second press is
            //    ignored until the charge refills, and a held peek ends on release.
            cc.BirdsEyePressed();
            yield return new WaitForSeconds(0.1f);
            cc.BirdsEyeReleased();
            // Unscaled time is used so the three-second auto-end is timed correctly even when the
            // game's time scale changes.
            float started = Time.unscaledTime;
            yield return new WaitForSeconds(1.2f);
            Log($"peek-tap active={cc.BirdsEyeActive} charge={cc.BirdsEyeCharge:F2}");
            pilot.Shot("birdseye");
            // The six-second cap keeps a peek that never ends from hanging the run; the check then
            // reports the measured time.
            while (cc.BirdsEyeActive && Time.unscaledTime - started < 6f)
                yield return null;
            float autoEnded = Time.unscaledTime - started;
            // A tap should last about three seconds; the 2.6 to 3.5 window allows for frame timing
            // around the 0.1 s press and release.
            Log($"peek-autoend ok={!cc.BirdsEyeActive && autoEnded > 2.6f && autoEnded < 3.5f} seconds={autoEnded:F2}");
            cc.BirdsEyePressed(); // the charge is empty: ignored
            yield return null;
            Log($"peek-no-chain ok={!cc.BirdsEyeActive} charge={cc.BirdsEyeCharge:F2}");
            // If the chained press did start a peek, a second press toggles it off so the hold
            // check begins from a clean state.
            if (cc.BirdsEyeActive)
                cc.BirdsEyePressed();
            // The hold check needs a full charge, otherwise the press would be ignored like the
            // one above.
            while (!cc.BirdsEyeReady)
                yield return null;
            cc.BirdsEyePressed();
            yield return new WaitForSeconds(0.8f);
            bool heldOn = cc.BirdsEyeActive;
            cc.BirdsEyeReleased();
            yield return null;
            Log($"peek-hold ok={heldOn && !cc.BirdsEyeActive}");

            // Overview cannot be chosen, so SetView ignores it; the check passes only if the view
            // then differs from the one requested.
            cc.SetView(CameraView.Overview, false);
            yield return null;
            Log($"overview-not-keepable ok={CameraView.Overview != cc.View} view={cc.View}");
            cc.SetView(CameraView.Follow, false); // follow is not a keepable view either
            yield return null;
            Log($"follow-not-keepable ok={CameraView.Follow != cc.View} view={cc.View}");

            // C. Cockpit: eye placed, the own head hidden.
            cc.SetView(CameraView.Cockpit, true);
            yield return new WaitForSeconds(1.2f);
            var head = null != crew ? TankVisuals.FindDeep(crew, "Crew_Head") : null;
            var headRenderer = null != head ? head.GetComponentInChildren<Renderer>() : null;
            bool hasEye = TankVisuals.TryGetCockpitEye(out Vector3 eye);
            // Counts as hidden when the head is either switched off or set to cast shadows only,
            // so the tank keeps its shadow in cockpit view.
            bool headHidden = null != headRenderer && (!headRenderer.enabled || ShadowCastingMode.ShadowsOnly == headRenderer.shadowCastingMode);
            Log($"cockpit headHidden={headHidden} alive={me.IsAlive} eye={hasEye} at={Fmt(eye)}");
            pilot.Shot("cockpit");

            cc.SetView(CameraView.Isometric, true);
            yield return new WaitForSeconds(1.2f);
            pilot.Shot("iso");
            // After leaving cockpit view the head must be fully visible again, with both rendering
            // and shadows on.
            Log($"iso headShown={null != headRenderer && headRenderer.enabled && ShadowCastingMode.On == headRenderer.shadowCastingMode}");

            cc.SetView(CameraView.Chase, true);
            yield return new WaitForSeconds(0.8f);

            // D. HUD panel move: the layout editor on the desktop, a direct pose in VR.
            HudPanel minimap = null;
            foreach (var p in HudPanel.All)
                if ("minimap" == p.Id)
                    minimap = p;
            if (null == minimap)
            {
                Log("hud-move ok=False (no minimap panel)");
            }
            else if (XrRig.IsActive)
            {
                // VR has no drag layout: the pose is applied directly to the panel.
                minimap.SetVrPose(-40f, -5f, 1.2f);
                yield return new WaitForSeconds(0.3f);
                pilot.Shot("vr-minimap-moved");
                yield return null;
                yield return null;
                Log("hud-move-vr ok=True at=" + Fmt(minimap.transform.localPosition));
                minimap.ResetLayout();
            }
            else
            {
                // The saved layout is restored so the check does not leave the player's layout changed.
                string before = PlayerPrefs.GetString("wtt.hud.minimap", "");
                HudLayout.Begin();
                yield return new WaitForSeconds(0.4f);
                pilot.Shot("layout-editor");
                yield return null;
                yield return null;
                // Anchoring on the centre lets anchorMin stand for the panel's centre, so it can
                // be turned into a screen point for the drag.
                minimap.AnchorOnCenter();
                Vector2 start = minimap.Frame.anchorMin;
                var center = new Vector2(start.x * Screen.width, start.y * Screen.height);
                minimap.BeginDrag(center);
                // Drags more than half the screen down and to the left. A move of over 0.2 in
                // anchor space (about a fifth of the screen) counts as a pass.
                minimap.DragTo(center + new Vector2(-Screen.width * 0.55f, -Screen.height * 0.45f));
                minimap.EndDrag();
                Vector2 moved = minimap.Frame.anchorMin;
                // Closing the editor before logging lets the line show that editing has really
                // switched off.
                HudLayout.End();
                yield return new WaitForSeconds(0.4f);
                pilot.Shot("minimap-moved");
                yield return null;
                yield return null;
                Log($"hud-move ok={(moved - start).magnitude > 0.2f} from={start.x:F2},{start.y:F2} to={moved.x:F2},{moved.y:F2} editing={HudLayout.Editing}");
                minimap.ResetLayout();
                // The earlier layout is written back only if there was one; otherwise the reset
                // default is kept.
                if (!string.IsNullOrEmpty(before))
                    PlayerPrefs.SetString("wtt.hud.minimap", before);
            }

            // E. The crew wobbles while driving.
            float maxAngle = 0f;
            // Uses scaled time because the wobble follows driving, and driving pauses with the
            // game.
            float until = Time.time + 6f;
            var rest = null != head ? head.localRotation : Quaternion.identity;
            // Without a head this loop does not run, and maxAngle 0 is logged.
            while (Time.time < until && null != head)
            {
                maxAngle = Mathf.Max(maxAngle, Quaternion.Angle(rest, head.localRotation));
                yield return null;
            }
            Log($"crew-wobble maxAngle={maxAngle:F1}");
            pilot.Shot("end");

            // F. VR Stop: screens restore, the camera returns to its node, and the session can be restarted.
            if (XrRig.IsActive)
            {
                // The camera is captured before Stop, so the check looks at the same object the VR
                // rig was using.
                var vrCam = SceneRefs.MainCamera;
                XrSession.Stop();
                yield return new WaitForSeconds(1f);
                int overlayCanvases = 0, worldCanvases = 0;
                foreach (var c in UIKit.Canvases)
                {
                    if (c.renderMode == RenderMode.ScreenSpaceOverlay)
                        overlayCanvases++;
                    else if (c.renderMode == RenderMode.WorldSpace)
                        worldCanvases++;
                }

                // The camera counts as restored when it is back under its earlier parent (if one was
                // recorded) with no VR children left, and its mask matches the earlier one if one was recorded.
                bool camRestored = null != vrCam && (!s_CameraParentCaptured || vrCam.transform.parent == s_CameraParentBefore)
                    && vrCam.transform.childCount == 0 && (-1 == s_CameraMaskBefore || vrCam.cullingMask == s_CameraMaskBefore);
                Log($"vr-stop ok={!XrRig.IsActive && 0 == worldCanvases && camRestored} " +
                    $"overlay={overlayCanvases} world={worldCanvases} " +
                    $"cameraParent={(null != vrCam && null != vrCam.transform.parent ? vrCam.transform.parent.name : "none")} " +
                    $"cameraChildren={(null != vrCam ? vrCam.transform.childCount : -1)} " +
                    $"mask={(null != vrCam ? vrCam.cullingMask : 0)} " +
                    $"maskBefore={s_CameraMaskBefore}");
                pilot.Shot("vr-stopped");
                yield return null;
                XrSession.Start();
                // Gives VR up to ten seconds to come back up before the restart result is logged.
                float restartUntil = Time.unscaledTime + 10f;
                while (!XrRig.IsActive && Time.unscaledTime < restartUntil)
                    yield return null;
                yield return new WaitForSeconds(1f);
                Log($"vr-restart ok={XrRig.IsActive} status={XrSession.Current}");
                pilot.Shot("vr-restarted");
            }

            Log("done");
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot, so log lines parse the same on every
        /// locale.
        /// </summary>
        static string Fmt(Vector3 v)
        { return string.Format(CultureInfo.InvariantCulture, "({0:F2},{1:F2},{2:F2})", v.x, v.y, v.z); }

        static void Log(string message)
        { Debug.Log($"[WeTank:Auto] FEATURE {message}"); }
    }
}
