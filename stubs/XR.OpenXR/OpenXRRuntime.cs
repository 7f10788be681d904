// Stand-in for the OpenXR plug-in's runtime events (no Unity here): a test raises the runtime's
// quit / restart requests through RaiseWantsToQuit / RaiseWantsToRestart (stand-in only).
using System;

namespace UnityEngine.XR.OpenXR
{
    public static class OpenXRRuntime
    {
        public static event Func<bool> wantsToQuit;
        public static event Func<bool> wantsToRestart;

        /// <summary>The runtime asks to quit; when every handler agrees the application quits. Returns that answer.</summary>
        public static bool RaiseWantsToQuit()
        {
            if (!Ask(wantsToQuit)) return false;
            Application.Quit();
            return true;
        }

        /// <summary>The runtime asks for a restart; returns whether every handler agreed (nothing restarts here).</summary>
        public static bool RaiseWantsToRestart() => Ask(wantsToRestart);

        static bool Ask(Func<bool> handlers)
        {
            bool ok = true;
            if (handlers != null)
                foreach (Func<bool> f in handlers.GetInvocationList()) ok &= f();
            return ok;
        }
    }
}
