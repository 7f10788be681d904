using UnityEngine;
using UnityEngine.EventSystems;

namespace WeTank
{
    /// The shared front end, built once: the main menu, the waiting lobby and
    /// the "connecting..." overlay.
    public static class MenuUI
    {
        static bool s_Built;

        /// Builds everything once; later calls are a no-op. Each screen is
        /// wrapped so a UI-building failure is logged instead of stopping
        /// the others.
        public static void Build()
        {
            // Set before building so a throwing screen isn't retried by a later call.
            if (s_Built) return;
            s_Built = true;
            EnsureEventSystem();
            PinPlayerName();
            TryBuild("main menu", () => MainMenuScreen.Create());
            TryBuild("lobby", () => LobbyScreen.Create());
            TryBuild("connecting overlay", () => ConnectingOverlay.Create());
        }

        internal static void TryBuild(string what, System.Action build)
        {
            try { build(); }
            catch (System.Exception e)
            {
                Debug.LogError("[WeTank] Couldn't build the " + what + ": " + e);
            }
        }

        static void EnsureEventSystem()
        {
            // Without an EventSystem, Unity UI gets no clicks or keyboard input; create one only
            // if none exists.
            if (EventSystem.current != null || Object.FindObjectOfType<EventSystem>() != null) return;
            var es = new GameObject("EventSystem",
                typeof(EventSystem), typeof(StandaloneInputModule));
            // Survives scene loads so the menus keep working after a scene change.
            Object.DontDestroyOnLoad(es);
            Debug.Log("[WeTank] Created an EventSystem for the menus.");
        }

        /// Without a name on the command line, writes the current player name
        /// back through GameSettings.
        static void PinPlayerName()
        {
            // A self-assignment that runs the PlayerName setter, letting GameSettings apply
            // whatever its setter does to the current name; skipped when a name came from the
            // command line.
            if (CommandLine.Name == null) GameSettings.PlayerName = GameSettings.PlayerName;
        }
    }
}
