using System;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("WeTank.Tests")]

namespace WeTank
{
    /// <summary>
    /// The options the game takes on its command line: <c>-name NAME</c> plays this run under that
    /// name without touching the saved one, and <c>-autopilot</c> starts the unattended run.
    /// </summary>
    public static class CommandLine
    {
        static bool s_Parsed;
        static string s_Name;
        static bool s_AutoPilot;

        /// <summary>The sanitised <c>-name</c>, or null when none (or only a blank one) was given.</summary>
        public static string Name { get { Ensure(); return s_Name; } }
        public static bool AutoPilot { get { Ensure(); return s_AutoPilot; } }

        /// <summary>Read lazily, so a test can Parse its own arguments before anything asks.</summary>
        static void Ensure()
        {
            if (!s_Parsed) Parse(Environment.GetCommandLineArgs());
        }

        internal static void Parse(string[] args)
        {
            s_Parsed = true;
            s_Name = null;
            s_AutoPilot = false;
            for (int i = 0; args != null && i < args.Length; i++)
            {
                string a = args[i];
                if (string.Equals(a, "-autopilot", StringComparison.OrdinalIgnoreCase)) s_AutoPilot = true;
                else if (string.Equals(a, "-name", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    string name = GameSettings.SanitizeName(args[++i]);
                    s_Name = name.Length > 0 ? name : null;
                }
            }
        }
    }
}
