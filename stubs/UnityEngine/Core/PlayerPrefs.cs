// Stand-in for UnityEngine's PlayerPrefs (no Unity here): key/value pairs kept in a text file on this machine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> s_Values = new Dictionary<string, string>();
        static string s_Path;

        // Stand-in only: the file (env WETANK_PREFS or ~/.config/wetank/prefs.txt); setting it reloads.
        public static string FilePath
        {
            get
            {
                if (s_Path == null)
                {
                    var env = Environment.GetEnvironmentVariable("WETANK_PREFS");
                    FilePath = !string.IsNullOrEmpty(env) ? env : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "wetank", "prefs.txt");
                }
                return s_Path;
            }
            set { s_Path = value; Load(); }
        }

        // One line per key: "key<TAB>value" with \\, \t and \n escaped.
        static void Load()
        {
            s_Values.Clear();
            try
            {
                if (!File.Exists(s_Path)) return;
                foreach (var line in File.ReadAllLines(s_Path))
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0) s_Values[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
                }
            }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs: cannot read " + s_Path + ": " + e.Message); }
        }
        /// <summary>
        /// Only this call writes the file; Unity also writes PlayerPrefs to disk by itself when the
        /// application quits, which nothing here does.
        /// </summary>
        public static void Save()
        {
            var path = FilePath;
            try
            {
                var sb = new StringBuilder();
                foreach (var kv in s_Values) sb.Append(Escape(kv.Key)).Append('\t').Append(Escape(kv.Value)).Append('\n');
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs: cannot write " + path + ": " + e.Message); }
        }
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }
        static string Get(string key) { _ = FilePath; return s_Values.TryGetValue(key, out var v) ? v : null; }

        public static void DeleteKey(string key) { _ = FilePath; s_Values.Remove(key); }
        public static string GetString(string key, string defaultValue = "") => Get(key) ?? defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => float.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) { _ = FilePath; s_Values[key] = value ?? ""; }
        public static void SetInt(string key, int value) => SetString(key, value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => SetString(key, value.ToString("R", CultureInfo.InvariantCulture));
    }
}
