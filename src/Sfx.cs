using System.Collections.Generic;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Sound effects: each SfxId is the clip Resources/Sfx/&lt;name&gt;, played through a small pool
    /// of sources at the sound-effects volume. A position makes it a 3D sound there.
    /// </summary>
    public static class Sfx
    {
        const int PoolSize = 8;

        static readonly Dictionary<SfxId, AudioClip> s_Clips = new Dictionary<SfxId, AudioClip>();
        static AudioSource[] s_Pool;
        /// <summary>Each source's own volume factor, so SetVolume can rescale sounds still playing.</summary>
        static readonly float[] s_Base = new float[PoolSize];
        static int s_Next;

        public static void Play(SfxId id, Vector3? position = null, float volume = 1f)
        {
            // A missing clip is looked up once and then skipped.
            if (!s_Clips.TryGetValue(id, out var clip))
                s_Clips[id] = clip = Resources.Load<AudioClip>("Sfx/" + id);
            if (clip == null) return;
            EnsurePool();
            // A free source if there is one, else the one used longest ago.
            int slot = s_Next;
            for (int i = 0; i < PoolSize; i++)
            {
                if (!s_Pool[i].isPlaying) { slot = i; break; }
            }
            s_Next = (slot + 1) % PoolSize;
            var source = s_Pool[slot];
            source.Stop();
            source.transform.position = position ?? Vector3.zero;
            source.spatialBlend = position.HasValue ? 1f : 0f;
            source.clip = clip;
            s_Base[slot] = volume;
            source.volume = GameSettings.SfxVolume * volume;
            source.Play();
        }

        /// <summary>The slider's live value; sounds already playing follow it too.</summary>
        public static void SetVolume(float volume)
        {
            if (s_Pool == null) return;
            for (int i = 0; i < PoolSize; i++)
            {
                if (s_Pool[i] != null) s_Pool[i].volume = Mathf.Clamp01(volume) * s_Base[i];
            }
        }

        static void EnsurePool()
        {
            if (s_Pool != null && s_Pool[0] != null) return;
            var host = new GameObject("WeTank Sfx");
            Object.DontDestroyOnLoad(host);
            s_Pool = new AudioSource[PoolSize];
            for (int i = 0; i < PoolSize; i++)
            {
                // One object per source, so positioned sounds can play at different spots.
                var go = new GameObject("Source " + i);
                go.transform.SetParent(host.transform, false);
                s_Pool[i] = go.AddComponent<AudioSource>();
            }
        }
    }
}
