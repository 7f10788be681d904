namespace WeTank
{
    /// <summary>
    /// Handmade UI state (no UI Toolkit document): which panel is showing.
    /// </summary>
    public static class UIState
    {
        /// <summary>
        /// Plain static flags; nothing here keeps two panels from being open at once.
        /// </summary>
        public static bool PauseOpen;
        public static bool SettingsOpen;
        public static bool HudLayoutOpen;
    }
}
