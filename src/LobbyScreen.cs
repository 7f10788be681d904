using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    /// The waiting room of a session: the join code (or that it is practice), every seat with
    /// its colour and whether it is ready, the colour grid (colours other players hold show
    /// their initial), READY and LEAVE. The match starts once every human is ready.
    public sealed class LobbyScreen : MonoBehaviour
    {
        const float PanelWidth = 820f;
        const float RowWidth = 700f;

        /// <summary>One seat line, pooled; lines beyond the seat count are hidden.</summary>
        sealed class Row
        {
            public GameObject Go;
            public Image Swatch;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Status;
        }

        GameObject m_Root;
        RectTransform m_List;
        readonly List<Row> m_Rows = new List<Row>();
        TextMeshProUGUI m_Code;
        ColorPickerGrid m_Colors;
        Button m_Ready;
        bool m_Visible;
        bool m_Dirty = true;

        internal static LobbyScreen Create()
        {
            var canvas = UIKit.CreateCanvas("WeTank Lobby", 21);
            try
            {
                var screen = canvas.gameObject.AddComponent<LobbyScreen>();
                screen.Build(canvas);
                return screen;
            }
            catch (System.Exception)
            {
                // No half-built lobby stays in the scene.
                Destroy(canvas.gameObject);
                throw;
            }
        }

        void Build(Canvas canvas)
        {
            var root = UIKit.Stretch(UIKit.Rect("Root", canvas.transform));
            m_Root = root.gameObject;

            var panel = UIKit.Panel(root, UIKit.Cream, 36, 6f, true, "Lobby Panel");
            var rt = panel.rectTransform;
            UIKit.Place(rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(PanelWidth, 0f));
            UIKit.VBox(rt, 12f, new RectOffset(40, 40, 24, 32), TextAnchor.UpperCenter);
            UIKit.FitContent(panel);

            UIKit.Size(UIKit.Title(rt, "LOBBY", 80f, UIKit.Yellow, TextAlignmentOptions.Center, 0.24f, "Title"),
                RowWidth, 90f);
            m_Code = UIKit.Title(rt, "", 40f, UIKit.Blue, TextAlignmentOptions.Center, 0f, "Join Code");
            UIKit.Size(m_Code, RowWidth, 50f);

            var card = MenuWidgets.Card(rt, UIKit.CreamDark, 24, 0f, "Players");
            m_List = card.rectTransform;
            UIKit.VBox(m_List, 6f, new RectOffset(18, 18, 12, 12), TextAnchor.UpperCenter);
            UIKit.Size(card, RowWidth);
            UIKit.FitContent(card);

            UIKit.Size(MenuWidgets.Label(rt, "YOUR COLOUR", 30f, UIKit.TextDark, TextAlignmentOptions.Center,
                "Colour Label"), RowWidth, 40f);
            m_Colors = ColorPickerGrid.Create(rt, 64f, 54f, 8f, 5, "Colour Grid");
            m_Colors.Picked = OnColorPicked;

            UIKit.Size(UIKit.Text(rt, "The match starts when every player is ready.", 24f, UIKit.GreyDark,
                TextAlignmentOptions.Center, "Hint"), RowWidth, 32f);

            var buttons = UIKit.Rect("Buttons", rt);
            UIKit.HBox(buttons, 20f);
            UIKit.Size(buttons, RowWidth, 88f);
            m_Ready = UIKit.Button(buttons, "READY", UIKit.Green, UIKit.GreenDark, OnReady, 340f, 88f, 44f, "Ready");
            UIKit.Button(buttons, "LEAVE", UIKit.Red, UIKit.RedDark, OnLeave, 340f, 88f, 44f, "Leave");

            m_Root.SetActive(false);
            MatchClient.LobbyChanged += MarkDirty;
            GameFlow.Changed += MarkDirty;
        }

        void OnDestroy()
        {
            MatchClient.LobbyChanged -= MarkDirty;
            GameFlow.Changed -= MarkDirty;
        }

        void MarkDirty()
        {
            m_Dirty = true;
        }

        void Update()
        {
            bool show = GameFlow.InSession && MatchClient.Phase == MatchPhase.Lobby;
            if (show != m_Visible)
            {
                m_Visible = show;
                if (!show) HudStyle.ReleaseSelection(m_Root.transform);
                m_Root.SetActive(show);
                m_Dirty = true;
            }
            if (!show || !m_Dirty) return;
            m_Dirty = false;
            Refresh();
        }

        void Refresh()
        {
            MenuWidgets.SetText(m_Code, Session.IsPractice ? "PRACTICE VS BOTS" : "JOIN CODE  " + Session.JoinCode);
            var lobby = MatchClient.Lobby;
            var players = lobby != null ? lobby.Players : null;
            int count = players != null ? players.Count : 0;
            PlayerEntry me = lobby != null ? lobby.Find(MatchClient.LocalActorId) : null;

            m_Colors.ClearTaken();
            for (int i = 0; i < count; i++)
            {
                var p = players[i];
                var row = i < m_Rows.Count ? m_Rows[i] : CreateRow(i);
                HudStyle.SetActive(row.Go, true);
                row.Swatch.color = Palette.Get(p.ColorIndex);
                MenuWidgets.SetText(row.Name, (p.Name ?? "") + (p == me ? "  (you)" : p.Kind == TankKind.Bot ? "  (bot)" : ""));
                MenuWidgets.SetText(row.Status, p.Ready ? "READY" : "NOT READY");
                row.Status.color = p.Ready ? UIKit.GreenDark : UIKit.GreyDark;
                if (p != me) m_Colors.SetTaken(p.ColorIndex, Initial(p.Name));
            }
            for (int i = count; i < m_Rows.Count; i++) HudStyle.SetActive(m_Rows[i].Go, false);

            m_Colors.SetSelected(me != null ? me.ColorIndex : GameSettings.ColorIndex);
            bool ready = me != null && me.Ready;
            UIKit.SetButtonLabel(m_Ready, ready ? "NOT READY" : "READY");
            UIKit.SetButtonColors(m_Ready, ready ? UIKit.Grey : UIKit.Green, ready ? UIKit.GreyDark : UIKit.GreenDark);
        }

        Row CreateRow(int index)
        {
            var row = new Row();
            var rt = UIKit.Rect("Player " + index, m_List);
            UIKit.HBox(rt, 14f, null, TextAnchor.MiddleLeft);
            UIKit.Size(rt, RowWidth - 36f, 52f);
            row.Go = rt.gameObject;
            row.Swatch = UIKit.Fill(rt, Color.white, "Swatch");
            row.Swatch.sprite = UIKit.RoundedSprite(10);
            row.Swatch.type = Image.Type.Sliced;
            HudStyle.AddOutline(row.Swatch, UIKit.Ink, 2f);
            UIKit.Size(row.Swatch, 40f, 40f);
            row.Name = MenuWidgets.Label(rt, "", 32f, UIKit.TextDark, TextAlignmentOptions.Left, "Name");
            UIKit.Size(row.Name, 400f, 48f, 1f);
            row.Status = MenuWidgets.Label(rt, "", 28f, UIKit.GreyDark, TextAlignmentOptions.Right, "Status");
            UIKit.Size(row.Status, 190f, 48f);
            m_Rows.Add(row);
            return row;
        }

        static string Initial(string name)
        {
            name = (name ?? "").Trim();
            return name.Length > 0 ? char.ToUpperInvariant(name[0]).ToString() : "?";
        }

        void OnColorPicked(int index)
        {
            // A colour another player holds can't be taken (the cell already buzzed).
            if (m_Colors.IsTaken(index)) return;
            index = Palette.Clamp(index);
            GameSettings.ColorIndex = index;
            GameSettings.Save();
            m_Colors.SetSelected(index);
            MatchClient.SendProfile(GameSettings.PlayerName, index);
        }

        void OnReady()
        {
            UIKit.ClearSelection();
            var lobby = MatchClient.Lobby;
            var me = lobby != null ? lobby.Find(MatchClient.LocalActorId) : null;
            MatchClient.SendReady(!(me != null && me.Ready));
        }

        static void OnLeave()
        {
            UIKit.ClearSelection();
            Session.Leave();
        }
    }
}
