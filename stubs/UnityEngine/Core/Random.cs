// Stand-in for UnityEngine's Random (no Unity here): a seedable generator.
namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Rng = new System.Random();
        public static void InitState(int seed) => s_Rng = new System.Random(seed);
        public static float value => (float)s_Rng.NextDouble();
        public static float Range(float min, float max) => min + (float)s_Rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : s_Rng.Next(min, max);
        public static Vector2 insideUnitCircle
        {
            get { float a = Range(0f, Mathf.PI * 2f), r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); }
        }
    }
}
