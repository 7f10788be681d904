namespace WeTank
{
    /// The in-match screens, built once and kept: the HUD, the countdown, the round-over summary,
    /// the pause menu, the name tags, the Esc/F2 router and the minimap. Each shows itself when
    /// the match needs it.
    public static class HudUI
    {
        static bool s_Built;

        /// Builds everything once; later calls are a no-op. Wrapped like MenuUI's screens, so a
        /// screen that fails to build is logged and the others still get built.
        public static void Build()
        {
            if (s_Built) return;
            s_Built = true;
            MenuUI.TryBuild("HUD", () => HudScreen.Create());
            MenuUI.TryBuild("countdown", () => HudCountdown.Create());
            MenuUI.TryBuild("round-over summary", () => HudRoundOver.Create());
            MenuUI.TryBuild("pause menu", () => HudPauseMenu.Create());
            MenuUI.TryBuild("name tags", () => HudNameTags.Create());
            MenuUI.TryBuild("Esc router", () => HudEscRouter.Create());
            MenuUI.TryBuild("minimap", () => Minimap.Create());
        }
    }
}
