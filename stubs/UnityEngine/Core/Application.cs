// Stand-in for UnityEngine's Application (no Unity here): quit handshake, platform, before-render event.
using System;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }

    public static class Application
    {
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event UnityEngine.Events.UnityAction onBeforeRender;

        // Stand-in only: when set, platform reports it (the headset stand-in sets WindowsPlayer).
        public static RuntimePlatform? PlatformOverride { get; set; }
        public static RuntimePlatform platform => PlatformOverride ?? RuntimePlatform.LinuxPlayer;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }

        // Like the player: the request is handled at the end of the frame (EngineLoop).
        public static void Quit() => EngineLoop.RequestQuit();

        internal static bool AllowQuit()
        {
            if (wantsToQuit == null) return true;
            foreach (Func<bool> f in wantsToQuit.GetInvocationList())
            {
                try { if (!f()) return false; }
                catch (Exception e) { Debug.LogException(e); }
            }
            return true;
        }
        internal static void RaiseQuitting()
        {
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }
        internal static void InvokeBeforeRender()
        {
            try { onBeforeRender?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
