// The host's part, which the engine does for a real build: create the game's root object on the
// engine stand-in and run its frame loop in real time until the game quits. The command line is
// passed on as it is (the game reads -name and -autopilot itself).
// With no window, the player's keyboard, mouse and screen are lines on the console (see README):
//   key KEY | hold KEY | release KEY | type TEXT | click LABEL | click X Y | rclick X Y | move X Y | screen
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WeTank;

new GameObject("GameRoot").AddComponent<GameRoot>();
new GameObject("Console Input").AddComponent<ConsoleInput>();
EngineLoop.Run();

/// Turns console lines into input, one step a frame, so a press and its release land in different frames.
sealed class ConsoleInput : MonoBehaviour
{
    readonly ConcurrentQueue<string> m_Lines = new ConcurrentQueue<string>();
    readonly Queue<System.Action> m_Steps = new Queue<System.Action>();

    void Awake()
    {
        DontDestroyOnLoad(gameObject);
        new Thread(() => { string line; while ((line = System.Console.ReadLine()) != null) m_Lines.Enqueue(line); }) { IsBackground = true }.Start();
    }

    void Update()
    {
        if (m_Steps.Count == 0 && m_Lines.TryDequeue(out var line)) Parse(line.Trim());
        if (m_Steps.Count > 0) m_Steps.Dequeue()();
    }

    void Parse(string line)
    {
        string[] w = line.Split(' ', 2);
        string arg = w.Length > 1 ? w[1].Trim() : "";
        switch (w[0])
        {
            case "key": Key(arg, true); m_Steps.Enqueue(() => { }); Key(arg, false); break;
            case "hold": Key(arg, true); break;
            case "release": Key(arg, false); break;
            case "type": m_Steps.Enqueue(() => Input.TypeText(arg)); break;
            case "click": Click(arg, 0); break;
            case "rclick": Click(arg, 1); break;
            case "move": Move(arg); break;
            case "screen": m_Steps.Enqueue(PrintScreen); break;
            default: Debug.Log("[Console] key KEY | hold KEY | release KEY | type TEXT | click LABEL | click X Y | rclick X Y | move X Y | screen"); break;
        }
    }

    void Key(string name, bool down)
    {
        if (System.Enum.TryParse(name, true, out KeyCode key)) m_Steps.Enqueue(() => Input.SetKey(key, down));
        else Debug.Log("[Console] No key " + name);
    }

    void Click(string where, int button)
    {
        if (!Move(where)) return;
        m_Steps.Enqueue(() => Input.SetMouseButton(button, true));
        m_Steps.Enqueue(() => Input.SetMouseButton(button, false));
    }

    /// The pointer moves to X Y or to the shown button LABEL, no button pressed; false when there is no such button.
    bool Move(string where)
    {
        string[] xy = where.Split(' ');
        Vector2 point;
        if (xy.Length == 2 && float.TryParse(xy[0], out float x) && float.TryParse(xy[1], out float y)) point = new Vector2(x, y);
        else
        {
            var target = Shown<Button>().LastOrDefault(b => string.Equals(Label(b), where, System.StringComparison.OrdinalIgnoreCase));
            if (target == null) { Debug.Log("[Console] No button " + where); return false; }
            point = Centre(target);
        }
        m_Steps.Enqueue(() => Input.SetMousePosition(point));
        return true;
    }

    /// What a screen would show: each text and button with its place (pixels from the bottom left).
    static void PrintScreen()
    {
        foreach (var text in Shown<TMP_Text>().Where(t => !string.IsNullOrWhiteSpace(t.text)))
        {
            var button = text.GetComponentInParent<Button>();
            Vector2 at = Centre(button != null ? (Component)button : text);
            Debug.Log($"[Screen] {at.x:F0} {at.y:F0} {(button != null ? "[" + text.text + "]" : text.text)}");
        }
    }

    static IEnumerable<T> Shown<T>() where T : Behaviour =>
        FindObjectsOfType<T>().Where(c => c.isActiveAndEnabled && c.GetComponentInParent<Canvas>() is Canvas canvas
                                          && canvas.enabled && canvas.renderMode == RenderMode.ScreenSpaceOverlay);

    static string Label(Button b) => b.GetComponentInChildren<TMP_Text>()?.text?.Trim();

    static Vector2 Centre(Component c)
    {
        var corners = new Vector3[4];
        ((RectTransform)c.transform).GetWorldCorners(corners);
        return (corners[0] + corners[2]) * 0.5f;
    }
}
