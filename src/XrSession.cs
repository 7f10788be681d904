/*
 * Runs VR as a static state machine that moves from Off through Starting to On and back to Off.
 * Start hosts a coroutine on GameRoot.Instance that clears any leftover loader, initializes the
 * loader, starts subsystems, waits for a running display and builds the rig. Every failure after
 * the loader starts stops the subsystems and deinitializes the loader, then goes back to Off
 * through Fail. Changed is raised at each status change. While VR is on, the OpenXR runtime's quit
 * and restart events only set a flag, read through RuntimeLost; StopLost is what leaves VR with a
 * message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SubsystemsImplementation;
using UnityEngine.XR;

namespace WeTank
{
    /// <summary>
    /// Turns virtual reality on and off while the game is running.
    /// Turning it on starts the OpenXR loader and subsystems, waits for the headset display and
    /// builds the stereo rig. Turning it off tears the rig down and stops the loader.
    /// The XR management and OpenXR packages are reached only by reflection; with them absent,
    /// VR is reported as unsupported.
    /// </summary>
    public static class XrSession
    {
        /// <summary>
        /// Start acts only from Off and Stop only from On, so Stop called during Starting does
        /// nothing and the coroutine runs to its end.
        /// </summary>
        public enum Status { Off, Starting, On }

        /// <summary>
        /// Assembly-qualified names, so Type.GetType with throwOnError false returns null when the
        /// package's assembly isn't loaded.
        /// </summary>
        const string GeneralSettingsType = "UnityEngine.XR.Management.XRGeneralSettings, Unity.XR.Management";
        const string RuntimeType = "UnityEngine.XR.OpenXR.OpenXRRuntime, Unity.XR.OpenXR";

        /// <summary>Kept as fields so += / -= target the same delegates.</summary>
        static Func<bool> s_WantsToQuit;
        static Func<bool> s_WantsToRestart;
        /// <summary>
        /// Set by the runtime event handlers and cleared only when a session reaches On.
        /// </summary>
        static bool s_RuntimeLost;

        /// <summary>
        /// Compared against Time.unscaledTime, so a time scale of zero doesn't stretch the wait.
        /// </summary>
        const float DisplayWaitSeconds = 4f;

        public static Status Current { get; private set; } = Status.Off;
        /// <summary>
        /// Cleared when each start attempt begins; set by Fail and StopLost.
        /// </summary>
        public static string LastError { get; private set; }
        public static bool IsOn => Current == Status.On;

        /// <summary>
        /// Handler exceptions are caught and logged in Raise, so one failing listener can't break a
        /// transition.
        /// </summary>
        public static event Action Changed;

        /// <summary>Only worth offering in the Windows player or the Windows editor.</summary>
        public static bool Supported
        {
            get
            {
                if (Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsEditor)
                    return false;
                // False also when the settings type exists but has no Instance, because Manager
                // returns null then.
                return Manager() != null;
            }
        }

        public static void Start()
        {
            // Without a GameRoot there is nothing to run the coroutine, so the call quietly does
            // nothing; the status guard keeps a second coroutine from starting.
            if (Current != Status.Off || GameRoot.Instance == null)
                return;
            GameRoot.Instance.StartCoroutine(StartRoutine());
        }

        /// <summary>The OpenXR runtime went away behind our back (Quest Link closed, headset removed).</summary>
        internal static void StopLost(string message)
        {
            if (Current != Status.On)
                return;
            // Set before Stop so Changed listeners raised inside Stop already see the message.
            LastError = message;
            Stop();
            HudScreen.ShowLocalNotice(message);
        }

        public static void Stop()
        {
            if (Current != Status.On)
                return;

            // Unsubscribes first so runtime events fired during teardown no longer set the lost
            // flag.
            WatchRuntime(false);
            // A rig failure is logged and not rethrown, so the loader is still stopped and the
            // status still reaches Off.
            try { XrRig.Shutdown(); }
            catch (Exception e) { Debug.LogError($"[WeTank] VR rig shutdown failed: {e}"); }

            object manager = Manager();
            Invoke(manager, "StopSubsystems");
            Invoke(manager, "DeinitializeLoader");

            Current = Status.Off;
            Debug.Log("[WeTank] VR stopped.");
            Raise();
        }

        static IEnumerator StartRoutine()
        {
            // Raised before any work so listeners can show that VR is starting.
            Current = Status.Starting;
            LastError = null;
            Raise();

            object manager = Manager();
            if (manager == null || !Supported)
            {
                Fail("VR isn't available in this version of the game.");
                yield break;
            }

            // A loader left active from an earlier run is stopped first so initialization starts
            // fresh.
            if (Get(manager, "activeLoader") != null)
            {
                Invoke(manager, "StopSubsystems");
                Invoke(manager, "DeinitializeLoader");
            }

            Debug.Log("[WeTank] Starting VR (OpenXR)...");

            IEnumerator init = null;
            // The loader's IEnumerator is stepped by hand because C# can't put yield return inside
            // a try that has a catch; an exception ends the loop, and success is decided only by
            // activeLoader afterwards.
            try { init = Invoke(manager, "InitializeLoader") as IEnumerator; }
            catch (Exception e) { Debug.LogError($"[WeTank] OpenXR initialization threw: {e}"); }
            while (init != null)
            {
                bool next;
                try { next = init.MoveNext(); }
                catch (Exception e) { Debug.LogError($"[WeTank] OpenXR initialization failed: {e}"); break; }
                if (!next)
                    break;
                // Passes on whatever the loader yields, so the coroutine waits exactly as the
                // loader asks.
                yield return init.Current;
            }

            if (Get(manager, "activeLoader") == null)
            {
                Fail("No VR headset found. Turn on your headset and its PC app (Meta Quest Link or SteamVR), make it the active OpenXR runtime, then try again.");
                yield break;
            }

            Invoke(manager, "StartSubsystems");

            // The display needs a moment to come up after the runtime answers.
            float giveUp = Time.unscaledTime + DisplayWaitSeconds;
            while (!DisplayRunning() && Time.unscaledTime < giveUp)
                yield return null;

            // Checked again because the loop may have ended on the timeout.
            if (!DisplayRunning())
            {
                Invoke(manager, "StopSubsystems");
                Invoke(manager, "DeinitializeLoader");
                Fail("The headset didn't start. Check that it's connected and awake, then try again.");
                yield break;
            }

            try { XrRig.Create(); }
            catch (Exception e)
            {
                Debug.LogError($"[WeTank] Couldn't set up the VR rig: {e}");
                Invoke(manager, "StopSubsystems");
                Invoke(manager, "DeinitializeLoader");
                Fail("VR couldn't start: " + e.Message);
                yield break;
            }

            Current = Status.On;
            // Clears a flag left over from an earlier session before listening again.
            s_RuntimeLost = false;
            WatchRuntime(true);
            Debug.Log($"[WeTank] VR on: device '{XRSettings.loadedDeviceName}', " +
                      $"eye texture {XRSettings.eyeTextureWidth}x{XRSettings.eyeTextureHeight}, " +
                      $"refresh {XrRig.RefreshRate:F0} Hz.");
            Raise();
        }

        /// <summary>
        /// Fail leaves the loader alone; the callers that started one tear it down before calling.
        /// </summary>
        static void Fail(string message)
        {
            Current = Status.Off;
            LastError = message;
            Debug.LogWarning("[WeTank] VR didn't start: " + message);
            Raise();
        }

        static void Raise()
        {
            try { Changed?.Invoke(); }
            catch (Exception e) { Debug.LogError($"[WeTank] XrSession.Changed handler failed: {e}"); }
        }

        // --- runtime loss --------------------------------------------------------------------

        static void WatchRuntime(bool watch)
        {
            try
            {
                // Without the OpenXR assembly there is nothing to watch, and no warning is logged.
                Type runtime = Type.GetType(RuntimeType, false);
                if (runtime == null)
                    return;

                if (s_WantsToQuit == null)
                    s_WantsToQuit = OnRuntimeWantsToQuit;
                if (s_WantsToRestart == null)
                    s_WantsToRestart = OnRuntimeWantsToRestart;

                EventInfo quit = runtime.GetEvent("wantsToQuit", BindingFlags.Public | BindingFlags.Static);
                EventInfo restart = runtime.GetEvent("wantsToRestart", BindingFlags.Public | BindingFlags.Static);

                // Removing before adding means repeated calls with true never subscribe twice; the
                // null target is used because the events are static.
                if (quit != null) quit.RemoveEventHandler(null, s_WantsToQuit);
                if (restart != null) restart.RemoveEventHandler(null, s_WantsToRestart);
                if (watch)
                {
                    if (quit != null) quit.AddEventHandler(null, s_WantsToQuit);
                    if (restart != null) restart.AddEventHandler(null, s_WantsToRestart);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WeTank] Couldn't watch the OpenXR runtime: " + e.Message);
            }
        }

        /// <summary>The runtime is shutting down: leave VR but keep the game running.</summary>
        static bool OnRuntimeWantsToQuit()
        {
            Debug.Log("[WeTank] The OpenXR runtime is going away; staying open and leaving VR.");
            s_RuntimeLost = true;
            // The handler only records the loss and declines the request by returning false.
            return false;
        }

        /// <summary>
        /// The runtime wants the application restarted, which would kill the whole game.
        /// Decline and handle it locally instead.
        /// </summary>
        static bool OnRuntimeWantsToRestart()
        {
            s_RuntimeLost = true;
            return false;
        }

        internal static bool RuntimeLost => s_RuntimeLost;

        public static bool DisplayRunning()
        {
            // One static list is reused for every call, so it is cleared first.
            s_Displays.Clear();
            SubsystemManager.GetInstances(s_Displays);
            // Any single running display counts as running.
            foreach (XRDisplaySubsystem d in s_Displays)
            {
                if (d != null && d.running)
                    return true;
            }
            return false;
        }

        static readonly List<XRDisplaySubsystem> s_Displays = new List<XRDisplaySubsystem>();

        // --- reflection helpers --------------------------------------------------------------

        static object Manager()
        {
            try
            {
                Type settings = Type.GetType(GeneralSettingsType, false);
                if (settings == null)
                    return null;
                // Instance is null when no XR general settings are loaded, and that is reported as
                // no manager.
                object instance = settings.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (instance == null)
                    return null;
                return settings.GetProperty("Manager", BindingFlags.Public | BindingFlags.Instance)?.GetValue(instance);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WeTank] XR management lookup failed: " + e.Message);
                return null;
            }
        }

        static object Invoke(object target, string method)
        {
            if (target == null)
                return null;
            try
            {
                // Only public, parameterless instance methods are matched; a missing method gives
                // null without an error.
                MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                return m?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError($"[WeTank] XR {method} failed: {e.InnerException}");
                return null;
            }
        }

        static object Get(object target, string property)
        {
            if (target == null)
                return null;
            try
            {
                object v = target.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance)?.GetValue(target);
                // A destroyed Unity object compares equal to null but is still a reference, so it
                // is turned into a real null for the callers' null checks.
                if (v is UnityEngine.Object u && u == null)
                    return null;
                return v;
            }
            catch (Exception) { return null; }
        }
    }
}
