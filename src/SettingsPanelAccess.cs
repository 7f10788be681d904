namespace WeTank
{
    /// <summary>
    /// The settings dialog's entry points (main menu, pause menu, Esc). The SettingsPanelView is
    /// built on first use and kept.
    /// </summary>
    public static class SettingsPanel
    {
        static SettingsPanelView s_View;

        /// <summary>The view keeps UIState.SettingsOpen exactly while it is open.</summary>
        public static bool IsOpen => s_View != null && UIState.SettingsOpen;

        public static void Show()
        {
            if (s_View == null) s_View = SettingsPanelView.Create();
            s_View.Open();
        }

        public static void Hide()
        {
            if (s_View != null) s_View.Close();
        }
    }
}
