/*
 * Tests the start-up rules. One test runs the example host as a child process and checks that it
 * reaches the main menu, keeps running and leaves its prefs file untouched. The other tests work
 * in-process on static state: the parsed command line, GameSettings and the prefs file that
 * PlayerPrefs.FilePath points at. Each in-process test puts that state back in a finally block so
 * later tests start from the saved name and an empty command line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using WeTank;
using Xunit;

namespace WeTank.Tests
{
    public class StartRulesTests
    {
        // The README's start, as a child process: the built example with -name Ada and its own prefs file.
        [Fact]
        public void ExampleBootsToTheMenuAndKeepsRunning()
        {
            // Trimming the trailing separator makes Name the last folder rather than an empty
            // string.
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
            // From bin/<config>/<framework> under tests/WeTank.Tests, five parents up is the
            // repository root.
            string root = bin.Parent.Parent.Parent.Parent.Parent.FullName;
            // The configuration and framework folder names are reused so the example is taken from
            // the same kind of build as the tests.
            string dll = Path.Combine(root, "example", "bin", bin.Parent.Name, bin.Name, "WeTank.Example.dll");
            string prefs = Path.GetTempFileName();
            // The saved name Zed is checked again at the end, so the -name Ada start must not
            // write over it.
            File.WriteAllText(prefs, "wtt.name\tZed\n");
            // Uses the dotnet host named in the environment when there is one, else dotnet from
            // PATH.
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in new[] { dll, "-name", "Ada" }) psi.ArgumentList.Add(a);
            psi.Environment["WETANK_PREFS"] = prefs;
            using var p = Process.Start(psi);
            try
            {
                string log = "";
                // Collects output lines until the screens are built or the stream ends when the
                // process exits.
                var read = Task.Run(() => { string line; while (!log.Contains("Screens built") && (line = p.StandardOutput.ReadLine()) != null) log += line + "\n"; });
                // An early exit also ends the wait, but then the Contains checks below fail.
                Assert.True(read.Wait(60000), "no start log");
                Assert.Contains("Flow: MainMenu", log);
                foreach (var screen in new[] { "WeTank HUD,", "WeTank Main Menu", "WeTank Lobby", "WeTank Connecting" })
                    Assert.Contains(screen, log);
                // False means the process was still running one second later.
                Assert.False(p.WaitForExit(1000), "the game stopped by itself");
            }
            finally { p.Kill(); p.WaitForExit(); }
            // Read after the kill, so nothing the game wrote at any point is missed.
            Assert.Equal("wtt.name\tZed\n", File.ReadAllText(prefs));
            File.Delete(prefs);
        }

        [Fact]
        public void NameFromCommandLineFillsTheFieldAndKeepsTheSavedName()
        {
            Game.Reset();
            string before = GameSettings.PlayerName;
            // Found before the try so the finally block can reset the field's text.
            var field = UnityEngine.Object.FindObjectsOfType<TMP_InputField>().First(f => f.name == "Name Input");
            try
            {
                GameSettings.PlayerName = "Zed";
                CommandLine.Parse(new[] { "-name", "Ada" });
                Game.Click("PRACTICE VS BOTS");
                Game.Until(() => Game.Shows("Ada"), 5f, "Ada in the lobby");
                // The parsed name is still held after a reset, so the field is refilled with Ada.
                Game.Reset();
                Assert.Equal("Ada", field.text);
                // Saving and reading the file back shows that the command-line name is never
                // stored.
                GameSettings.Save();
                PlayerPrefs.FilePath = Game.PrefsFile;
                Assert.Equal("Zed", PlayerPrefs.GetString("wtt.name"));
            }
            finally
            {
                // An empty argument list clears Ada, so later tests see the saved name again.
                CommandLine.Parse(new string[0]);
                GameSettings.PlayerName = before;
                GameSettings.Save();
                field.SetTextWithoutNotify(before);
            }
        }

        static (string, bool) Parse(params string[] args)
        {
            CommandLine.Parse(args);
            return (CommandLine.Name, CommandLine.AutoPilot);
        }

        [Fact]
        public void CommandLineParsing()
        {
            try
            {
                // A bare word such as "game" is skipped.
                Assert.Equal(("Ada", false), Parse("game", "-name", "Ada"));
                Assert.Equal((null, true), Parse("-AUTOPILOT"));
                Assert.Equal((null, false), Parse());
                // A flag with no value leaves the name null.
                Assert.Equal((null, false), Parse("-name"));
                // A blank value gives no name, and parsing goes on to -autopilot.
                Assert.Equal((null, true), Parse("-name", " \t ", "-autopilot"));
                // Flags match in any case. The bell is dropped, and "Ada Lovelace-King" (17
                // characters) is cut to 12.
                Assert.Equal(("Ada Lovelace", true), Parse("-autopilot", "-Name", "  Ada\u0007 Lovelace-King\n"));
            }
            finally { CommandLine.Parse(new string[0]); }
        }

        [Fact]
        public void SettingsSurviveARestart()
        {
            Game.Reset();
            string saved = File.Exists(Game.PrefsFile) ? File.ReadAllText(Game.PrefsFile) : null, other = Path.GetTempFileName();
            try
            {
                GameSettings.PlayerName = "Bo";
                // Out of range: 99 reads back as the last palette index, and SfxVolume 3 reads
                // back as 1.
                GameSettings.ColorIndex = 99;
                GameSettings.CameraView = 2;
                GameSettings.MinimapEnabled = false;
                GameSettings.MusicVolume = 0.25f;
                GameSettings.SfxVolume = 3f;
                GameSettings.LastJoinCode = "K7Q2XZ";
                GameSettings.Save();
                // An empty prefs file gives the default name, so the values really come from the
                // file.
                PlayerPrefs.FilePath = other;
                Assert.Equal("Player", GameSettings.PlayerName);
                PlayerPrefs.FilePath = Game.PrefsFile;
                Assert.Equal(("Bo", Palette.Count - 1, 2, false), (GameSettings.PlayerName, GameSettings.ColorIndex, GameSettings.CameraView, GameSettings.MinimapEnabled));
                Assert.Equal((0.25f, 1f, "K7Q2XZ"), (GameSettings.MusicVolume, GameSettings.SfxVolume, GameSettings.LastJoinCode));
            }
            finally
            {
                File.Delete(other);
                if (saved == null) File.Delete(Game.PrefsFile); else File.WriteAllText(Game.PrefsFile, saved);
                PlayerPrefs.FilePath = Game.PrefsFile;
            }
        }

        [Fact]
        public void NameSanitising()
        {
            Game.Reset();
            Assert.Equal("", GameSettings.SanitizeName(null));
            Assert.Equal("Ada", GameSettings.SanitizeName("  A\tda\r\n "));
            Assert.Equal("ABCDEFGHIJKL", GameSettings.SanitizeName("ABCDEFGHIJKLMNOP"));
            // The twelfth character is a space. It is cut to, then trimmed, leaving 11.
            Assert.Equal("ABCDEFGHIJK", GameSettings.SanitizeName(" ABCDEFGHIJK  Z"));
            string before = GameSettings.PlayerName;
            try
            {
                GameSettings.PlayerName = "  Cy  ";
                Assert.Equal("Cy", GameSettings.PlayerName);
                // A blank name is ignored and the previous name is kept.
                GameSettings.PlayerName = " \t\n ";
                Assert.Equal("Cy", GameSettings.PlayerName);
                // A blank raw value in the prefs still reads back as the default.
                PlayerPrefs.SetString("wtt.name", "\t ");
                Assert.Equal("Player", GameSettings.PlayerName);
            }
            finally { GameSettings.PlayerName = before; }
        }
    }
}
