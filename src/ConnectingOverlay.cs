/*
 * Shows a full-screen connecting card on its own canvas and hides it again, driven by polling
 * rather than by calls from outside. Create builds the card hidden and then marks it built. Each
 * Update compares GameFlow.State with the card's visibility and toggles the root only when they
 * differ. While the component is enabled, Session.StatusChanged feeds the status line, and
 * Session.Status is read again whenever the card appears. CANCEL disables itself and calls
 * Session.Leave, and the card stays up until GameFlow.State is no longer Connecting.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;

namespace WeTank
{
    // A full-screen card shown while a connection is being made: a spinner, the session's status
    // line and a CANCEL button. It shows itself whenever the game flow is in the Connecting state
    // and blocks taps on whatever is underneath.
    public sealed class ConnectingOverlay : MonoBehaviour
    {
        /// <summary>
        /// Used whenever the session's status is null or empty.
        /// </summary>
        const string DefaultStatus = "Connecting...";

        GameObject m_Root;
        RectTransform m_Card;
        Image m_Arc;
        TextMeshProUGUI m_Status;
        Button m_Cancel;
        /// <summary>
        /// Mirrors whether m_Root is active, so Update calls SetActive only when the wanted state
        /// changes.
        /// </summary>
        bool m_Visible;
        /// <summary>
        /// Draw-in progress from 0 to 1, reset to 0 each time the card appears.
        /// </summary>
        float m_Shown;
        /// <summary>
        /// AddComponent runs OnEnable, which subscribes to StatusChanged before Build has filled
        /// the fields, so Update and OnStatusChanged return early until this is true.
        /// </summary>
        bool m_Built;

        internal static ConnectingOverlay Create()
        {
            var canvas = UIKit.CreateCanvas("WeTank Connecting", 30);
            // If Build throws, the half-built canvas is destroyed and the exception rethrown, so
            // no overlay with unset fields is left in the scene.
            try
            {
                var overlay = canvas.gameObject.AddComponent<ConnectingOverlay>();
                overlay.Build(canvas);
                overlay.m_Built = true;
                return overlay;
            }
            catch (Exception)
            {
                Destroy(canvas.gameObject);
                throw;
            }
        }

        void Build(Canvas canvas)
        {
            var root = UIKit.Stretch(UIKit.Rect("Root", canvas.transform));
            m_Root = root.gameObject;

            var dim = UIKit.Fill(root, UIKit.Dim, "Dim");
            UIKit.Stretch(dim.rectTransform);
            dim.raycastTarget = true; // block taps on whatever this screen happens to be showing

            var card = UIKit.Panel(root, UIKit.Cream, 36, 6f, true, "Card");
            m_Card = card.rectTransform;
            UIKit.Place(m_Card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(640f, 450f));
            UIKit.VBox(m_Card, 16f, new RectOffset(40, 40, 30, 34), TextAnchor.UpperCenter);

            var title = UIKit.Title(m_Card, "CONNECTING", 60, UIKit.Yellow,
                TextAlignmentOptions.Center, 0.24f, "Title");
            UIKit.Size(title, 560f, 68f);

            var spinner = UIKit.Rect("Spinner", m_Card);
            UIKit.Size(spinner, 120f, 120f);
            // One ring sprite serves both the static track and the arc; the arc is radially
            // filled, so fillAmount decides how much of the ring shows.
            var ringArt = UIKit.RoundedSprite(56, 14);
            var track = UIKit.Fill(spinner, UIKit.CreamDark, "Track");
            track.sprite = ringArt;
            track.type = Image.Type.Simple;
            track.raycastTarget = false;
            UIKit.Stretch(track.rectTransform);
            m_Arc = UIKit.Fill(spinner, UIKit.Blue, "Arc");
            m_Arc.sprite = ringArt;
            m_Arc.type = Image.Type.Filled;
            m_Arc.fillMethod = Image.FillMethod.Radial360;
            m_Arc.fillOrigin = (int)Image.Origin360.Top;
            m_Arc.fillClockwise = true;
            m_Arc.fillAmount = 0.3f;
            m_Arc.raycastTarget = false;
            UIKit.Stretch(m_Arc.rectTransform);
            // Spinner turns the arc, while Update changes the length of the arc.
            m_Arc.gameObject.AddComponent<Spinner>().DegreesPerSecond = -330f;

            m_Status = UIKit.Text(m_Card, DefaultStatus, 32, UIKit.TextDark,
                TextAlignmentOptions.Center, "Status");
            UIKit.Size(m_Status, 560f, 80f);

            m_Cancel = UIKit.Button(m_Card, "CANCEL", UIKit.Red, UIKit.RedDark, OnCancel, 300f, 84f, 44f);

            // Starting hidden with m_Visible false means the first Update that sees Connecting
            // takes the show path and resets the draw-in.
            m_Root.SetActive(false);
            m_Visible = false;
        }

        void OnEnable()
        {
            Session.StatusChanged += OnStatusChanged;
        }

        void OnDisable()
        {
            Session.StatusChanged -= OnStatusChanged;
        }

        void Update()
        {
            if (!m_Built) return;
            bool shouldShow = GameFlow.State == FlowState.Connecting;
            if (shouldShow != m_Visible)
            {
                m_Visible = shouldShow;
                m_Root.SetActive(shouldShow);
                if (shouldShow)
                {
                    m_Shown = 0f; // replay the draw-in for each fresh handshake
                    // The status may have changed while the card was hidden, so it is read afresh
                    // instead of relying on the last event.
                    SetStatus(Session.Status);
                    // OnCancel disabled the button on the previous attempt.
                    m_Cancel.interactable = true;
                }
            }
            if (!shouldShow) return;

            // unscaledDeltaTime: the animation must not stall on a paused frame.
            float step = Time.unscaledDeltaTime;
            if (m_Shown < 1f)
            {
                // At a rate of 7 per second the pop-in lasts about 0.14 s; with ease-out, m_Shown
                // 0.5 gives eased 0.75 and a scale of 0.975.
                m_Shown = Mathf.MoveTowards(m_Shown, 1f, step * 7f);
                float eased = 1f - (1f - m_Shown) * (1f - m_Shown);
                float scale = 0.9f + 0.1f * eased; // pop in from 90%
                m_Card.localScale = new Vector3(scale, scale, 1f);
            }
            // The arc breathes between 0.16 and 0.68 of the ring, a cycle of about 2.4 s.
            m_Arc.fillAmount = 0.42f + 0.26f * Mathf.Sin(Time.unscaledTime * 2.6f);
        }

        void OnStatusChanged(string status)
        {
            if (!m_Built) return;
            // The state check also catches a status sent in the frame the flow entered Connecting,
            // before Update has shown the card.
            if (m_Visible || GameFlow.State == FlowState.Connecting) SetStatus(status);
        }

        void SetStatus(string status)
        {
            MenuWidgets.SetText(m_Status, string.IsNullOrEmpty(status) ? DefaultStatus : status);
        }

        void OnCancel()
        {
            UIKit.ClearSelection();
            // Stays disabled so that repeated taps can't call Leave again; it is re-enabled the
            // next time the card appears.
            m_Cancel.interactable = false;
            Debug.Log("[WeTank] Connection cancelled by the player.");
            // Drops whichever connection is in flight.
            Session.Leave(null);
        }
    }
}
