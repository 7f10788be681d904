using System.Text;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The player's preferences, kept in PlayerPrefs under "wtt." keys. Setters write to PlayerPrefs
    /// only; Save() puts them on disk.
    /// </summary>
    public static class GameSettings
    {
        /// <summary>The name field's character limit (MainMenuScreen), so a name always fits it.</summary>
        internal const int MaxNameLength = 12;
        const string DefaultName = "Player";

        const string NameKey = "wtt.name";
        const string ColorKey = "wtt.color";
        const string CameraKey = "wtt.camera";
        const string MinimapKey = "wtt.minimap";
        const string MusicKey = "wtt.music";
        const string SfxKey = "wtt.sfx";
        const string JoinCodeKey = "wtt.joincode";

        /// <summary>
        /// A name typed during a run started with -name: it replaces that name for this run only,
        /// so the saved name stays untouched.
        /// </summary>
        static string s_RunName;

        /// <summary>The command-line name wins when given; else the saved one, sanitised.</summary>
        public static string PlayerName
        {
            get
            {
                if (CommandLine.Name != null) return s_RunName ?? CommandLine.Name;
                string name = SanitizeName(PlayerPrefs.GetString(NameKey, DefaultName));
                return name.Length > 0 ? name : DefaultName;
            }
            set
            {
                // A name that sanitises to nothing keeps the old one.
                string name = SanitizeName(value);
                if (name.Length == 0) return;
                if (CommandLine.Name != null) s_RunName = name;
                else PlayerPrefs.SetString(NameKey, name);
            }
        }

        public static int ColorIndex
        {
            get => Palette.Clamp(PlayerPrefs.GetInt(ColorKey, 0));
            set => PlayerPrefs.SetInt(ColorKey, Palette.Clamp(value));
        }

        /// <summary>A CameraView as its number; readers pass it through CameraViews.Sanitize.</summary>
        public static int CameraView
        {
            get => PlayerPrefs.GetInt(CameraKey, (int)WeTank.CameraView.Chase);
            set => PlayerPrefs.SetInt(CameraKey, value);
        }

        public static bool MinimapEnabled
        {
            get => PlayerPrefs.GetInt(MinimapKey, 1) != 0;
            set => PlayerPrefs.SetInt(MinimapKey, value ? 1 : 0);
        }

        public static float MusicVolume
        {
            get => Mathf.Clamp01(PlayerPrefs.GetFloat(MusicKey, 0.8f));
            set => PlayerPrefs.SetFloat(MusicKey, Mathf.Clamp01(value));
        }

        public static float SfxVolume
        {
            get => Mathf.Clamp01(PlayerPrefs.GetFloat(SfxKey, 0.8f));
            set => PlayerPrefs.SetFloat(SfxKey, Mathf.Clamp01(value));
        }

        public static string LastJoinCode
        {
            get => PlayerPrefs.GetString(JoinCodeKey, "");
            set => PlayerPrefs.SetString(JoinCodeKey, value ?? "");
        }

        public static void Save() => PlayerPrefs.Save();

        /// <summary>Trimmed, control characters dropped, at most MaxNameLength characters; "" for null.</summary>
        public static string SanitizeName(string name)
        {
            if (name == null) return "";
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
                if (!char.IsControl(c)) sb.Append(c);
            string clean = sb.ToString().Trim();
            if (clean.Length > MaxNameLength) clean = clean.Substring(0, MaxNameLength).TrimEnd();
            return clean;
        }
    }
}
