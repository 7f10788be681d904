using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WeTank;
using Xunit;
using Object = UnityEngine.Object;

namespace WeTank.Tests
{
    /// The main menu, the connecting overlay, the lobby and the settings panel, driven by clicks and typing.
    public class MenuScreenTests
    {
        /// <summary>
        /// Root object names: `Find` matches a component only when its `transform.root.name` equals
        /// one of these.
        /// </summary>
        const string Menu = "WeTank Main Menu", Lobby = "WeTank Lobby", Set = "WeTank Settings";

        [Fact]
        public void NameIsSanitisedKeptAndNeverBlank()
        {
            Game.Reset();
            var field = Find<TMP_InputField>(Menu, "Name Input");
            Game.Click(field);
            Game.Type(" Zed!_the.Great"); // "!" is refused, 12 characters fit, the spaces are trimmed
            Game.Key(KeyCode.Return);
            Assert.Equal("Zed_the.Gre", field.text);
            // Reading from disk shows that Return already wrote the name to the prefs file, not
            // just to memory.
            Assert.Equal("Zed_the.Gre", Saved("wtt.name"));
            Game.Click(field);
            Game.Key(KeyCode.Backspace);          // all of it was selected
            Game.Key(KeyCode.Return);
            // A name that ends up blank is refused, and the previous one comes back both in the
            // field and in `GameSettings`.
            Assert.Equal("Zed_the.Gre", field.text);
            Assert.Equal("Zed_the.Gre", GameSettings.PlayerName);
            Game.Click(field);
            // Puts back the name that the other tests expect.
            Game.Type("Player\n");
        }

        [Fact]
        public void PickedColourIsShownAndKept()
        {
            Game.Reset();
            Game.Click(Find<ColorPickerCell>(Menu, "Colour 6"));
            // Exactly one cell on the menu canvas has its Ring showing, so picking a colour clears
            // the old ring.
            Assert.Equal(new[] { "Colour 6" }, Object.FindObjectsOfType<ColorPickerCell>()
                .Where(c => c.transform.root.name == Menu && c.transform.Find("Ring").gameObject.activeSelf).Select(c => c.name));
            var name = Find<TextMeshProUGUI>(Menu, "Colour Name");
            Assert.Equal("PINK", name.text);
            Assert.Equal(Palette.Get(6), name.color);
            var block = new MaterialPropertyBlock();
            // The tint goes through a property block on slot 0 of the first preview renderer whose
            // first material name doesn't start with "Fixed".
            GameObject.Find("WeTank Tank Preview").GetComponentsInChildren<Renderer>()
                .First(r => !r.sharedMaterials[0].name.StartsWith("Fixed")).GetPropertyBlock(block, 0);
            Assert.Equal(Palette.Get(6), block.GetColor("_Color"));
            Assert.Equal("6", Saved("wtt.color"));
            // Back to colour 0, the choice the other tests start from.
            Game.Click(Find<ColorPickerCell>(Menu, "Colour 0"));
        }

        [Fact]
        public void BotsStepperStaysWithinOneToFive()
        {
            Game.Reset();
            var count = Find<TextMeshProUGUI>(Menu, "Bot Count");
            // Six presses are more than the room above the reset count, so the count stops at 5
            // and the + button turns off.
            for (int i = 0; i < 6; i++) Game.Click("+");
            Assert.Equal("5", count.text);
            Assert.False(Game.Button("+").interactable);
            for (int i = 0; i < 6; i++) Game.Click("-");
            Assert.Equal("1", count.text);
            // `GetInt` reads the in-memory prefs, since only QUIT or closing writes to disk.
            Assert.Equal(1, PlayerPrefs.GetInt("wtt.practicebots"));
            // From 1, two presses give 3, the bot count the lobby test relies on.
            Game.Click("+"); Game.Click("+");
            Assert.Equal("3", count.text);
        }

        [Fact]
        public void ShortJoinCodeShowsTheErrorBanner()
        {
            Game.Reset();
            var banner = Find<Image>(Menu, "Error Banner");
            TypeCode("a-b");
            // The field upper-cases letters and drops the dash, so "a-b" becomes "AB", which is
            // too short to join.
            Assert.Equal("AB", Find<TMP_InputField>(Menu, "Join Code").text);
            Game.Click("JOIN");
            Assert.True(banner.gameObject.activeInHierarchy);
            Assert.Equal(UIKit.Red, banner.color);
            Assert.True(Game.Shows("Type the join code"));
            Game.Click("X");
            // The banner gets 20 frames to go away after X.
            Game.Frames(20);
            Assert.False(banner.gameObject.activeInHierarchy);
            Game.Click("JOIN");
            // The banner is still shown 11 s after the click but gone by 12.5 s, so it hides on
            // its own somewhere between the two.
            Wait(11f);
            Assert.True(banner.gameObject.activeInHierarchy);
            Wait(1.5f);
            Assert.False(banner.gameObject.activeInHierarchy);
            // An empty code leaves the field clear for later tests.
            TypeCode("");
        }

