using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WeTank;
using Xunit;

// The game keeps its state in statics, so every test shares one booted game and runs in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeTank.Tests
{
    /// Boots the game on the stand-in the way example/Program.cs does, and drives it as a user would:
    /// frames, keys, typing and mouse clicks at a widget's place on screen.
    public static class Game
    {
        public const float Frame = 1f / 60f;
        public static readonly string PrefsFile = Path.Combine(Path.GetTempPath(), "wetank-tests-" + Environment.ProcessId + ".txt");
        static bool s_Booted;

        public static void Boot()
        {
            if (s_Booted) return;
            s_Booted = true;
            File.Delete(PrefsFile);
            PlayerPrefs.FilePath = PrefsFile;
            new GameObject("GameRoot").AddComponent<GameRoot>();
            Frames(5);
        }

        /// Back on the main menu with no session, no pause or settings open and no keys held.
        public static void Reset()
        {
            Boot();
            Input.ResetAll();
            if (GameFlow.State != FlowState.MainMenu) Session.Leave();
            if (SettingsPanel.IsOpen) SettingsPanel.Hide();
            if (HudPauseMenu.IsOpen) HudPauseMenu.Hide();
            if (HudLayout.Editing) HudLayout.End();
            Frames(5);
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) EngineLoop.Step(Frame);
        }

        public static void Seconds(float s) => Frames(Mathf.CeilToInt(s / Frame));

        /// Steps until the condition holds; fails the test after the given game seconds.
        public static void Until(Func<bool> done, float seconds = 10f, string what = "condition")
        {
            for (int i = 0; i < seconds / Frame; i++)
            {
                if (done()) return;
                EngineLoop.Step(Frame);
            }
            Assert.True(done(), "timed out waiting for " + what);
        }

        /// Held for two frames, so at least one fixed step sees it held.
        public static void Key(KeyCode key)
        {
            Input.SetKey(key, true);
            Frames(2);
            Input.SetKey(key, false);
            Frames(1);
        }

        public static void Type(string text)
        {
            Input.TypeText(text);
            Frames(2);
        }

        /// Screen-space centre of a widget on an overlay canvas.
        public static Vector2 Centre(RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return (corners[0] + corners[2]) * 0.5f;
        }

        /// A mouse press and release at the point, through the EventSystem.
        public static void ClickAt(Vector2 point, int button = 0)
        {
            Input.SetMousePosition(point);
            Frames(1);
            Input.SetMouseButton(button, true);
            Frames(1);
            Input.SetMouseButton(button, false);
            Frames(2);
        }

        public static void Click(Component widget) => ClickAt(Centre((RectTransform)widget.transform));

        public static void Click(string label) => Click(Button(label));

        /// The shown button whose label reads the text (case ignored).
        public static Button Button(string label)
        {
            var found = UnityEngine.Object.FindObjectsOfType<Button>()
                .Where(b => b.isActiveAndEnabled && Label(b) != null
                            && string.Equals(Label(b).Trim(), label, StringComparison.OrdinalIgnoreCase))
                .ToList();
            Assert.True(found.Count > 0, "no button labelled " + label);
            return found.Last();
        }

        static string Label(Button b) => b.GetComponentInChildren<TMP_Text>()?.text;

        /// Whether any shown text contains the string.
        public static bool Shows(string text) => ShownText(text) != null;

        public static TMP_Text ShownText(string text) => UnityEngine.Object.FindObjectsOfType<TMP_Text>()
            .FirstOrDefault(t => t.isActiveAndEnabled && t.text != null && t.text.Contains(text));
    }
}
