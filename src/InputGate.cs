namespace WeTank
{
    /// Lets UI modules block gameplay intent without referencing the game loop.
    public static class InputGate
    {
        /// <summary>
        /// Static flag set by UI code and read by gameplay code.
        /// </summary>
        public static bool GameplayBlocked;
    }
}
