/*
 * Builds and runs the in-match HUD on one canvas, with each group of elements parented to a
 * HudPanel frame or to the stretched root. Create builds every element and subscribes to match,
 * flow and camera events. The event handlers only raise dirty flags, record the local death, or
 * push lines into the feed pool. Update runs each frame: it decides visibility from the session
 * and match phase, re-lays the scoreboard when it is dirty or the width has changed, then calls
 * one update method per element. Each of those methods caches the last value it drew, so UI
 * objects are touched only when a value changes. The scoreboard and the Tab board share one
 * scratch list, and each clears it after use.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>The in-match play HUD. Scoreboard chips and kill feed at the top, the destruction banner
    /// in the middle, shield, ammo and bombs at the bottom, plus the camera/bird's-eye readout, a small
    /// network status, a controls card shown once, and the "hold Tab" scoreboard. Each group rides a
    /// <see cref="HudPanel"/>, so the same layout works flat or in VR.</summary>
    public sealed class HudScreen : MonoBehaviour
    {
        // Scoreboard chips.
        private const float ChipTop = 40f, ChipHeight = 84f, ChipSpacing = 10f;
        /// <summary>
        /// The chip width is the budget shared out over the players and clamped to this range. For
        /// example, a 980 budget with 4 players gives (980 - 30) / 4 = 237.5, which clamps to 210.
        /// </summary>
        private const float ChipMinWidth = 150f, ChipMaxWidth = 210f;
        /// <summary>
        /// ScoresWidth is the chip budget in VR and the scores panel's initial width.
        /// ChipRowMaxWidth caps the flat budget on wide screens.
        /// </summary>
        private const float ScoresWidth = 980f, ChipRowMaxWidth = 1120f;
        /// <summary>
        /// At the 1920 fallback width the flat budget is 1920 - 2 * 470 = 980, the same as
        /// ScoresWidth.
        /// </summary>
        private const float FeedReserve = 470f;            // room kept free on each side of the chip row
        /// <summary>
        /// Reused every time RefreshScoreboard resizes the scores panel, so only its width ever
        /// changes.
        /// </summary>
        private const float ScoresHeight = 134f;

        // Kill feed: the most recent lines, newest on the top row; older ones are pushed down.
        private const int FeedCapacity = 5;
        /// <summary>
        /// With five lines, FeedHeight works out to 5 * 40 + 4 * 6 = 224.
        /// </summary>
        private const float FeedLineHeight = 40f, FeedSpacing = 6f;
        /// <summary>
        /// Seconds on unscaled time, inside the 5-second life that AddFeedLine gives each line.
        /// </summary>
        private const float FeedFadeOut = 0.6f, FeedFadeIn = 0.15f;
        private const float FeedWidth = 480f, FeedHeight = FeedCapacity * FeedLineHeight + (FeedCapacity - 1) * FeedSpacing;

        /// <summary>
        /// PeekMeterWidth also sets the width of the network panel, so the two bottom readouts line
        /// up.
        /// </summary>
        private const float ViewWidth = 640f, ViewHeight = 122f, PeekMeterWidth = 230f;
        /// <summary>
        /// Counted on unscaled time from the frame the phase first turns to Playing.
        /// </summary>
        private const float ControlsCardSeconds = 8f;
        /// <summary>
        /// UpdateNet reads the session no more often than this.
        /// </summary>
        private const float NetRefreshInterval = 0.5f;
        /// <summary>
        /// BoardTableTop places the standings table under the title and subtitle, and it is also
        /// added into the card height in UpdateBoard.
        /// </summary>
        private const float BoardWidth = 760f, BoardTableTop = 134f;  // Tab board geometry

        // Pill tints.
        private static readonly Color s_PillColor = new Color(0f, 0f, 0f, 0.4f);
        /// <summary>
        /// The normal feed pill. Lines that involve the local player use the nearly opaque tint
        /// below instead.
        /// </summary>
        private static readonly Color s_FeedColor = new Color(0f, 0f, 0f, 0.5f);
        private static readonly Color s_FeedLocalColor = new Color(0.1f, 0.08f, 0.04f, 0.92f);
        /// <summary>
        /// Also used for spent ammo pips and bomb icons.
        /// </summary>
        private static readonly Color s_EmptyPip = new Color(0f, 0f, 0f, 0.4f);

        // The controls card shows exactly once per process, however many times the match runs.
        private static bool s_ControlsCardShown;

        /// <summary>A scoreboard chip. Holds references so the refresh walks a flat list; the ShownX
        /// value starts as NaN, a value no real layout holds, so the first apply always positions and
        /// sizes the chip.</summary>
        private sealed class ScoreChip
        {
            /// <summary>
            /// References and cached values for one chip. ApplyChip compares each incoming value
            /// with its Shown field and writes to the UI only on a difference.
            /// </summary>
            public RectTransform Rt;
            public CanvasGroup Group;
            public GameObject Highlight;
            public Image Swatch;
            public TextMeshProUGUI Name, Kills;

            /// <summary>
            /// ShownColor -1 and ShownKills int.MinValue force the first ApplyChip to write colour
            /// and kills. ShownAlive true and ShownLocal false match a freshly built chip, which
            /// has full alpha and a hidden highlight.
            /// </summary>
            public string ShownName;
            public bool ShownLocal;
            public int ShownColor = -1;
            public int ShownKills = int.MinValue;
            public bool ShownAlive = true;
            public float ShownX = float.NaN;
            public float ShownWidth = -1f;
        }

        /// <summary>One reusable feed line; Seq orders the lines by age.</summary>
        private sealed class FeedLine
        {
            public RectTransform Rt;
            public CanvasGroup Group;
            public Image Background;
            public Outline Highlight;
            public TextMeshProUGUI Text;
            /// <summary>
            /// Active marks a slot in use. Born and Expires are unscaled times. Y is the current
            /// animated offset that UpdateFeed eases toward the line's row.
            /// </summary>
            public bool Active;
            public int Seq;          // monotonic stamp: higher = newer
            public float Born, Expires, Y;
        }

        /// <summary>
        /// Read by the static ShowLocalNotice. The last Create wins, and OnDestroy clears it only
        /// when it still points at the instance being destroyed.
        /// </summary>
        private static HudScreen s_Instance;

        private Canvas m_Canvas;
        private RectTransform m_Root;
        /// <summary>
        /// Set at the end of Build. Update and ShowLocalNotice do nothing until it is set.
        /// </summary>
        private bool m_Built;
        /// <summary>
        /// Mirrors the canvas's enabled state, so SetVisible runs only on a change.
        /// </summary>
        private bool m_Visible;
        private readonly List<HudPanel> m_Panels = new List<HudPanel>();
        /// <summary>
        /// Reset to Lobby when the HUD hides, so the phase-change branch in Update fires again on
        /// the next showing.
        /// </summary>
        private MatchPhase m_LastPhase;
        /// <summary>
        /// Starts at -1 so the first Update always records a width and marks the scoreboard dirty.
        /// </summary>
        private float m_LayoutWidth = -1f;
        /// <summary>
        /// int.MinValue forces the header caption to be written on the first refresh.
        /// </summary>
        private int m_HeaderLimit = int.MinValue;

        // Panels.
        private HudPanel m_ScoresPanel;
        private HudPanel m_FeedPanel;
        private HudPanel m_LoadoutPanel;
        private HudPanel m_ViewPanel;
        private HudPanel m_NetPanel;

        // Scoreboard.
        private TextMeshProUGUI m_Header;
        private RectTransform m_ChipRow;
        private readonly List<ScoreChip> m_Chips = new List<ScoreChip>();
        /// <summary>
        /// Scratch list filled by HudSort and cleared again by both RefreshScoreboard and
        /// UpdateBoard, so neither sees the other's rows.
        /// </summary>
        private readonly List<PlayerEntry> m_Sorted = new List<PlayerEntry>();
        /// <summary>
        /// Raised by events, phase and width changes, and SetVisible; consumed once per frame in
        /// Update.
        /// </summary>
        private bool m_ScoreDirty = true;

        // Kill feed.
        private RectTransform m_FeedRoot;
        /// <summary>
        /// Increments for every added line, so the newest line always has the highest Seq.
        /// </summary>
        private int m_FeedSeq;
        private readonly FeedLine[] m_Feed = new FeedLine[FeedCapacity];
        /// <summary>
        /// The cap on a feed pill's width. RefreshScoreboard keeps it equal to the feed panel's
        /// current width.
        /// </summary>
        private float m_FeedWidth = FeedWidth;
        /// <summary>
        /// Replaced in Build by the glyph HudStyle picks for the body font.
        /// </summary>
        private string m_Separator = ">";

        // Death banner.
        private RectTransform m_DeathRoot;
        private RectTransform m_DeathTitle;
        private TextMeshProUGUI m_DeathBy;
        private TextMeshProUGUI m_DeathTimer;
        /// <summary>
        /// m_DeathShownAt times the title's pop-in. m_DeathByDirty makes the killer text be
        /// rewritten on the next visible frame.
        /// </summary>
        private bool m_DeathShown;
        private float m_DeathShownAt;
        private bool m_DeathByDirty;
        private int m_DeathTenths = int.MinValue;     // tenths of a second to full respawn
        private float m_LocalKillTime = -1f;          // -1 = never been killed
        private string m_LocalKillerText = "";

        // Loadout.
        private RectTransform m_Shield;
        private bool m_ShieldShown;
        private RectTransform m_Ammo;
        private Image[] m_Pips;
        private RectTransform m_ReloadFill;
        private Image m_ReloadImage;
        private bool m_AmmoShown;
        private RectTransform m_Bombs;
        private Image[] m_BombPips;
        private TextMeshProUGUI m_BombKey;
        private bool m_BombsShown;
        private bool m_ShownBombReady;
        /// <summary>
        /// -1 never equals a real count or percent, so the next frame after a reset redraws the
        /// pips and the fill.
        /// </summary>
        private int m_ShownAvailable = -1, m_ShownReady = -1;
        private int m_ShownBombs = -1, m_ShownBombColor = -1;

        // Camera view.
        private TextMeshProUGUI m_ViewText;
        private TextMeshProUGUI m_Hints;
        private bool m_ShownPeekActive;
        private string[] m_ViewLabels;
        private RectTransform m_PeekFill;
        private Image m_PeekFillImage;
        private TextMeshProUGUI m_PeekText;
        /// <summary>
        /// m_View is the camera's current view, updated by OnViewChanged. m_ShownView is the one
        /// last drawn, and -1 forces a redraw.
        /// </summary>
        private int m_View, m_ShownView = -1, m_ShownPeekTenths = int.MinValue;
        private int m_ShownPeekState = -1;            // -1 unknown / 0 charging / 1 ready / 2 live
        private int m_ShownVr = -1;                   // last seen XrRig.IsActive as 0/1, -1 unknown

        // Network status.
        private TextMeshProUGUI m_NetText;
        private int m_NetMode = -1;                   // 0 practice / 1 host / 2 guest (-1 unknown)
        /// <summary>
        /// int.MinValue never matches a real ping, so switching to guest mode always redraws.
        /// </summary>
        private int m_ShownPing = int.MinValue;
        private float m_NextNetRefresh;

        // Controls card.
        private CanvasGroup m_ControlsCard;
        private TextMeshProUGUI m_ControlsText;
        /// <summary>
        /// An unscaled-time deadline. It is 0 unless the card has been scheduled, which leaves the
        /// remaining time negative and the card hidden.
        /// </summary>
        private float m_ControlsUntil;
        private bool m_ControlsShown;

        // Board.
        private RectTransform m_Board;
        private TextMeshProUGUI m_BoardSub;
        private HudStandingsTable m_BoardTable;
        private bool m_BoardShown;
        /// <summary>
        /// Starts dirty so the first time Tab is held the board fills in.
        /// </summary>
        private bool m_BoardDirty = true;
        private int m_BoardLimit = int.MinValue;

        /// <summary>Builds the HUD canvas (kept disabled until a match session starts) and listens for
        /// lobby, kill, respawn, notice, flow and view changes.</summary>
        public static HudScreen Create()
        {
            // The component lives on the canvas's own GameObject, so destroying the canvas also
            // destroys the HUD and runs OnDestroy.
            var canvas = HudStyle.CreatePassiveCanvas("WeTank HUD", 11);
            var screen = canvas.gameObject.AddComponent<HudScreen>();
            screen.Build(canvas);
            // Set only after Build has finished, so the static entry point reaches a fully built
            // HUD.
            s_Instance = screen;
            return screen;
        }

        /// <summary>Adds a locally generated line to the kill feed, marked as involving the local
        /// player. Does nothing before the HUD is built.</summary>
        public static void ShowLocalNotice(string text)
        {
            // Local notices take the yellow-ringed, darker styling that AddFeedLine gives lines
            // involving the local player.
            if (s_Instance != null && s_Instance.m_Built) s_Instance.AddFeedLine(text, involvesLocal: true);
        }

        private void Build(Canvas canvas)
        {
            m_Canvas = canvas;
            m_Root = UIKit.Stretch(UIKit.Rect("HUD", canvas.transform), 0f, 0f, 0f, 0f);
            // HudStyle picks the '›' glyph or the plain '>' fallback for the body font.
            m_Separator = HudStyle.Glyph(SceneRefs.BodyFont, '›', ">");
            // Every builder must run before the first Update, because UpdateView writes to the
            // bomb key and controls text made by later builders.
            BuildScoreboard();
            BuildFeed();
            BuildDeathPanel();
            BuildLoadout();
            BuildViewLabel();
            BuildNetStatus();
            BuildControlsCard();
            BuildBoard();
            // Starts off; Update turns it on once a round is in session.
            canvas.enabled = false;
            // Set before the subscriptions, so any event raised afterwards finds a fully built
            // HUD.
            m_Built = true;

            // These are static events. OnDestroy removes the same six handlers, so a destroyed HUD
            // is never called.
            MatchClient.LobbyChanged += OnLobbyChanged;
            MatchClient.Killed += OnKilled;
            MatchClient.Respawned += OnRespawned;
            MatchClient.Noticed += OnNoticed;
            GameFlow.Changed += OnFlowChanged;
            CameraController.ViewChanged += OnViewChanged;
        }

        private void OnDestroy()
        {
            if (s_Instance == this) s_Instance = null;
            MatchClient.LobbyChanged -= OnLobbyChanged;
            MatchClient.Killed -= OnKilled;
            MatchClient.Respawned -= OnRespawned;
            MatchClient.Noticed -= OnNoticed;
            GameFlow.Changed -= OnFlowChanged;
            CameraController.ViewChanged -= OnViewChanged;
        }

        /// <summary>Creates a HUD panel and remembers it for visibility changes.</summary>
        private HudPanel Panel(string id, string title, Vector2 anchor, Vector2 offset,
            Vector2 size, float vrYaw, float vrPitch, float vrMeters)
        {
            // The same vector is passed for both anchor arguments, so the panel keeps the fixed
            // size given here until SetSize changes it.
            var p = HudPanel.Create(id, title, 10, anchor, anchor,
                offset, size, vrYaw, vrPitch, vrMeters);
            // SetVisible walks this list to show or hide every panel together.
            m_Panels.Add(p);
            return p;
        }

        // ------------------------------------------------------------------ layout ---

        private void BuildScoreboard()
        {
            // Top centre: the score limit as a caption above a row of player chips.
            m_ScoresPanel = Panel("scores", "Scores", new Vector2(0.5f, 1f), new Vector2(0f, -6f),
                new Vector2(ScoresWidth, ScoresHeight), 0f, 25f, 1.7f);
            // The header takes the top 38 units of the frame. The chip row starts ChipTop (40)
            // below the top, just under it.
            var pf = m_ScoresPanel.Frame;
            m_Header = UIKit.Title(pf, "", 30f, UIKit.Yellow, TextAlignmentOptions.Center,
                0.25f, "Score Limit");
            UIKit.Place(m_Header.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                Vector2.zero, new Vector2(500f, 38f));
            // A zero-size row anchored top-centre. Chips are placed by x offsets around its
            // centre, so scaling the row shrinks the chips toward the middle.
            m_ChipRow = UIKit.Rect("Chips", pf);
            UIKit.Place(m_ChipRow, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -ChipTop), Vector2.zero);
        }

        /// <summary>Creates chip <paramref name="index"/>; the set grows on demand.</summary>
        private ScoreChip CreateChip(int index)
        {
            // Called only when RefreshScoreboard needs one more chip than it has, so index always
            // equals the chip's position in m_Chips.
            var chip = new ScoreChip();
            chip.Rt = UIKit.Rect("Chip " + index, m_ChipRow);
            UIKit.Place(chip.Rt, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                Vector2.zero, new Vector2(ChipMaxWidth, ChipHeight));

            // The CanvasGroup lets ApplyChip dim the whole chip for a dead player with one alpha
            // value.
            chip.Group = chip.Rt.gameObject.AddComponent<CanvasGroup>();
            chip.Group.blocksRaycasts = false;
            chip.Group.interactable = false;

            // The local player gets a white pill with an ink outline behind the chip.
            var hl = HudStyle.Pill(chip.Rt, Color.white, 24, "Highlight");
            // The negative insets push the highlight 7 units beyond every edge of the chip, so it
            // shows as a ring around it.
            UIKit.Stretch(hl.rectTransform, -7f, -7f, -7f, -7f);
            HudStyle.AddOutline(hl, UIKit.Ink, 3f);
            chip.Highlight = hl.gameObject;
            // Hidden until ApplyChip finds that the chip belongs to the local player.
            chip.Highlight.SetActive(false);

            // Cream body.
            var panel = UIKit.Panel(chip.Rt, UIKit.Cream, 18, 3f, true, "Background");
            panel.raycastTarget = false;
            UIKit.Stretch(panel.rectTransform, 0f, 0f, 0f, 0f);

            // Colour swatch with an ink outline.
            chip.Swatch = UIKit.Fill(chip.Rt, Color.white, "Swatch");
            // A sliced rounded sprite keeps the corners at the same size at any rect size.
            chip.Swatch.sprite = UIKit.RoundedSprite(8, 0);
            chip.Swatch.type = Image.Type.Sliced;
            chip.Swatch.raycastTarget = false;
            HudStyle.AddOutline(chip.Swatch, UIKit.Ink, 2f);
            // The swatch is 24 square at (12, -11) from the top-left, leaving the name area to
            // start at 44.
            UIKit.Place(chip.Swatch.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(12f, -11f), new Vector2(24f, 24f));

            chip.Name = UIKit.Text(chip.Rt, "", 22f, UIKit.TextDark,
                TextAlignmentOptions.Left, "Name");
            // Never word-wraps (a second line can't fit); auto-sizing and an ellipsis keep long names
            // beside the swatch.
            chip.Name.enableWordWrapping = false;
            chip.Name.overflowMode = TextOverflowModes.Ellipsis;
            chip.Name.enableAutoSizing = true;
            chip.Name.fontSizeMin = 14f;
            chip.Name.fontSizeMax = 22f;
            var nrt = chip.Name.rectTransform;
            nrt.anchorMin = new Vector2(0f, 1f);
            nrt.anchorMax = new Vector2(1f, 1f);
            nrt.pivot = new Vector2(0.5f, 1f);
            // The name spans from 44 on the left (clear of the swatch) to 10 short of the right
            // edge, and vertically from 6 to 40 below the top.
            nrt.offsetMin = new Vector2(44f, -ChipTop);
            nrt.offsetMax = new Vector2(-10f, -6f);

            chip.Kills = UIKit.Title(chip.Rt, "0", 46f, Color.white,
                TextAlignmentOptions.Center, 0.25f, "Kills");
            // Anchored to the chip's bottom edge, not the middle, so the number sits under the name.
            var krt = chip.Kills.rectTransform;
            krt.anchorMin = Vector2.zero;
            krt.anchorMax = new Vector2(1f, 0f);
            krt.pivot = new Vector2(0.5f, 0f);
            // The number fills 2 to 48 units above the chip's bottom inside the 84-high chip, so
            // it stays below the name band.
            krt.offsetMin = new Vector2(8f, 2f);
            krt.offsetMax = new Vector2(-8f, 48f);

            // Chips are never removed; RefreshScoreboard hides any beyond the current player
            // count.
            m_Chips.Add(chip);
            return chip;
        }

        private void BuildFeed()
        {
            // Top-left: a fixed pool of reusable lines.
            m_FeedPanel = Panel("feed", "Kill Feed", new Vector2(0f, 1f), new Vector2(24f, -24f),
                new Vector2(FeedWidth, FeedHeight), -36f, 14f, 1.5f);
            // A zero-size root at the panel's top-left. Each line hangs down from it by its Y
            // offset.
            m_FeedRoot = UIKit.Rect("Kill Feed", m_FeedPanel.Frame);
            UIKit.Place(m_FeedRoot, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, Vector2.zero);
            for (int i = 0; i < FeedCapacity; i++)
            {
                var line = new FeedLine();
                line.Rt = UIKit.Rect("Line " + i, m_FeedRoot);
                UIKit.Place(line.Rt, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    Vector2.zero, new Vector2(300f, FeedLineHeight));
                // The CanvasGroup carries the fade-in and fade-out alpha that UpdateFeed sets.
                line.Group = line.Rt.gameObject.AddComponent<CanvasGroup>();
                line.Group.blocksRaycasts = false;
                line.Group.interactable = false;

                line.Background = HudStyle.Pill(line.Rt, s_FeedColor, 12, "Background");
                UIKit.Stretch(line.Background.rectTransform, 0f, 0f, 0f, 0f);
                // Yellow ring around lines that involve the local player.
                line.Highlight = HudStyle.AddOutline(line.Background, UIKit.Yellow, 2f);
                line.Highlight.enabled = false;

                line.Text = UIKit.Text(line.Rt, "", 24f, Color.white, TextAlignmentOptions.Left, "Text");
                // Long lines never wrap; overflow ends in an ellipsis.
                line.Text.enableWordWrapping = false;
                line.Text.overflowMode = TextOverflowModes.Ellipsis;
                UIKit.Stretch(line.Text.rectTransform, 14f, 2f, 14f, 2f);
                // Slots start inactive; Active defaults to false, so AddFeedLine takes them in
                // index order.
                line.Rt.gameObject.SetActive(false);
                m_Feed[i] = line;
            }
        }

        private void BuildDeathPanel()
        {
            // A translucent band above the centre with the title, the killer and the respawn timer.
            m_DeathRoot = UIKit.Rect("Death", m_Root);
            // Stretched across the full width, 280 tall, centred 150 units above the screen's
            // middle.
            m_DeathRoot.anchorMin = new Vector2(0f, 0.5f);
            m_DeathRoot.anchorMax = new Vector2(1f, 0.5f);
            m_DeathRoot.pivot = new Vector2(0.5f, 0.5f);
            m_DeathRoot.anchoredPosition = new Vector2(0f, 150f);
            m_DeathRoot.sizeDelta = new Vector2(0f, 280f);

            var band = UIKit.Fill(m_DeathRoot, new Color(0f, 0f, 0f, 0.38f), "Band");
            band.raycastTarget = false;
            UIKit.Stretch(band.rectTransform, 0f, 0f, 0f, 0f);

            m_DeathTitle = UIKit.Title(m_DeathRoot, "DESTROYED!", 130f, UIKit.Red,
                TextAlignmentOptions.Center, 0.25f, "Destroyed").rectTransform;
            UIKit.Place(m_DeathTitle, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 48f), new Vector2(1400f, 150f));

            m_DeathBy = UIKit.Title(m_DeathRoot, "", 46f, Color.white, TextAlignmentOptions.Center,
                0.22f, "Killer");
            UIKit.Place(m_DeathBy.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -40f), new Vector2(1400f, 60f));

            m_DeathTimer = UIKit.Title(m_DeathRoot, "", 36f, UIKit.Yellow, TextAlignmentOptions.Center,
                0.22f, "Respawn Timer");
            UIKit.Place(m_DeathTimer.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -96f), new Vector2(1000f, 46f));

            // UpdateDeath turns the banner on only while the local tank is dead during Playing.
            m_DeathRoot.gameObject.SetActive(false);
        }

        /// <summary>Width of the ammo readout: 40 pt per pip plus margins. Must agree with
        /// <see cref="BuildAmmo"/>.</summary>
        private static float AmmoWidth()
        {
            // Max(1, ...) keeps at least one pip. For example, MaxLive 3 gives 2 * 40 + 28 + 40 =
            // 148, that is the pip strip plus 20 margin on each side.
            return (Mathf.Max(1, TankGun.MaxLive) - 1) * 40f + 28f + 40f;
        }

        private static float BombsWidth()
        {
            // Wide enough for the key hint beneath the icons. Matches BuildBombs().
            return Mathf.Max((Mathf.Max(1, TankBomber.MaxLive) - 1) * 44f + 36f + 40f, 120f);
        }

        private void BuildLoadout()
        {
            // One panel at the bottom: shield callout above the ammo strip, bombs beside it.
            float ammo = AmmoWidth(), bombs = BombsWidth();
            // The ammo block, a 12 gap, then the bomb block, left to right.
            float width = ammo + 12f + bombs;
            // If the panel is centred on its anchor, shifting it right by half of the gap plus the
            // bomb block leaves the ammo block centred under the anchor.
            m_LoadoutPanel = Panel("loadout", "Ammo & Bombs", new Vector2(0.5f, 0f),
                new Vector2((12f + bombs) * 0.5f, 24f),
                new Vector2(width, 150f), 20f, -32f, 1.25f);
            var lf = m_LoadoutPanel.Frame;
            // The shield is centred over the ammo block's midpoint.
            BuildShield(lf, ammo * 0.5f);
            BuildAmmo(lf, ammo);
            BuildBombs(lf, ammo + 12f, bombs);
        }

        private void BuildShield(RectTransform parent, float x)
        {
            var pill = UIKit.Panel(parent, UIKit.Blue, 20, 3f, false, "Shield");
            pill.raycastTarget = false;
            m_Shield = pill.rectTransform;
            // It sits 104 above the panel's bottom, over the 76-high ammo and bomb strips.
            UIKit.Place(m_Shield, Vector2.zero, new Vector2(0.5f, 0f), new Vector2(x, 104f),
                new Vector2(170f, 46f));
            UIKit.Stretch(UIKit.Title(m_Shield, "SHIELD", 30f, Color.white, TextAlignmentOptions.Center,
                0.25f, "Label").rectTransform, 4f, 2f, 4f, 2f);
            m_Shield.gameObject.SetActive(false);
        }

        private void BuildAmmo(RectTransform parent, float width)
        {
            int count = Mathf.Max(1, TankGun.MaxLive);
            // The same span as the pips: (count - 1) * 40 between centres plus one 28 pip. The
            // reload track uses this width.
            float stripW = (count - 1) * 40f + 28f;
            m_Ammo = UIKit.Rect("Ammo", parent);
            UIKit.Place(m_Ammo, Vector2.zero, Vector2.zero, Vector2.zero,
                new Vector2(width, 76f));
            UIKit.Stretch(HudStyle.Pill(m_Ammo, s_PillColor, 20, "Background").rectTransform,
                0f, 0f, 0f, 0f);

            m_Pips = new Image[count];
            for (int i = 0; i < count; i++)
            {
                var pip = UIKit.Fill(m_Ammo, UIKit.Yellow, "Pip " + i);
                pip.sprite = UIKit.CircleSprite();
                pip.type = Image.Type.Simple;
                pip.raycastTarget = false;
                HudStyle.AddOutline(pip, UIKit.Ink, 2f);
                // Pips are centred on the strip. For count 3 this gives x = -40, 0 and 40.
                float x = (i - (count - 1) * 0.5f) * 40f;
                UIKit.Place(pip.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(x, -10f), new Vector2(28f, 28f));
                m_Pips[i] = pip;
            }

            var track = HudStyle.Pill(m_Ammo, new Color(0f, 0f, 0f, 0.5f), 6, "Reload Track");
            UIKit.Place(track.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 12f), new Vector2(stripW, 12f));

            // The fill is parented to the track, so its anchors are fractions of the track's
            // width.
            m_ReloadImage = HudStyle.Pill(track.rectTransform, UIKit.Green, 6, "Reload Fill");
            m_ReloadFill = m_ReloadImage.rectTransform;
            // anchorMax.x is the fill fraction; anchorMin.x stays 0.
            m_ReloadFill.anchorMin = Vector2.zero;
            m_ReloadFill.anchorMax = Vector2.one;
            m_ReloadFill.pivot = new Vector2(0f, 0.5f);
            m_ReloadFill.offsetMin = Vector2.zero;
            m_ReloadFill.offsetMax = Vector2.zero;

            // Stays hidden until UpdateAmmo sees a live tank with a gun.
            m_Ammo.gameObject.SetActive(false);
        }

        private void BuildBombs(RectTransform parent, float left, float width)
        {
            int count = Mathf.Max(1, TankBomber.MaxLive);
            m_Bombs = UIKit.Rect("Bombs", parent);
            UIKit.Place(m_Bombs, Vector2.zero, Vector2.zero, new Vector2(left, 0f), new Vector2(width, 76f));

            UIKit.Stretch(HudStyle.Pill(m_Bombs, s_PillColor, 20, "Background").rectTransform,
                0f, 0f, 0f, 0f);
            m_BombPips = new Image[count];
            for (int i = 0; i < count; i++)
            {
                var pip = UIKit.Fill(m_Bombs, Color.white, "Bomb " + i);
                pip.sprite = MinimapIcons.Bomb;
                pip.type = Image.Type.Simple;
                pip.raycastTarget = false;
                // As with the ammo pips, centred, but 44 apart for the 36-unit icons.
                float x = (i - (count - 1) * 0.5f) * 44f;
                UIKit.Place(pip.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(x, -5f), new Vector2(36f, 36f));
                m_BombPips[i] = pip;
            }

            // A faint key hint beneath the icons, always visible; UpdateView swaps in the VR buttons.
            m_BombKey = UIKit.Text(m_Bombs, "RIGHT CLICK", 15f,
                new Color(1f, 1f, 1f, 0.85f), TextAlignmentOptions.Center, "Key");
            m_BombKey.enableWordWrapping = false;
            // Overflow rather than ellipsis, so the hint is never cut; the block width is set by
            // BombsWidth.
            m_BombKey.overflowMode = TextOverflowModes.Overflow;
            UIKit.Place(m_BombKey.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 5f), new Vector2(width, 22f));

            m_Bombs.gameObject.SetActive(false);
        }

        private void BuildViewLabel()
        {
            // Bottom-left: the current camera view, the bird's-eye meter and the key hints.
            m_ViewLabels = new string[CameraViews.Count];
            // The labels are built once, so UpdateView only picks a string and never concatenates
            // per frame.
            for (int i = 0; i < m_ViewLabels.Length; i++) m_ViewLabels[i] = "VIEW: " + CameraViews.Label((CameraView)i).ToUpperInvariant();
            m_ViewPanel = Panel("view", "Camera", Vector2.zero, new Vector2(24f, 24f),
                new Vector2(ViewWidth, ViewHeight), -32f, -24f, 1.3f);
            var vf = m_ViewPanel.Frame;
            UIKit.Stretch(HudStyle.Pill(vf, s_PillColor, 16, "Background").rectTransform, 0f, 0f, 0f, 0f);
            m_ViewText = UIKit.Title(vf, "", 30f, Color.white, TextAlignmentOptions.Left,
                0.22f, "View");
            UIKit.Stretch(m_ViewText.rectTransform, 18f, 8f + 68f, 260f, 4f);

            // The bird's-eye charge meter: a dark track whose fill grows with the charge and is
            // recoloured by state.
            var barArea = UIKit.Rect("Birds-eye Meter", vf);
            // The meter sits in the panel's top-right corner, 16 in from the right and 10 down
            // from the top.
            UIKit.Place(barArea, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-16f, -10f), new Vector2(PeekMeterWidth, 30f));
            var track = HudStyle.Pill(barArea, new Color(0f, 0f, 0f, 0.55f), 10, "Track");
            UIKit.Stretch(track.rectTransform, 0f, 0f, 0f, 0f);
            m_PeekFillImage = HudStyle.Pill(track.rectTransform, UIKit.Blue, 10, "Fill");
            m_PeekFill = m_PeekFillImage.rectTransform;
            m_PeekFill.anchorMin = Vector2.zero;
            // Starts full width; UpdatePeekMeter sets anchorMax.x to the charge every frame.
            m_PeekFill.anchorMax = Vector2.one;
            m_PeekFill.offsetMin = Vector2.zero;
            m_PeekFill.offsetMax = Vector2.zero;
            m_PeekText = UIKit.Title(barArea, "BIRD'S-EYE", 19f, Color.white,
                TextAlignmentOptions.Center, 0.25f, "Label");
            m_PeekText.enableWordWrapping = false;
            m_PeekText.overflowMode = TextOverflowModes.Overflow;
            UIKit.Stretch(m_PeekText.rectTransform, 4f, 1f, 4f, 1f);

            m_Hints = UIKit.Text(vf, "", 19f, new Color(1f, 1f, 1f, 0.9f), TextAlignmentOptions.TopLeft,
                "Key Hints");
            m_Hints.enableWordWrapping = false;
            m_Hints.lineSpacing = -8f;
            UIKit.Stretch(m_Hints.rectTransform, 18f, 8f, 18f, 50f);

            var cc = CameraController.Instance;
            // Falls back to the sanitised saved setting when no camera controller exists yet.
            // SetVisible re-reads the controller when the HUD shows.
            m_View = (int)(cc != null ? cc.View : CameraViews.Sanitize(GameSettings.CameraView));
        }

        /// <summary>The connection state in one word, bottom right.</summary>
        private void BuildNetStatus()
        {
            m_NetPanel = Panel("net", "Network", new Vector2(1f, 0f), new Vector2(-24f, 24f),
                new Vector2(PeekMeterWidth, 52f), 34f, -30f, 1.3f);
            var nf = m_NetPanel.Frame;
            UIKit.Stretch(HudStyle.Pill(nf, s_PillColor, 16, "Background").rectTransform, 0f, 0f, 0f, 0f);
            m_NetText = UIKit.Title(nf, "", 30f, Color.white, TextAlignmentOptions.Center,
                0.22f, "Status");
            // ChipSpacing serves here only as 10 units of horizontal padding.
            UIKit.Stretch(m_NetText.rectTransform, ChipSpacing, 2f, ChipSpacing, 2f);
        }

        /// <summary>The controls card: a cream pill listing the controls, shown for a few seconds when
        /// Playing first begins and then faded out. The show/hide is driven by
        /// <see cref="UpdateControlsCard"/>.</summary>
        private void BuildControlsCard()
        {
            var card = UIKit.Panel(m_Root, UIKit.Cream, 22, 4f, true, "Controls Card");
            card.raycastTarget = false;
            UIKit.Place(card.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 196f), new Vector2(1180f, 70f));
            m_ControlsCard = card.gameObject.AddComponent<CanvasGroup>();
            m_ControlsCard.blocksRaycasts = false;
            m_ControlsCard.interactable = false;
            // Starts with the keyboard wording. UpdateView swaps in the VR wording once it has
            // read XrRig.IsActive.
            m_ControlsText = UIKit.Text(card.transform, ControlsText(false), 28f,
                UIKit.TextDark, TextAlignmentOptions.Center, "Text");
            m_ControlsText.enableWordWrapping = false;
            m_ControlsText.enableAutoSizing = true;
            m_ControlsText.fontSizeMin = 16f;
            m_ControlsText.fontSizeMax = 28f;
            UIKit.Stretch(m_ControlsText.rectTransform, 18f, 6f, 18f, 6f);
            // UpdateControlsCard turns the card on only inside the m_ControlsUntil window.
            card.gameObject.SetActive(false);
        }

        private static string ControlsText(bool vr)
        {
            // Builds a new string on each call. UpdateView calls it only when the VR state flips.
            string sep = "  " + HudStyle.Glyph(SceneRefs.BodyFont, '·', "|") + "  ";
            if (!vr) return "<color=#1B67AE>CONTROLS</color>     W/S drive" + sep + "A/D turn" + sep
                + "R / Click / Space fire" + sep + "Right click / E bomb" + sep + "Enter bird's-eye";
            // The VR controller's buttons.
            return "<color=#1B67AE>CONTROLS</color>     Left stick drive" + sep + "Trigger fire" + sep
                + "A / X bomb" + sep + "B / Y bird's-eye" + sep + "Grip moves HUD panels";
        }

        /// <summary>The key hint strip under the camera label, for keyboard or VR controllers.</summary>
        private static string HintsText(bool vr)
        {
            // Two lines of rich text; the keys are tinted yellow with the same hex in both
            // variants.
            if (!vr) return "<color=#FFC21A>[Enter]</color> bird's-eye (3 s)   <color=#FFC21A>[V]</color> next view   "
                + "<color=#FFC21A>[M]</color> map\n<color=#FFC21A>[F2]</color> move HUD   <color=#FFC21A>[Esc]</color> menu";
            return "<color=#FFC21A>[B / Y]</color> bird's-eye (3 s)   <color=#FFC21A>[Right stick]</color> next view\n"
                + "<color=#FFC21A>[Grip]</color> move a panel   <color=#FFC21A>[Menu]</color> pause";
        }

        /// <summary>The hold-Tab scoreboard: a cream card with a title, the score limit and a
        /// standings table.</summary>
        private void BuildBoard()
        {
            var board = UIKit.Panel(m_Root, UIKit.Cream, 30, 5f, true, "Scoreboard");
            board.raycastTarget = false;
            m_Board = board.rectTransform;
            UIKit.Place(m_Board, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 30f), new Vector2(BoardWidth, 300f));
            UIKit.Place(UIKit.Title(m_Board, "SCOREBOARD", 64f, UIKit.Blue, TextAlignmentOptions.Center,
                0.25f, "Title").rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -16f), new Vector2(720f, 76f));
            m_BoardSub = UIKit.Text(m_Board, "", 24f, UIKit.GreyDark, TextAlignmentOptions.Center, "Subtitle");
            UIKit.Place(m_BoardSub.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -92f), new Vector2(720f, 32f));
            // A 700-wide table in the 760-wide card, leaving 30 on each side.
            m_BoardTable = new HudStandingsTable(m_Board, 700f);
            // Placed BoardTableTop below the card's top, under the title and subtitle.
            m_BoardTable.Root.anchoredPosition = new Vector2(0f, -BoardTableTop);
            // UpdateBoard shows it only while Tab is held.
            m_Board.gameObject.SetActive(false);
        }

        // ------------------------------------------------------------------ events ---

        private void OnLobbyChanged()
        {
            // Handlers only flag work. Update rebuilds the scoreboard and UpdateBoard rebuilds the
            // board on a later frame.
            m_ScoreDirty = true;
            m_BoardDirty = true;
        }

        private void OnKilled(KillEvent kill)
        {
            // Any failure while building the line is logged and swallowed, so it never propagates
            // to whoever raised the kill event.
            try
            {
                m_ScoreDirty = true;
                m_BoardDirty = true;

                // Feed line: each name in a readable version of its player's colour.
                int localId = LocalActorId();
                // A negative id, a self-kill or an actor unknown to both the lobby and the
                // registry all count as having no shooter.
                bool hasShooter = kill.ShooterId >= 0 && kill.ShooterId != kill.VictimId &&
                    IsKnownActor(kill.ShooterId);
                string victim = "<color=" + HudStyle.ReadableHex(MatchClient.ColorOf(kill.VictimId)) + ">" +
                    MatchClient.NameOf(kill.VictimId) + "</color>";
                string shooter = hasShooter
                    ? "<color=" + HudStyle.ReadableHex(MatchClient.ColorOf(kill.ShooterId)) + ">" +
                      MatchClient.NameOf(kill.ShooterId) + "</color>"
                    : null;

                // A bomb kill gets a small BOMB tag after the victim's name.
                bool viaBomb = (kill.ShotId & MatchServer.BombKillBit) != 0;
                string fromTag = viaBomb ? "  <size=80%><color=#FFC21A>BOMB</color></size>" : "";
                string line = hasShooter
                    ? shooter + "  " + m_Separator + "  " + victim + fromTag
                    : victim + " self-destructed";
                // A negative local id (none known yet) never counts as involved.
                bool involvesLocal = localId >= 0 && (kill.VictimId == localId || kill.ShooterId == localId);
                AddFeedLine(line, involvesLocal);

                if (localId >= 0 && kill.VictimId == localId)
                {
                    // Scaled Time.time, because UpdateDeath compares it with Time.time against the
                    // respawn delay.
                    m_LocalKillTime = Time.time;
                    // Three texts: "by X's bomb", "by X", or "by your own bullet" when the shooter
                    // id equals the victim id. With an unknown shooter it stays empty.
                    m_LocalKillerText = hasShooter
                        ? (viaBomb ? "by " + shooter + "'s bomb" : "by " + shooter)
                        : (kill.ShooterId == kill.VictimId ? "by your own bullet" : "");
                    m_DeathByDirty = true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[WeTank] HUD couldn't show a kill: " + ex);
            }
        }

        private void OnRespawned(RespawnEvent evt)
        {
            m_ScoreDirty = true;
            m_BoardDirty = true;
            // A respawn of the local actor clears the kill time, so the timer text drops to the -1
            // case.
            if (evt.ActorId == LocalActorId())
            {
                m_LocalKillTime = -1f;
                m_LocalKillerText = "";
                m_DeathByDirty = true;
            }
        }

        /// <summary>Service notices join the kill feed, with their colours fixed up for readability.
        /// A bad line is logged instead of thrown.</summary>
        private void OnNoticed(string text)
        {
            try
            {
                // Notices never get the local-player styling.
                AddFeedLine(HudStyle.FixNoticeColors(text), involvesLocal: false);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[WeTank] HUD couldn't show a notice: " + ex);
            }
        }

        private void OnFlowChanged()
        {
            // Entering or staying in a session changes nothing here. Only leaving one resets the
            // state.
            if (GameFlow.InSession) return;
            // Back to a menu: clear the death state and mark the scoreboard and board for a refresh.
            m_LocalKillTime = -1f;
            m_LocalKillerText = "";
            m_DeathByDirty = true;
            m_ScoreDirty = true;
            m_BoardDirty = true;
            // Hide every feed line.
            try
            {
                for (int i = 0; i < m_Feed.Length; i++)
                {
                    // Guards against a flow change arriving before BuildFeed has filled the pool.
                    if (m_Feed[i] == null) continue;
                    m_Feed[i].Active = false;
                    HudStyle.SetActive(m_Feed[i].Rt.gameObject, false);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[WeTank] HUD flow change failed: " + ex);
            }
        }

        private void OnViewChanged(CameraView view)
        {
            // Only stored here; UpdateView redraws the label on the next visible frame.
            m_View = (int)view;
        }

        // ------------------------------------------------------------------ update ---

        /// <summary>The local tank's actor id when there is one, else the match client's.</summary>
        private static int LocalActorId()
        {
            var local = ActorRegistry.LocalPlayer;
            // Prefers the registered local tank's id and falls back to the match client's id,
            // which may be negative when none is known.
            return local != null ? local.ActorId : MatchClient.LocalActorId;
        }

        /// <summary>An actor counts when the lobby knows it or its tank is still registered.</summary>
        private static bool IsKnownActor(int actorId)
        {
            var lobby = MatchClient.Lobby;
            // Either source is enough, so a shooter whose tank is gone but who is still in the
            // lobby keeps a named kill line.
            return (lobby != null && lobby.Find(actorId) != null) || ActorRegistry.Get(actorId) != null;
        }

        private static bool IsHudPhase(MatchPhase phase)
        {
            // The lobby and any other phase keep the HUD hidden.
            return phase == MatchPhase.Countdown || phase == MatchPhase.Playing || phase == MatchPhase.RoundOver;
        }

        private void Update()
        {
            // Update can run on the frame the component is added, before Build has finished.
            if (!m_Built) return;

            var phase = MatchClient.Phase;
            // The HUD shows only while in a session and in Countdown, Playing or RoundOver.
            bool want = GameFlow.InSession && IsHudPhase(phase);
            if (want != m_Visible) SetVisible(want);
            // While hidden no element updates, so feed lines keep their expiry times but stop
            // fading.
            if (!want) return;

            // The controls card shows when Playing first begins; the static marker keeps later rounds
            // from reopening it.
            if (phase != m_LastPhase)
            {
                // The static flag is set the first time, so a later Playing phase or a rebuilt HUD
                // in the same process never reopens the card.
                if (phase == MatchPhase.Playing && !s_ControlsCardShown)
                {
                    s_ControlsCardShown = true;
                    m_ControlsUntil = Time.unscaledTime + ControlsCardSeconds;
                }
                m_LastPhase = phase;
                // A phase change can change lobby numbers, so the chips are rebuilt too.
                m_ScoreDirty = true;
            }

            // Layout follows the root's width; a change re-lays the scoreboard.
            float width = LayoutWidth();
            // The 0.5 tolerance keeps sub-pixel jitter in the rect from rebuilding the scoreboard
            // every frame.
            if (Mathf.Abs(width - m_LayoutWidth) > 0.5f)
            {
                m_LayoutWidth = width;
                m_ScoreDirty = true;
            }
            // The flag is cleared before the refresh, so a refresh that throws still does not
            // repeat every frame.
            if (m_ScoreDirty) { m_ScoreDirty = false; RefreshScoreboard(); }

            var local = ActorRegistry.LocalPlayer;
            // Order matters only for UpdateView, which writes the controls text that
            // UpdateControlsCard then fades.
            UpdateFeed();
            UpdateDeath(local, phase);
            UpdateShield(local);
            UpdateAmmo(local);
            UpdateBombs(local);
            UpdateView();
            UpdateNet();
            UpdateControlsCard();
            UpdateBoard();
        }

        private float LayoutWidth()
        {
            float cw = m_Root != null ? m_Root.rect.width : 0f;
            // Before the canvas has laid out, the root's width can be 0, so 1920 stands in until a
            // real width arrives.
            return cw > 1f ? cw : 1920f;
        }

        private void SetVisible(bool visible)
        {
            m_Visible = visible;
            m_Canvas.enabled = visible;
            // Null entries are skipped, so a panel destroyed elsewhere does not stop the rest.
            foreach (var p in m_Panels) if (p != null) p.SetVisible(visible);
            if (visible)
            {
                m_ScoreDirty = true;
                m_BoardDirty = true;
                // Resetting every Shown cache forces the view label, peek meter, VR texts and
                // network readout to redraw on the first visible frame.
                m_ShownView = -1;
                m_ShownPeekState = -1;
                m_ShownVr = -1;
                m_NetMode = -1;
                // Zero is always in the past, so UpdateNet refreshes at once.
                m_NextNetRefresh = 0f;
                var cc = CameraController.Instance;
                if (cc != null) m_View = (int)cc.View;
                return;
            }

            // The static controls-card flag is left alone, so hiding and showing again does not
            // bring the card back.
            m_LastPhase = MatchPhase.Lobby;
            m_ControlsUntil = 0f;
            m_DeathShown = false;
            m_ShieldShown = false;
            m_AmmoShown = false;
            m_BombsShown = false;
            m_ControlsShown = false;
            m_BoardShown = false;
            // Feed lines are not hidden here; they stay active behind the disabled canvas until
            // they expire or the flow leaves the session.
            HudStyle.SetActive(m_DeathRoot.gameObject, false);
            HudStyle.SetActive(m_Shield.gameObject, false);
            HudStyle.SetActive(m_Ammo.gameObject, false);
            HudStyle.SetActive(m_Bombs.gameObject, false);
            HudStyle.SetActive(m_ControlsCard.gameObject, false);
            HudStyle.SetActive(m_Board.gameObject, false);
        }

        // ---- scoreboard ----

        private void RefreshScoreboard()
        {
            var lobby = MatchClient.Lobby;
            // Without a lobby the server's configured limit is shown, the same default UpdateBoard
            // uses.
            int limit = lobby != null ? lobby.ScoreLimit : MatchServer.ScoreLimit;
            if (limit != m_HeaderLimit)
            {
                m_HeaderLimit = limit;
                m_Header.text = "FIRST TO " + HudStyle.Number(limit);
            }

            // Sorted by kills; refreshed only when something marked the scoreboard dirty.
            HudSort.Fill(m_Sorted, HudSort.ByKills);
            int n = m_Sorted.Count;

            // In VR the chips share the fixed panel width; flat, they take what the feed lanes leave.
            bool vr = XrRig.IsActive;
            float width = m_LayoutWidth > 0f ? m_LayoutWidth : 1920f;
            // Flat at width 2560: 2560 - 940 = 1620, clamped to 1120. At 1920: 980. Very narrow
            // screens still get at least one 150 chip.
            float budget = vr ? ScoresWidth : Mathf.Clamp(width - 2f * FeedReserve, ChipMinWidth, ChipRowMaxWidth);
            // Example at budget 1120 with 8 players: (1120 - 70) / 8 = 131.25, raised to the 150
            // minimum. With no players the width falls back to ChipMaxWidth, but the row width is
            // then 0.
            float chipWidth = n > 0 ? Mathf.Clamp((budget - ChipSpacing * (n - 1)) / n, ChipMinWidth, ChipMaxWidth) : ChipMaxWidth;
            float rowWidth = n * chipWidth + Mathf.Max(0, n - 1) * ChipSpacing;
            // A row wider than the budget is scaled down (to no less than half) instead of clipped.
            float scale = rowWidth > budget && rowWidth > 0f ? Mathf.Max(0.5f, budget / rowWidth) : 1f;
            if (!Mathf.Approximately(m_ChipRow.localScale.x, scale)) m_ChipRow.localScale = new Vector3(scale, scale, 1f);

            // Flat, the feed takes the space beside the chip row; in VR it keeps its own width.
            // Only a changed width costs a resize.
            float feedWidth = vr ? FeedWidth : Mathf.Clamp((width - rowWidth * scale) * 0.5f - 48f, 240f, 520f);
            if (!Mathf.Approximately(feedWidth, m_FeedWidth))
            {
                m_FeedWidth = feedWidth;
                m_FeedPanel.SetSize(new Vector2(feedWidth, FeedHeight));
            }

            // The scores panel fits the row, never narrower than the header caption.
            float scoreWidth = Mathf.Max(500f, Mathf.Min(budget, rowWidth * scale));
            m_ScoresPanel.SetSize(new Vector2(scoreWidth, ScoresHeight));

            int localId = LocalActorId();
            for (int i = 0; i < n; i++)
            {
                var chip = i < m_Chips.Count ? m_Chips[i] : CreateChip(i);
                // Chips are centred on the row. For 3 chips of 210 the x values are -220, 0 and
                // 220.
                float x = (i - (n - 1) * 0.5f) * (chipWidth + ChipSpacing);
                ApplyChip(chip, m_Sorted[i], localId, x, chipWidth);
            }
            // Chips beyond the current count are hidden but kept for reuse.
            for (int i = n; i < m_Chips.Count; i++) HudStyle.SetActive(m_Chips[i].Rt.gameObject, false);
            // Emptied so UpdateBoard starts from an empty shared list.
            m_Sorted.Clear();
        }

        private static void ApplyChip(ScoreChip chip, PlayerEntry p, int localId, float x, float width)
        {
            HudStyle.SetActive(chip.Rt.gameObject, true);
            // Approximately returns false against NaN, so a new chip is always positioned on its
            // first apply.
            if (!Mathf.Approximately(x, chip.ShownX) || !Mathf.Approximately(width, chip.ShownWidth))
            {
                chip.ShownX = x;
                chip.ShownWidth = width;
                chip.Rt.anchoredPosition = new Vector2(x, 0f);
                chip.Rt.sizeDelta = new Vector2(width, ChipHeight);
            }
            // string.Equals handles nulls, and a null name is shown as an empty string.
            if (!string.Equals(p.Name, chip.ShownName))
            {
                chip.ShownName = p.Name;
                chip.Name.text = p.Name ?? "";
            }
            if (p.ColorIndex != chip.ShownColor)
            {
                chip.ShownColor = p.ColorIndex;
                chip.Swatch.color = Palette.Get(p.ColorIndex);
            }
            if (p.Kills != chip.ShownKills)
            {
                chip.ShownKills = p.Kills;
                chip.Kills.text = HudStyle.Number(p.Kills);
            }
            if (p.Alive != chip.ShownAlive)
            {
                chip.ShownAlive = p.Alive;
                // Dead players' chips drop to 45% opacity.
                chip.Group.alpha = p.Alive ? 1f : 0.45f;
            }
            bool isLocal = p.ActorId == localId;
            if (isLocal != chip.ShownLocal)
            {
                chip.ShownLocal = isLocal;
                chip.Highlight.SetActive(isLocal);
            }
        }

        // ---- kill feed ----

        private void AddFeedLine(string rich, bool involvesLocal)
        {
            // Null or empty text is dropped before any slot is taken.
            if (string.IsNullOrEmpty(rich)) return;

            // The first free slot, else the one with the lowest stamp (the oldest line).
            FeedLine line = null;
            // Prefer a free slot. Only when all five are showing is the line with the lowest Seq,
            // the oldest, recycled.
            for (int i = 0; i < m_Feed.Length; i++)
            {
                if (!m_Feed[i].Active) { line = m_Feed[i]; break; }
            }
            if (line == null)
            {
                line = m_Feed[0];
                for (int i = 1; i < m_Feed.Length; i++)
                    if (m_Feed[i].Seq < line.Seq) line = m_Feed[i];
            }

            float now = Time.unscaledTime;
            line.Active = true;
            // The fresh stamp makes this line the newest, so UpdateFeed pushes every other active
            // line down a row.
            line.Seq = ++m_FeedSeq;
            line.Born = now;
            // Each line lives 5 seconds of unscaled time, including the 0.6 s fade out.
            line.Expires = now + 5f;
            line.Y = 0f;                          // enters at the top row
            line.Rt.anchoredPosition = Vector2.zero;
            // Starts invisible; UpdateFeed fades it in over FeedFadeIn.
            line.Group.alpha = 0f;
            line.Background.color = involvesLocal ? s_FeedLocalColor : s_FeedColor;
            line.Highlight.enabled = involvesLocal;
            HudStyle.SetActive(line.Rt.gameObject, true);
            line.Text.text = rich;

            // The pill fits the text, capped at the feed's width.
            float preferred = line.Text.GetPreferredValues(rich).x + 30f;
            // Long lines are capped at the feed width, and the text's ellipsis then cuts them off.
            line.Rt.sizeDelta = new Vector2(Mathf.Min(preferred, m_FeedWidth), FeedLineHeight);
        }

        private void UpdateFeed()
        {
            float now = Time.unscaledTime;
            // Frame-rate independent easing. At 60 fps this is 1 - e^(-14/60) ≈ 0.21 of the
            // remaining gap per frame.
            float follow = 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime);
            for (int i = 0; i < m_Feed.Length; i++)
            {
                var line = m_Feed[i];
                if (!line.Active) continue;
                // Expired lines are freed here, so AddFeedLine can take the slot again.
                if (now >= line.Expires)
                {
                    line.Active = false;
                    HudStyle.SetActive(line.Rt.gameObject, false);
                    continue;
                }

                // A line moves down one row for every newer line still up.
                int above = 0;
                // Compares the stamps of all active lines, so the order holds even after slots
                // were recycled out of index order.
                for (int j = 0; j < m_Feed.Length; j++)
                    if (m_Feed[j].Active && m_Feed[j].Seq > line.Seq) above++;
                // Example: a line with two newer active lines targets y = -2 * (40 + 6) = -92.
                float y = -above * (FeedLineHeight + FeedSpacing);
                if (line.Y != y)
                {
                    // Within half a unit the line snaps to its row, so the easing ends exactly on
                    // the target.
                    line.Y = Mathf.Abs(line.Y - y) < 0.5f ? y : Mathf.Lerp(line.Y, y, follow);
                    line.Rt.anchoredPosition = new Vector2(0f, line.Y);
                }

                // A 0.15 s fade in and a 0.6 s fade out before expiry.
                float fadeIn = Mathf.Clamp01((now - line.Born) / FeedFadeIn);
                float fadeOut = Mathf.Clamp01((line.Expires - now) / FeedFadeOut);
                HudStyle.SetAlpha(line.Group, Mathf.Min(fadeIn, fadeOut));
            }
        }

        // ---- loadout ----

        private void UpdateDeath(TankActor local, MatchPhase phase)
        {
            // Dying during Countdown or RoundOver shows no banner.
            bool show = local != null && !local.IsAlive && phase == MatchPhase.Playing;
            if (show != m_DeathShown)
            {
                m_DeathShown = show;
                HudStyle.SetActive(m_DeathRoot.gameObject, show);
                if (show)
                {
                    m_DeathShownAt = Time.unscaledTime;
                    // int.MinValue never equals a computed value, so the timer text is written on
                    // the first shown frame.
                    m_DeathTenths = int.MinValue;   // force the countdown text on entry
                    m_DeathByDirty = true;
                }
            }
            if (!show) return;

            // The title settles from 1.45x to 1x over 0.35 s each time the banner appears.
            float p = (Time.unscaledTime - m_DeathShownAt) / 0.35f;
            // EaseOutBack can overshoot below 1 before settling. LerpUnclamped lets that overshoot
            // show, and from 0.35 s on the scale is fixed at 1.
            HudStyle.SetScale(m_DeathTitle, p >= 1f ? 1f : Mathf.LerpUnclamped(1.45f, 1f, HudStyle.EaseOutBack(p)));

            if (m_DeathByDirty)
            {
                m_DeathByDirty = false;
                m_DeathBy.text = m_LocalKillerText ?? "";
            }

            // Tenths left on the 2.5 s respawn timer; -1 when there is no recent death.
            float now = Time.time;
            // Example: 1.23 s left gives ceil(12.3) = 13 tenths. After the delay it holds at 0,
            // and 12.5 s after the kill, or with no kill recorded, it becomes -1.
            int tenths = m_LocalKillTime >= 0f && now - m_LocalKillTime < 12.5f
                ? Mathf.CeilToInt(Mathf.Max(0f, m_LocalKillTime + MatchServer.RespawnDelay - now) * 10f)
                : -1;
            // RespawnText is called only when the tenth changes, not every frame.
            if (tenths != m_DeathTenths)
            {
                m_DeathTenths = tenths;
                m_DeathTimer.text = HudStyle.RespawnText(tenths);
            }
        }

        private void UpdateShield(TankActor local)
        {
            bool show = local != null && local.IsAlive && local.IsProtected;
            if (show != m_ShieldShown)
            {
                m_ShieldShown = show;
                HudStyle.SetActive(m_Shield.gameObject, show);
            }
            // A ±6% pulse at 9 rad/s, about one beat every 0.7 s.
            if (show) HudStyle.SetScale(m_Shield, 1f + 0.06f * Mathf.Sin(Time.unscaledTime * 9f));
        }

        private void UpdateAmmo(TankActor local)
        {
            TankGun gun = local != null ? local.Gun : null;
            // Hidden for a dead tank and for a tank with no gun.
            bool show = gun != null && local.IsAlive;
            if (show != m_AmmoShown)
            {
                m_AmmoShown = show;
                HudStyle.SetActive(m_Ammo.gameObject, show);
                // Resetting both caches makes the pips and the reload fill redraw when the strip
                // reappears.
                m_ShownAvailable = m_ShownReady = -1;
            }
            if (!show) return;

            int count = m_Pips.Length;
            // Pips show shots not yet in flight. For example, MaxLive 3 with 1 live bullet lights
            // 2 pips.
            int available = Mathf.Clamp(TankGun.MaxLive - gun.LiveBullets, 0, count);
            if (available != m_ShownAvailable)
            {
                m_ShownAvailable = available;
                for (int i = 0; i < count; i++)
                    m_Pips[i].color = i < available ? UIKit.Yellow : s_EmptyPip;
            }

            float remaining = gun.CooldownRemaining;
            // A percentage of the cooldown. For example, 0.25 s left of a 1 s cooldown gives 75.
            // It is clamped to 99 until the cooldown reaches zero, so the bar turns green only
            // when fully ready.
            int ready = remaining <= 0f ? 100 : Mathf.Clamp(Mathf.RoundToInt((1f - remaining / TankGun.Cooldown) * 100f), 0, 99);
            if (ready != m_ShownReady)
            {
                m_ShownReady = ready;
                m_ReloadFill.anchorMax = new Vector2(ready / 100f, 1f);
                m_ReloadImage.color = ready >= 100 ? UIKit.Green : UIKit.Yellow;
            }
        }

        private void UpdateBombs(TankActor local)
        {
            TankBomber bomber = local != null ? local.Bomber : null;
            // Hidden for a dead tank and for a tank with no bomber.
            bool show = bomber != null && local.IsAlive;
            if (show != m_BombsShown)
            {
                m_BombsShown = show;
                HudStyle.SetActive(m_Bombs.gameObject, show);
                // Only the count cache is reset; -1 never matches, so the next check redraws
                // colour and readiness as well.
                m_ShownBombs = -1;
            }
            if (!show) return;

            int count = m_BombPips.Length;
            int available = Mathf.Clamp(TankBomber.MaxLive - bomber.LiveBombs, 0, count);
            // Negative colour indexes are read as 0 before the palette lookup.
            int color = Mathf.Max(0, local.ColorIndex);
            bool ready = bomber.CooldownRemaining <= 0f;
            // All three inputs are compared, so a colour change or cooldown change alone still
            // repaints the icons.
            if (available == m_ShownBombs && color == m_ShownBombColor && ready == m_ShownBombReady) return;
            m_ShownBombs = available;
            m_ShownBombColor = color;
            m_ShownBombReady = ready;

            var live = Palette.Get(color);
            if (!ready) live.a = 0.5f;   // cooldown reads as ghosted, not hidden
            for (int i = 0; i < count; i++)
                m_BombPips[i].color = i < available ? live : s_EmptyPip;
        }

        // ---- view / status (driven from Update while visible) ----

        private void UpdateView()
        {
            var cc = CameraController.Instance;
            bool peek = cc != null && cc.BirdsEyeActive;
            // The key hints name the VR buttons or the keyboard keys.
            int vr = XrRig.IsActive ? 1 : 0;
            // Checked every frame; the keyboard and VR texts for hints, bomb key and controls card
            // switch together when the rig's state flips.
            if (vr != m_ShownVr)
            {
                m_ShownVr = vr;
                m_Hints.text = HintsText(vr == 1);
                m_BombKey.text = vr == 1 ? "A / X" : "RIGHT CLICK";
                m_ControlsText.text = ControlsText(vr == 1);
            }

            // While bird's-eye is live the label shows it, in yellow.
            if (m_View != m_ShownView || peek != m_ShownPeekActive)
            {
                m_ShownView = m_View;
                m_ShownPeekActive = peek;
                // While bird's-eye is live the label at view index 0 is used, whatever the current
                // view.
                int shown = peek ? 0 : m_View;
                // Out-of-range views fall back to building the label on the spot instead of
                // indexing the cache.
                m_ViewText.text = shown >= 0 && shown < m_ViewLabels.Length ? m_ViewLabels[shown] : "VIEW: " + CameraViews.Label((CameraView)shown);
                m_ViewText.color = peek ? UIKit.Yellow : Color.white;
            }

            UpdatePeekMeter(cc);
        }

        private void UpdatePeekMeter(CameraController cc)
        {
            // With no camera controller the meter keeps its last drawn state.
            if (cc == null) return;
            float charge = cc.BirdsEyeCharge;
            // The fill width follows the charge every frame, clamped to the track.
            m_PeekFill.anchorMax = new Vector2(Mathf.Clamp01(charge), 1f);

            // The fill and label change only when the state or the live countdown changes.
            int state = cc.BirdsEyeActive ? 2 : (cc.BirdsEyeReady ? 1 : 0);
            // While live, the charge is read as a fraction of 3 seconds. For example, charge 0.42
            // gives ceil(12.6) = 13 tenths, shown as "1.3s".
            int liveTenths = state == 2 ? Mathf.CeilToInt(charge * 3f * 10f) : -1;
            // When the state and countdown are unchanged, the colour and text are left alone.
            if (state == m_ShownPeekState && liveTenths == m_ShownPeekTenths) return;
            m_ShownPeekState = state;
            m_ShownPeekTenths = liveTenths;
            switch (state)
            {
                case 1:
                    m_PeekFillImage.color = UIKit.Blue;
                    m_PeekText.text = "BIRD'S-EYE READY";
                    break;
                case 2:
                    m_PeekFillImage.color = UIKit.Yellow;
                    // The invariant culture keeps the decimal point a dot on every locale.
                    m_PeekText.text = "BIRD'S-EYE " + (liveTenths / 10f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s";
                    break;
                default:
                    m_PeekFillImage.color = UIKit.Grey;
                    m_PeekText.text = "RECHARGING";
                    break;
            }
        }

        private void UpdateNet()
        {
            float now = Time.unscaledTime;
            // Runs at most every half second of unscaled time, even if the ping changes in
            // between.
            if (now < m_NextNetRefresh) return;
            m_NextNetRefresh = now + NetRefreshInterval;

            // Practice and hosting show a word; a guest sees the ping, coloured by quality.
            int mode = Session.IsPractice ? 0 : (Session.IsServer ? 1 : 2);
            if (mode == 2)
            {
                int ping = Session.PingMs;
                // For a guest, only a change of mode or of ping costs a redraw.
                if (mode == m_NetMode && ping == m_ShownPing) return;
                m_NetMode = mode;
                m_ShownPing = ping;
                // A ping of 0 or less is shown as unknown, in white.
                if (ping <= 0)
                {
                    m_NetText.text = "PING --";
                    m_NetText.color = Color.white;
                    return;
                }
                m_NetText.text = "PING " + HudStyle.Number(ping) + " ms";
                // Under 80 ms is green, 80 to 159 yellow, and 160 or more red.
                m_NetText.color = ping < 80 ? UIKit.Green : (ping < 160 ? UIKit.Yellow : UIKit.Red);
                return;
            }
            if (mode == m_NetMode) return;
            m_NetMode = mode;
            // Clears the ping cache, so a later return to guest mode always redraws the ping.
            m_ShownPing = int.MinValue;
            m_NetText.text = mode == 0 ? "PRACTICE" : "HOSTING";
            m_NetText.color = mode == 0 ? UIKit.Blue : UIKit.Yellow;
        }

        private void UpdateControlsCard()
        {
            // With m_ControlsUntil at 0 the remaining time is negative, so the card stays hidden.
            float remaining = m_ControlsUntil - Time.unscaledTime;
            bool show = remaining > 0f;
            if (show != m_ControlsShown)
            {
                m_ControlsShown = show;
                HudStyle.SetActive(m_ControlsCard.gameObject, show);
            }
            if (show)
            {
                // A 0.3 s fade in, held, then a one-second fade out.
                float ramp = Mathf.Clamp01((ControlsCardSeconds - remaining) / 0.3f);
                float fade = Mathf.Clamp01(remaining / 1f);
                HudStyle.SetAlpha(m_ControlsCard, Mathf.Min(ramp, fade));
            }
        }

        private void UpdateBoard()
        {
            // The board shows while Tab is held, unless gameplay input is blocked.
            bool show = Input.GetKey(KeyCode.Tab) && !InputGate.GameplayBlocked;
            if (show != m_BoardShown)
            {
                m_BoardShown = show;
                HudStyle.SetActive(m_Board.gameObject, show);
            }
            // A hidden board stays dirty, so the rebuild waits until Tab is next held.
            if (!show || !m_BoardDirty) return;

            // Rebuilt only when something marked the board dirty.
            m_BoardDirty = false;
            var lobby = MatchClient.Lobby;
            int limit = lobby != null ? lobby.ScoreLimit : MatchServer.ScoreLimit;
            if (limit != m_BoardLimit)
            {
                m_BoardLimit = limit;
                // Singular and plural wording. The default matches RefreshScoreboard's when there
                // is no lobby.
                m_BoardSub.text = "First to " + HudStyle.Number(limit) + (limit == 1 ? " kill wins" : " kills wins");
            }
            // Sorted by HudSort.Standings, which may order rows differently from the chips'
            // ByKills.
            HudSort.Fill(m_Sorted, HudSort.Standings);
            // Without a lobby the winner id is -1, so the table gets no winner.
            m_BoardTable.Refresh(m_Sorted, LocalActorId(), lobby != null ? lobby.WinnerId : -1);
            m_Sorted.Clear();

            // Card height follows the rows it holds.
            m_Board.sizeDelta = new Vector2(BoardWidth, BoardTableTop + m_BoardTable.Height + 28f);
        }
    }
}
