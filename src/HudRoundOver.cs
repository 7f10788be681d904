/*
 * Shows a round-over overlay on its own canvas at sort order 25 while a session is in the
 * RoundOver phase. Update shows or hides the root when the phase changes and plays the win sound
 * on show. It re-renders the banner and standings when marked dirty and rewrites the countdown
 * when its whole-second value changes. It also shows the lobby button only to the host and
 * animates the banner popping in. The dirty flag is set on each show and on
 * MatchClient.LobbyChanged, so lobby updates during the beat refresh the table. The panel height
 * follows the table, and the countdown and button are placed beneath it.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>
    /// The round-over summary beat: winner banner, the standings table, and the countdown back to
    /// the lobby. Drawn over the still-live world until MatchServer moves everyone to the lobby.
    /// </summary>
    public sealed class HudRoundOver : MonoBehaviour
    {
        const float PanelWidth = 720f;
        /// <summary>
        /// The y of the panel's top edge above screen centre; the panel pivot is at its top.
        /// </summary>
        const float PanelTop = 196f;
        const float TableTop = 72f;     // first row, measured under the STANDINGS heading
        /// <summary>
        /// How long the banner takes to scale from 1.6 down to 1.
        /// </summary>
        const float TitlePopSeconds = 0.45f;

        RectTransform m_Root;
        RectTransform m_TitleRt;
        TextMeshProUGUI m_Title;
        RectTransform m_Panel;
        HudStandingsTable m_Table;
        TextMeshProUGUI m_Countdown;
        Button m_Button;   // host-only lobby shortcut - non-hosts watch the countdown
        /// <summary>
        /// Starts true so the first visible frame renders the banner and table.
        /// </summary>
        bool m_Dirty = true;
        bool m_Built;
        bool m_Visible;
        /// <summary>
        /// int.MinValue never equals a real countdown, so the first visible frame writes the text.
        /// It is reset on each show.
        /// </summary>
        int m_ShownSeconds = int.MinValue;
        /// <summary>
        /// This sentinel and the next two differ from any real winner, so the first Refresh always
        /// writes the banner.
        /// </summary>
        int m_ShownWinnerId = int.MinValue;
        int m_ShownWinnerColor = -1;
        string m_ShownWinnerName;
        float m_ShownAt;
        /// <summary>
        /// A reused sort buffer, cleared after each Refresh.
        /// </summary>
        readonly List<PlayerEntry> m_Sorted = new List<PlayerEntry>();

        public static HudRoundOver Create()
        {
            var canvas = UIKit.CreateCanvas("WeTank Round Over", 25);
            var hud = canvas.gameObject.AddComponent<HudRoundOver>();
            hud.Build(canvas);
            return hud;
        }

        void Build(Canvas canvas)
        {
            m_Root = UIKit.Stretch(UIKit.Rect("Round Over", canvas.transform), 0, 0, 0, 0);
            UIKit.Stretch(UIKit.Fill(m_Root, UIKit.Dim, "Dim").rectTransform, 0, 0, 0, 0);

            m_Title = UIKit.Title(m_Root, "ROUND OVER", 130, UIKit.Yellow, TextAlignmentOptions.Center,
                0.25f, "Winner");
            m_TitleRt = m_Title.rectTransform;
            // Wide, so the longest player name ("... WINS!") fits one line.
            UIKit.Place(m_TitleRt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 300f), new Vector2(1800f, 170f));

            // The standings card: frozen final scores.
            var panel = UIKit.Panel(m_Root, UIKit.Cream, 30,
                5f, true, "Standings Panel");
            m_Panel = panel.rectTransform;
            UIKit.Place(m_Panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1f),
                new Vector2(0f, PanelTop), new Vector2(PanelWidth, 300f));

            UIKit.Place(UIKit.Title(m_Panel, "STANDINGS", 44, UIKit.Blue, TextAlignmentOptions.Center,
                    0.22f, "Heading").rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -12f), new Vector2(680f, 56f));
            // A table 660 wide inside the 720 panel, leaving a 30 margin on each side.
            m_Table = new HudStandingsTable(m_Panel, PanelWidth - 60f);
            m_Table.Root.anchoredPosition = new Vector2(0f, -TableTop);

            // Countdown + button both live below the panel, so they never overlap the table.
            m_Countdown = UIKit.Title(m_Root, "", 38, UnityEngine.Color.white, TextAlignmentOptions.Center,
                0.22f, "Countdown");
            UIKit.Place(m_Countdown.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1f),
                Vector2.zero, new Vector2(1000f, 50f));

            m_Button = UIKit.Button(m_Root, "BACK TO LOBBY", UIKit.Blue, UIKit.BlueDark,
                OnBackToLobby, 420f, 88f, 42f, "Back To Lobby");
            var buttonRt = (RectTransform)m_Button.transform;
            buttonRt.anchorMin = new Vector2(0.5f, 0.5f);
            buttonRt.anchorMax = new Vector2(0.5f, 0.5f);
            // With a top pivot, the anchoredPosition y set in Refresh marks the button's top edge.
            buttonRt.pivot = new Vector2(0.5f, 1f);

            m_Root.gameObject.SetActive(false);
            m_Built = true;
            MatchClient.LobbyChanged += OnLobbyChanged;
        }

        void OnDestroy()
        {
            MatchClient.LobbyChanged -= OnLobbyChanged;
        }

        void OnLobbyChanged()
        {
            m_Dirty = true;
        }

        static void OnBackToLobby()
        {
            // Checked again at click time so a non-host or a changed phase does nothing.
            if (Session.IsServer && MatchClient.Phase == MatchPhase.RoundOver)
                MatchServer.HostReturnToLobby();
        }

        void Update()
        {
            if (!m_Built) return;

            bool show = GameFlow.InSession && MatchClient.Phase == MatchPhase.RoundOver;
            if (show != m_Visible)
            {
                m_Visible = show;
                m_Root.gameObject.SetActive(show);
                if (show)
                {
                    m_Dirty = true;
                    m_ShownSeconds = int.MinValue;
                    // The start time of the banner pop, taken on unscaled time.
                    m_ShownAt = Time.unscaledTime;
                    Sfx.Play(SfxId.Win, null, 1f);
                }
            }
            if (!show) return;

            if (m_Dirty)
            {
                m_Dirty = false;
                Refresh();
            }

            // 4.2 seconds left shows 5 and 0.3 shows 1. Zero or less switches to the "..." text.
            int seconds = Mathf.CeilToInt(MatchClient.PhaseSecondsLeft);
            if (seconds != m_ShownSeconds)
            {
                m_ShownSeconds = seconds;
                m_Countdown.text = seconds > 0
                    ? "Back to the lobby in " + HudStyle.Number(seconds)
                    : "Back to the lobby...";
            }

            // Re-evaluated every frame so a change in host status takes effect immediately.
            HudStyle.SetActive(m_Button.gameObject, Session.IsServer);

            // Big-pop landing, tweened on unscaled time: never dependent on the fixed tick clock.
            float t = (Time.unscaledTime - m_ShownAt) / TitlePopSeconds;
            // t runs from 0 to 1 over 0.45 s, taking the scale from 1.6 toward 1. LerpUnclamped
            // lets eased values outside 0..1 through, and t >= 1 snaps the scale to exactly 1.
            HudStyle.SetScale(m_TitleRt, t >= 1f ? 1f : Mathf.LerpUnclamped(1.6f, 1f, HudStyle.EaseOutBack(t)));
        }

        void Refresh()
        {
            LobbySnapshot lobby = MatchClient.Lobby;
            // With no lobby snapshot, the winner is -1 and the banner reads ROUND OVER.
            int winner = lobby != null ? lobby.WinnerId : -1;
            PlayerEntry player = lobby != null && winner >= 0 ? lobby.Find(winner) : null;
            int color = player != null ? player.ColorIndex : -1;
            string name = player != null ? player.Name : null;

            // Banner: the winner's name in their colour, or ROUND OVER.
            if (player != null || winner < 0 || winner != m_ShownWinnerId || m_ShownWinnerName == null)
            {
                // Text and colours are rewritten only when the winner id, colour or name changed.
                if (winner != m_ShownWinnerId || color != m_ShownWinnerColor || !string.Equals(name, m_ShownWinnerName))
                {
                    m_ShownWinnerId = winner;
                    m_ShownWinnerColor = color;
                    m_ShownWinnerName = name;
                    var winnerColor = player != null ? Palette.Get(color) : UIKit.Yellow;
                    m_Title.text = player != null ? (name ?? "").ToUpperInvariant() + " WINS!" : "ROUND OVER";
                    m_Title.color = winnerColor;
                    m_Title.outlineColor = HudStyle.OutlineFor(winnerColor);
                }
            }

            // Same standings order as the in-match scoreboard, so the two tables agree.
            var local = ActorRegistry.LocalPlayer;
            // Falls back to MatchClient.LocalActorId when there is no local player actor.
            int localId = local != null ? local.ActorId : MatchClient.LocalActorId;
            HudSort.Fill(m_Sorted, HudSort.Standings);
            m_Table.Refresh(m_Sorted, localId, winner);
            m_Sorted.Clear();

            // A table 300 tall gives a panel 72+300+26 = 398 tall. countdownY is then 196−398−22 =
            // −224, and the button's top edge sits at −290.
            float height = TableTop + m_Table.Height + 26f;
            m_Panel.sizeDelta = new Vector2(PanelWidth, height);
            float countdownY = PanelTop - height - 22f;   // below the card's bottom edge (pivot y = 1)
            m_Countdown.rectTransform.anchoredPosition = new Vector2(0f, countdownY);
            ((RectTransform)m_Button.transform).anchoredPosition = new Vector2(0f, countdownY - 66f);
        }
    }
}