        [Fact]
        public void QuitSavesAndAsksTheProgramToEnd()
        {
            Game.Reset();
            Game.Click("+");                      // a change that only QUIT writes to disk
            int asked = 0;
            // Counts how often the quit is asked for and returns false, so the test process keeps
            // running.
            Func<bool> veto = () => { asked++; return false; };
            Application.wantsToQuit += veto;
            try { Game.Click("QUIT"); }
            finally
            {
                Application.wantsToQuit -= veto;
                // Session took note of the quit; the veto kept the game running.
                typeof(Session).GetField("s_Quitting", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            }
            // A single QUIT click raises exactly one quit request.
            Assert.Equal(1, asked);
            Assert.False(EngineLoop.QuitRequested);
            // The reset count of 3 plus the one press gives "4", now on disk because QUIT saved
            // it.
            Assert.Equal("4", Saved("wtt.practicebots"));
            // Undoes the press so the bot count is back to its start.
            Game.Click("-");
        }

        [Fact]
        public void ConnectingOverlayShowsTheStatusAndCancels()
        {
            Game.Reset();
            string code = DeadEndCode();
            try
            {
                TypeCode(code);
                Game.Click("JOIN");
                // Waits up to 60 s for the relay lookup, after which the join sits on a port where
                // nobody listens.
                Game.Until(() => Game.Shows("Connecting to the host..."), 60f);
                Assert.Equal(FlowState.Connecting, GameFlow.State);
                Assert.True(Game.Shows("CONNECTING"));
                Game.Click("PRACTICE VS BOTS");  // the menu underneath takes no clicks meanwhile
                Assert.Equal(FlowState.Connecting, GameFlow.State);
                // CANCEL returns straight to the menu with JOIN usable again and no error banner,
                // so a cancel isn't treated as a failure.
                Game.Click("CANCEL");
                Assert.Equal(FlowState.MainMenu, GameFlow.State);
                Assert.False(Game.Shows("CONNECTING"));
                Assert.True(Game.Button("JOIN").interactable);
                Assert.False(Find<Image>(Menu, "Error Banner").gameObject.activeInHierarchy);
            }
            finally { File.Delete(RelayFile(code)); TypeCode(""); }
        }

        [Fact]
        public void FailedJoinsComeBackToTheMenuWithTheReason()
        {
            Game.Reset();
            TypeCode("QQQQQQ");                  // no host ever made this code
            Game.Click("JOIN");
            // A code the relay doesn't know sends the flow back to the menu with a "No game found"
            // reason.
            Game.Until(() => GameFlow.State == FlowState.MainMenu && Game.Shows("No game found"), 60f);
            string code = DeadEndCode();
            try
            {
                TypeCode(code);
                Game.Click("JOIN");
                Game.Until(() => Game.Shows("Connecting to the host..."), 60f);
                // Still connecting after 24 s but back on the menu by 26 s, so the connect
                // deadline falls between the two.
                Wait(24f);
                Assert.Equal(FlowState.Connecting, GameFlow.State);
                Wait(2f);
                Assert.Equal(FlowState.MainMenu, GameFlow.State);
                Assert.True(Game.Shows("Couldn't connect to the host (timed out)."));
            }
            finally { File.Delete(RelayFile(code)); TypeCode(""); }
        }

        [Fact]
        public void LobbyShowsCodeSeatsColoursReadyAndLeave()
        {
            Game.Reset();
            var code = Find<TextMeshProUGUI>(Lobby, "Join Code");
            // HOST ONLINE can take a real service round trip, hence the 60 s allowance before the
            // lobby label shows.
            Game.Click("HOST ONLINE");
            Game.Until(() => code.isActiveAndEnabled, 60f);
            // The label is "JOIN CODE" and two spaces followed by the session's code.
            Assert.Equal("JOIN CODE  " + Session.JoinCode, code.text);
            Game.Click("LEAVE");
            Assert.Equal(FlowState.MainMenu, GameFlow.State);
            Assert.False(code.isActiveAndEnabled);

            // The colour is picked on the menu so the lobby swatch can be checked against it.
            Game.Click(Find<ColorPickerCell>(Menu, "Colour 3"));
            Game.Click("PRACTICE VS BOTS");
            Game.Until(() => code.isActiveAndEnabled, 5f);
            // In practice the code label shows the mode title instead of a code.
            Assert.Equal("PRACTICE VS BOTS", code.text);
            var rows = Object.FindObjectsOfType<Transform>().Where(t => t.name.StartsWith("Player ") && t.root.name == Lobby).ToList();
            // Rows are the lobby's "Player ..." transforms.
            Assert.Equal(4, rows.Count);         // you and the menu's 3 bots
            string Text(Transform row, string part) => row.Find(part).GetComponent<TMP_Text>().text;
            Color Swatch() => rows[0].Find("Swatch").GetComponent<Image>().color;
            Assert.Equal(GameSettings.PlayerName + "  (you)", Text(rows[0], "Name"));
            Assert.Equal("NOT READY", Text(rows[0], "Status"));
            Assert.Equal(Palette.Get(3), Swatch());
            Assert.All(rows.Skip(1), r => Assert.Equal("READY", Text(r, "Status")));
            Assert.EndsWith("(bot)", Text(rows[1], "Name"));
            // Colour 0 belongs to the first bot: its cell is marked taken and shows the first
            // letter of that bot's name.
            var taken = Find<ColorPickerCell>(Lobby, "Colour 0");
            Assert.True(taken.Taken);
            Assert.Equal(Text(rows[1], "Name").Substring(0, 1), taken.GetComponentInChildren<TMP_Text>().text);

            Game.Click(taken);                   // another player's colour stays theirs
            Assert.Equal(Palette.Get(3), Swatch());
            Game.Click(Find<ColorPickerCell>(Lobby, "Colour 7"));
            // The swatch gets two frames to pick up the new colour.
            Game.Frames(2);
            Assert.Equal(Palette.Get(7), Swatch());
            Assert.Equal(7, GameSettings.ColorIndex);

            Game.Click("READY");                 // the bots always are: the match starts
            // The countdown phase hides the lobby.
            Game.Until(() => MatchClient.Phase == MatchPhase.Countdown, 3f);
            Game.Frames(2);
            Assert.False(code.isActiveAndEnabled);
            // Leaves the session directly, then restores colour 0 on the menu.
            Session.Leave();
            Game.Frames(2);
            Game.Click(Find<ColorPickerCell>(Menu, "Colour 0"));
        }

        [Fact]
        public void SettingsApplyAtOnceAndSaveOnClose()
        {
            Game.Reset();
            Game.Click("SETTINGS");
            Assert.True(SettingsPanel.IsOpen);
            PlayerPrefs.SetString("wtt.hud.minimap", "0.5000,0.5000");   // a spot an earlier run saved
            PlayerPrefs.Save();
            // RESET removes the saved minimap spot both from the prefs file and from
            // `PlayerPrefs`.
            Game.Click("RESET");
            Assert.Null(Saved("wtt.hud.minimap"));
            Assert.Equal("", PlayerPrefs.GetString("wtt.hud.minimap"));
            bool full = Screen.fullScreen;
            // Two presses of the toggle bring fullscreen back to where it started.
            Game.Click(Find<Button>(Set, "Fullscreen Toggle"));
            Assert.Equal(!full, Screen.fullScreen);
            Game.Click(Find<Button>(Set, "Fullscreen Toggle"));
            Assert.Equal(full, Screen.fullScreen);
            // A quarter of the track gives a music volume near 0.25, checked within 0.2 to 0.3.
            ClickSlider(Find<Slider>(Set, "Music Slider"), 0.25f);
            var music = GameObject.Find("WeTank Music").GetComponents<AudioSource>();
            // Every music source follows the setting to three decimals while the panel is open.
            Assert.All(music, s => Assert.Equal(GameSettings.MusicVolume, s.volume, 3));
            Assert.InRange(GameSettings.MusicVolume, 0.2f, 0.3f);
            var pool = GameObject.Find("WeTank Sfx").GetComponentsInChildren<AudioSource>();
            ClickSlider(Find<Slider>(Set, "Sfx Slider"), 0.5f, () =>   // while held, the used sources follow
                Assert.All(pool.Where(a => a.clip != null), a => Assert.Equal(GameSettings.SfxVolume, a.volume, 3)));
            Assert.InRange(GameSettings.SfxVolume, 0.45f, 0.55f);
            Assert.Equal(GameSettings.SfxVolume, pool.Single(a => a.isPlaying).volume, 3);   // the release click

            Game.Click("ISO");
            Assert.Equal((int)CameraView.Isometric, GameSettings.CameraView);
            Game.Click(Find<Button>(Set, "Minimap Toggle"));
            Assert.False(Minimap.Visible);
            Assert.False(GameSettings.MinimapEnabled);
            // Before CLOSE, the disk still holds the old music volume.
            Assert.NotEqual(GameSettings.MusicVolume.ToString("R"), Saved("wtt.music"));

            // CLOSE writes the music volume in round-trip ("R") form, the minimap as "0" and the
            // camera as its enum number.
            Game.Click("CLOSE");
            Assert.False(SettingsPanel.IsOpen);
            Assert.Equal(GameSettings.MusicVolume.ToString("R"), Saved("wtt.music"));
            Assert.Equal("0", Saved("wtt.minimap"));
            Assert.Equal(((int)CameraView.Isometric).ToString(), Saved("wtt.camera"));

            Game.Click("SETTINGS");             // put things back for the other tests
            Game.Click("CHASE");
            Game.Click(Find<Button>(Set, "Minimap Toggle"));
            ClickSlider(Find<Slider>(Set, "Music Slider"), 0.8f);
            ClickSlider(Find<Slider>(Set, "Sfx Slider"), 0.8f);
            Game.Click("CLOSE");
            // Leaves the window at 1920 by 1080, windowed.
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
        }

        [Fact]
        public void VrRowOnlyWhereVrIsSupported()
        {
            Game.Reset();
            // Saves the platform override so the finally block can restore it.
            var was = Application.PlatformOverride;
            try
            {
                foreach (bool vr in new[] { false, true })
                {
                    // A fresh run on a machine with or without VR: the panel is built on first show.
                    Application.PlatformOverride = vr ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
                    // Removing the panel makes the next SETTINGS build it afresh under the current
                    // platform.
                    DropSettingsPanel();
                    Game.Click("SETTINGS");
                    Assert.Equal(vr, Game.Shows("VR HEADSET"));
                    Game.Click("CLOSE");
                }
            }
            finally
            {
                // Restores the platform and drops the panel, so later tests build it under the
                // real platform.
                Application.PlatformOverride = was;
                DropSettingsPanel();
            }
        }

        /// <summary>
        /// `DestroyImmediate` removes the panel at once, unlike `Destroy`, which waits for the end
        /// of the frame, so the next SETTINGS click cannot find the old one.
        /// </summary>
        static void DropSettingsPanel()
        {
            var panel = GameObject.Find(Set);
            if (panel != null) Object.DestroyImmediate(panel);
        }

        /// Long waits in quarter-second frames.
        static void Wait(float seconds)
        {
            // Rounds up to whole steps: 11 s is 44 steps, while 1.1 s runs 5 steps, or 1.25 s.
            for (float t = 0f; t < seconds; t += 0.25f) EngineLoop.Step(0.25f);
        }

        /// <summary>
        /// Includes inactive objects and throws when nothing matches, because `First` has no
        /// default.
        /// </summary>
        static T Find<T>(string canvas, string name) where T : Component =>
            Object.FindObjectsOfType<T>(true).First(c => c.name == name && c.transform.root.name == canvas);

        /// What the prefs file on disk holds for the key (null when absent).
        static string Saved(string key) => File.ReadAllLines(Game.PrefsFile).Select(l => l.Split('\t'))
            .Where(p => p[0] == key).Select(p => p[1]).FirstOrDefault();

        static void TypeCode(string code)
        {
            Game.Click(Find<TMP_InputField>(Menu, "Join Code"));
            // Clicking selects the whole field, so one Backspace clears it before typing.
            Game.Key(KeyCode.Backspace);
            Game.Type(code);
            Game.ClickAt(new Vector2(1700f, 500f));   // a press on nothing leaves the field
        }

        /// A press (held while `held` runs) and release on the slider's track at that fraction of its width.
        static void ClickSlider(Slider slider, float at, Action held = null)
        {
            // `GetWorldCorners` fills bottom-left, top-left, top-right and bottom-right, so `c[0]`
            // to `c[3]` runs along the bottom edge, and adding half the height puts the point
            // mid-track; for example, `at` = 0.25 lands a quarter of the way along.
            var c = new Vector3[4];
            ((RectTransform)slider.handleRect.parent).GetWorldCorners(c);
            Input.SetMousePosition(Vector2.Lerp(c[0], c[3], at) + new Vector2(0f, (c[1].y - c[0].y) / 2f));
            // One frame with the pointer in place before pressing.
            Game.Frames(1);
            Input.SetMouseButton(0, true);
            Game.Frames(1);
            // The optional `held` callback runs between press and release, while the handle is
            // still held.
            held?.Invoke();
            Input.SetMouseButton(0, false);
            // Two frames after release let the release and its click sound land.
            Game.Frames(2);
        }

        static string RelayFile(string code) => Path.Combine(Path.GetTempPath(), "wetank-relay", code);

        /// A join code the stand-in relay knows, for a port where nobody answers: the join stays in flight.
        static string DeadEndCode()
        {
            // Binding port 0 makes the system choose a free port, and stopping at once leaves that
            // port with no listener.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // "T" followed by five digits; `Next` excludes its upper bound, so the digits run from
            // 10000 to 99998.
            string code = "T" + new System.Random().Next(10000, 99999);
            Directory.CreateDirectory(Path.GetDirectoryName(RelayFile(code)));
            // The relay file holds the port, then this process's id, each on its own line.
            File.WriteAllText(RelayFile(code), port + "\n" + Environment.ProcessId + "\n");
            return code;
        }
    }
}
