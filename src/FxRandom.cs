namespace WeTank
{
    /// <summary>
    /// Randomness for looks only (crew sway, kicks). Kept apart from UnityEngine.Random so cosmetic
    /// draws never shift the sequence that gameplay code reads.
    /// </summary>
    public static class FxRandom
    {
        static readonly System.Random s_Random = new System.Random();

        /// <summary>0 (inclusive) to 1 (exclusive).</summary>
        public static float Value() => (float)s_Random.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * Value();
    }
}
