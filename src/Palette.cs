using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The tank colours a player can pick; the index is what settings and the network carry.
    /// Ten fill the main menu's grid of five columns by two rows.
    /// </summary>
    public static class Palette
    {
        static readonly Color[] s_Colors =
        {
            new Color(0.90f, 0.24f, 0.22f), new Color(0.22f, 0.48f, 0.93f),
            new Color(0.27f, 0.72f, 0.32f), new Color(0.98f, 0.80f, 0.18f),
            new Color(0.97f, 0.55f, 0.16f), new Color(0.60f, 0.38f, 0.86f),
            new Color(0.96f, 0.47f, 0.71f), new Color(0.16f, 0.72f, 0.72f),
            new Color(0.56f, 0.39f, 0.25f), new Color(0.93f, 0.93f, 0.91f),
        };
        static readonly string[] s_Names =
        {
            "Red", "Blue", "Green", "Yellow", "Orange", "Purple", "Pink", "Teal", "Brown", "White",
        };

        public static int Count => s_Colors.Length;

        /// <summary>Any index, stored or received, is pulled into 0..Count-1.</summary>
        public static int Clamp(int index) => Mathf.Clamp(index, 0, Count - 1);
        public static Color Get(int index) => s_Colors[Clamp(index)];
        public static string Name(int index) => s_Names[Clamp(index)];
    }
}
