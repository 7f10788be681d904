/*
 * Shows the round-start overlay from the match phase alone: a "GET READY!" title with a large
 * popping number, then a separate GO! text, both hidden at start. Create builds the canvas and
 * calls Build, which also subscribes to MatchClient.PhaseChanged; OnDestroy removes that handler.
 * Each frame Update works out the number from the seconds left in the countdown, popping it in and
 * playing a tick whenever it changes. GO! is timed from the moment the phase-change event reports
 * Countdown turning into Playing, and it stays visible only while the phase is still Playing.
 */
using System;
using TMPro;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Round intro, driven only by the server's match phase: a popping number for each second of the countdown and
    /// GO! on the frame play starts.
    /// </summary>
    public sealed class HudCountdown : MonoBehaviour
    {
        /// <summary>
        /// Starting far in the past keeps GO! hidden until a real transition: unscaled time is
        /// never negative, so goElapsed starts at 100 or more, well past GoSeconds.
        /// </summary>
        float m_GoAt = -100f;

        const float NumberPopSeconds = 0.3f;
        const float GoSeconds = 0.8f;
        const float GoPopSeconds = 0.25f;
        const float GoFadeSeconds = 0.3f;

        RectTransform m_NumberRoot, m_NumberRt;
        TextMeshProUGUI m_Number;
        CanvasGroup m_NumberGroup;
        RectTransform m_GoRt;
        CanvasGroup m_GoGroup;
        bool m_Built;
        /// <summary>
        /// Zero is the "no number" state, so frames outside the countdown change nothing until a
        /// number first appears.
        /// </summary>
        int m_ShownNumber;
        float m_NumberAt;
        bool m_GoShown;

        public static HudCountdown Create()
        {
            var canvas = HudStyle.CreatePassiveCanvas("WeTank Countdown", 25);
            var hud = canvas.gameObject.AddComponent<HudCountdown>();
            hud.Build(canvas);
            return hud;
        }

        void Build(Canvas canvas)
        {
            var root = UIKit.Stretch(UIKit.Rect("Countdown", canvas.transform), 0, 0, 0, 0);

            m_NumberRoot = UIKit.Stretch(UIKit.Rect("Number Group", root), 0, 0, 0, 0);
            m_NumberGroup = m_NumberRoot.gameObject.AddComponent<CanvasGroup>();
            m_NumberGroup.blocksRaycasts = false;
            m_NumberGroup.interactable = false;
            UIKit.Place(UIKit.Title(m_NumberRoot, "GET READY!", 64, Color.white,
                    TextAlignmentOptions.Center, 0.25f, "Get Ready").rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 250), new Vector2(1000, 90));
            m_Number = UIKit.Title(m_NumberRoot, "3", 300, UIKit.Yellow, TextAlignmentOptions.Center, 0.3f, "Number");
            m_NumberRt = m_Number.rectTransform;
            UIKit.Place(m_NumberRt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 40), new Vector2(700, 380));
            m_NumberRoot.gameObject.SetActive(false);

            var go = UIKit.Title(root, "GO!", 300, UIKit.Green, TextAlignmentOptions.Center, 0.3f, "Go");
            m_GoRt = go.rectTransform;
            UIKit.Place(m_GoRt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 40), new Vector2(1000, 380));
            m_GoGroup = go.gameObject.AddComponent<CanvasGroup>();
            m_GoGroup.blocksRaycasts = false;
            m_GoGroup.interactable = false;
            go.gameObject.SetActive(false);

            m_Built = true;
            MatchClient.PhaseChanged += OnPhaseChanged;
        }

        void OnDestroy()
        {
            MatchClient.PhaseChanged -= OnPhaseChanged;
        }

        void OnPhaseChanged(MatchPhase previous, MatchPhase current)
        {
            if (MatchPhase.Countdown == previous && MatchPhase.Playing == current)
            {
                m_GoAt = Time.unscaledTime;
                // m_GoAt is already set, so if the sound throws, GO! still shows and only a
                // warning is logged.
                try
                {
                    Sfx.Play(SfxId.CountdownGo);
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[WeTank] Countdown GO sound failed: {e.Message}");
                }
            }
        }

        void Update()
        {
            if (!m_Built)
                return;

            float t = Time.unscaledTime;
            bool inSession = GameFlow.InSession;
            var phase = MatchClient.Phase;
            // Rounding up shows the second in progress: 2.3 seconds left shows 3 and 0.01 shows 1.
            // Zero, or any phase other than Countdown, hides the number group.
            int number = inSession && MatchPhase.Countdown == phase
                ? Mathf.CeilToInt(MatchClient.PhaseSecondsLeft)
                : 0;
            if (number != m_ShownNumber)
            {
                m_ShownNumber = number;
                HudStyle.SetActive(m_NumberRoot.gameObject, number > 0);
                if (number > 0)
                {
                    m_Number.text = HudStyle.Number(number);
                    m_NumberAt = t;
                    Sfx.Play(SfxId.CountdownTick);
                }
            }
            if (number > 0)
            {
                // p runs from 0 to 1 over 0.3 s after each change; the scale eases from 2.2 down
                // to 1 and is pinned at 1 afterwards. The alpha fades in over 0.1 s, so it is 0.5
                // at 0.05 s.
                float p = (t - m_NumberAt) / NumberPopSeconds;
                HudStyle.SetScale(m_NumberRt, p >= 1f ? 1f : Mathf.LerpUnclamped(2.2f, 1f, HudStyle.EaseOutBack(p)));
                HudStyle.SetAlpha(m_NumberGroup, Mathf.Clamp01((t - m_NumberAt) / 0.1f));
            }

            float goElapsed = t - m_GoAt;
            // The Playing check hides GO! early if the phase moves on during its 0.8 s window.
            bool goShown = goElapsed >= 0f && goElapsed < GoSeconds && inSession && MatchPhase.Playing == phase;
            if (goShown != m_GoShown)
            {
                m_GoShown = goShown;
                HudStyle.SetActive(m_GoRt.gameObject, goShown);
            }
            if (goShown)
            {
                // GO! shrinks from 2.5 to 1 in the first 0.25 s, then grows by 0.3 per second
                // (1.165 at 0.8 s). Its alpha stays 1 until 0.5 s, then fades out, for example to
                // 0.5 at 0.65 s.
                float scale = goElapsed < GoPopSeconds
                    ? Mathf.LerpUnclamped(2.5f, 1f, HudStyle.EaseOutBack(goElapsed / GoPopSeconds))
                    : 1f + ((goElapsed - GoPopSeconds) * 0.3f);
                HudStyle.SetScale(m_GoRt, scale);
                HudStyle.SetAlpha(m_GoGroup, Mathf.Clamp01((GoSeconds - goElapsed) / GoFadeSeconds));
            }
        }
    }
}
