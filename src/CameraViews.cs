namespace WeTank
{
    /// <summary>
    /// Pure helpers (no Unity objects) for the <see cref="CameraView"/> modes: labels, 3D or 2D,
    /// which views the player can choose, and sanitising stored values.
    /// </summary>
    public static class CameraViews
    {
        /// <summary>
        /// Counts the CameraView modes, not the Selectable entries; Selectable holds only three of
        /// them.
        /// </summary>
        public const int Count = 5;
        public const CameraView Default = CameraView.Chase;

        /// <summary>The three views offered in-game: Chase, Cockpit and Isometric.</summary>
        public static readonly CameraView[] Selectable = new CameraView[]
        {
            CameraView.Chase, CameraView.Cockpit, CameraView.Isometric
        };

        /// <summary>Button labels for <see cref="Selectable"/>, in the same order.</summary>
        public static readonly string[] SelectableLabels = new string[] { "CHASE", "COCKPIT", "ISO" };

        /// <summary>
        /// Display label for each mode.
        /// </summary>
        public static string Label(CameraView view)
        {
            switch (view)
            {
                case CameraView.Overview:
                    return "Bird's-eye";
                case CameraView.Chase:
                    return "Chase";
                case CameraView.Cockpit:
                    return "Cockpit";
                case CameraView.Follow:
                    return "Top-down Follow";
                case CameraView.Isometric:
                    return "Isometric";
                default:
                    // Reached only for values with no named case, so an out-of-range cast shows
                    // its raw number.
                    return view.ToString();
            }
        }

        /// <summary>Whether the view renders the world in 3D (otherwise top-down 2D).</summary>
        public static bool Is3D(CameraView view)
        {
            // Overview and Follow return false and so count as top-down 2D.
            return view == CameraView.Chase
                || view == CameraView.Cockpit
                || view == CameraView.Isometric;
        }

        /// <summary>Whether <paramref name="view"/> is one the player can actually select.</summary>
        public static bool IsSelectable(CameraView view)
        {
            // Selectable is the single source of truth; adding a view there makes it selectable
            // and sanitizable with no other change.
            return IndexOf(view) >= 0;
        }

        /// <summary>
        /// Clamps an arbitrary value (e.g. an out-of-range enum cast) back to a
        /// selectable view, falling back to <see cref="Default"/> for anything
        /// that is not in <see cref="Selectable"/>.
        /// </summary>
        public static CameraView Sanitize(int value)
        {
            // Casting any int to the enum succeeds even when no named member has that value, so
            // the result is validated through Selectable rather than trusted.
            CameraView view = (CameraView)value;
            // Overview and Follow are real modes but not selectable, so a stored value for either
            // also falls back to Chase.
            return IsSelectable(view) ? view : Default;
        }

        /// <summary>Position of <paramref name="view"/> in <see cref="Selectable"/>, or -1.</summary>
        public static int IndexOf(CameraView view)
        {
            for (int i = 0; i < Selectable.Length; i++)
            {
                if (Selectable[i] == view)
                    return i;
            }
            return -1;
        }

        /// <summary>The selectable view at <paramref name="index"/> (clamped into range).</summary>
        public static CameraView AtIndex(int index)
        {
            // Out-of-range indices snap to the nearest end, for example -2 gives Chase and 7 gives
            // Isometric, rather than wrapping around.
            if (index < 0)
                index = 0;
            if (index >= Selectable.Length)
                index = Selectable.Length - 1;
            return Selectable[index];
        }
    }
}
