using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Bootstrap for the modern game UI: keeps the gameplay-blocked gate current and constructs the HUD/menu canvases.
    /// </summary>
    public static class GameUI
    {
        static bool s_Created;

        public static void Create()
        {
            // Guards against building a second driver and a second set of canvases if Create is
            // called again.
            if (s_Created)
                return;
            s_Created = true;
            var driver = new GameObject("WeTank UI Driver");
            // The driver has to survive scene loads, or the input gate would stop updating.
            Object.DontDestroyOnLoad(driver);
            driver.AddComponent<GameUIDriver>();
            HudUI.Build();
            MenuUI.Build();
        }
    }

    public sealed class GameUIDriver : MonoBehaviour
    {
        void Update()
        {
            // The gate is recomputed every frame, so it clears as soon as no text field, menu or
            // layout editor is open.
            InputGate.GameplayBlocked = UIKit.AnyInputFocused() || UIState.PauseOpen || UIState.SettingsOpen || UIState.HudLayoutOpen;
        }
    }
}
