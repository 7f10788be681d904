using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The music: the round-start jingle when a countdown begins and the gameplay loop while a
    /// round counts down or plays, both at the music volume. Silent in the menus and the lobby.
    /// </summary>
    public sealed class Music : MonoBehaviour
    {
        static Music s_Instance;

        AudioSource m_Loop;
        AudioSource m_Jingle;
        bool m_LoopOn;
        bool m_InCountdown;

        /// <summary>Starts following the match (GameRoot calls it once; later calls do nothing).</summary>
        public static void Play()
        {
            if (s_Instance != null) return;
            var go = new GameObject("WeTank Music");
            DontDestroyOnLoad(go);
            s_Instance = go.AddComponent<Music>();
            s_Instance.m_Loop = go.AddComponent<AudioSource>();
            s_Instance.m_Loop.loop = true;
            s_Instance.m_Jingle = go.AddComponent<AudioSource>();
            SetVolume(GameSettings.MusicVolume);
        }

        public static void SetVolume(float volume)
        {
            if (s_Instance == null) return;
            volume = Mathf.Clamp01(volume);
            s_Instance.m_Loop.volume = volume;
            s_Instance.m_Jingle.volume = volume;
        }

        void Update()
        {
            var phase = MatchClient.Phase;
            bool session = GameFlow.InSession;
            bool countdown = session && phase == MatchPhase.Countdown;
            // The jingle marks the start of each countdown.
            if (countdown && !m_InCountdown && SceneRefs.RoundStartClip != null)
            {
                m_Jingle.clip = SceneRefs.RoundStartClip;
                m_Jingle.Play();
            }
            m_InCountdown = countdown;

            bool loop = countdown || (session && phase == MatchPhase.Playing);
            if (loop == m_LoopOn) return;
            m_LoopOn = loop;
            if (loop && SceneRefs.GameplayMusicClip != null)
            {
                m_Loop.clip = SceneRefs.GameplayMusicClip;
                m_Loop.Play();
            }
            else m_Loop.Stop();
        }
    }
}
