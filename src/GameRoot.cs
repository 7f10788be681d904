using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The start: the one object the host creates. Builds what the scene would hold, opens the main
    /// menu with its backdrop and music, and ticks the session every frame. Coroutines of static
    /// code (XrSession) run on it.
    /// </summary>
    public sealed class GameRoot : MonoBehaviour
    {
        public static GameRoot Instance { get; private set; }

        void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);

            SceneRefs.Build();
            GameFlow.Set(FlowState.MainMenu);
            Session.Initialize();
            GameUI.Create();
            LogCanvases();
            MenuBots.Start();
            Music.Play();

            if (CommandLine.AutoPilot) gameObject.AddComponent<AutoPilot>();
        }

        void Update()
        {
            Session.Tick();
        }

        /// <summary>One line naming every canvas that got built, so a start shows what is up.</summary>
        static void LogCanvases()
        {
            var names = new List<string>();
            foreach (var canvas in UIKit.Canvases)
                if (canvas != null) names.Add(canvas.name);
            Debug.Log("[WeTank] Screens built: " + string.Join(", ", names));
        }
    }
}
