using UnityEngine;

namespace WeTank
{
    /// The in-match screens, built once and kept: the HUD, the countdown, the round-over summary,
    /// the pause menu, the name tags, the Esc/F2 router and the minimap. Each shows itself when
    /// the match needs it.
    public static class HudUI
    {
        static bool s_Built;

        /// Builds everything once; later calls are a no-op. A screen that fails to build is
        /// logged and the others still get built.
        public static void Build()
        {
            if (s_Built) return;
            s_Built = true;
            TryBuild("HUD", () => HudScreen.Create());
            TryBuild("countdown", () => HudCountdown.Create());
            TryBuild("round-over summary", () => HudRoundOver.Create());
            TryBuild("pause menu", () => HudPauseMenu.Create());
            TryBuild("name tags", () => HudNameTags.Create());
            TryBuild("Esc router", () => HudEscRouter.Create());
            TryBuild("minimap", () => Minimap.Create());
        }

        static void TryBuild(string what, System.Action build)
        {
            try { build(); }
            catch (System.Exception e)
            {
                Debug.LogError("[WeTank] Couldn't build the " + what + ": " + e);
            }
        }
    }
}
