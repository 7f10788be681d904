using System.Collections;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The unattended run (-autopilot): starts practice, readies up, lets ScriptedDriver drive the
    /// local tank, runs the music and feature self tests, and quits once both are done or the time
    /// cap is reached. Every line it logs starts with "[WeTank:Auto]".
    /// </summary>
    public sealed class AutoPilot : MonoBehaviour
    {
        const int PracticeBots = 2;
        const float TimeCap = 120f;
        const float ReadyRetrySeconds = 1f;

        readonly ScriptedDriver m_Driver = new ScriptedDriver();
        int m_TestsRunning;
        float m_StartedAt;
        float m_NextReady;
        bool m_PracticeStarted;
        bool m_Quitting;

        void Start()
        {
            m_StartedAt = Time.unscaledTime;
            Debug.Log("[WeTank:Auto] start");
            m_TestsRunning = 2;
            StartCoroutine(Track(MusicSelfTest.Run()));
            StartCoroutine(Track(FeatureSelfTest.Run(this)));
            // Where VR is offered (a headset attached) the run plays in it; started after the feature
            // test has noted the flat camera, so its VR stop can be checked against that.
            if (XrSession.Supported) XrSession.Start();
        }

        /// <summary>Runs one test and counts it done when it ends; a test that throws is left to the cap.</summary>
        IEnumerator Track(IEnumerator test)
        {
            yield return test;
            m_TestsRunning--;
        }

        void Update()
        {
            if (m_Quitting) return;
            if (m_TestsRunning <= 0 || Time.unscaledTime - m_StartedAt > TimeCap)
            {
                m_Quitting = true;
                Debug.Log(m_TestsRunning <= 0 ? "[WeTank:Auto] done" : "[WeTank:Auto] time cap reached");
                Application.Quit();
                return;
            }

            if (!m_PracticeStarted && GameFlow.State == FlowState.MainMenu && Session.CanStartNewSession)
            {
                m_PracticeStarted = true;
                Session.HostPractice(PracticeBots);
            }
            if (!GameFlow.InSession) return;

            // Ready up in every lobby (again after each round), retried until the lobby shows it.
            if (MatchClient.Phase == MatchPhase.Lobby && Time.unscaledTime >= m_NextReady)
            {
                var me = MatchClient.Lobby != null ? MatchClient.Lobby.Find(MatchClient.LocalActorId) : null;
                if (me != null && !me.Ready)
                {
                    MatchClient.SendReady(true);
                    m_NextReady = Time.unscaledTime + ReadyRetrySeconds;
                }
            }

            var tank = ActorRegistry.LocalPlayer;
            if (tank != null && tank.InputSource != m_Driver) tank.InputSource = m_Driver;
        }

        /// <summary>Marks a moment a screenshot would be taken; there is no renderer, so it is logged.</summary>
        public void Shot(string name)
        {
            Debug.Log("[WeTank:Auto] shot " + name);
        }
    }
}
