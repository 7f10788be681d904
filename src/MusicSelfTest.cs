/*
 * Checks the round-start jingle and the gameplay loop one after the other. It logs each clip's
 * load state, its format and its measured signal level, then logs a done line.
 */
using System;
using System.Collections;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Reports the loaded clips' signal so a run shows whether the music is actually in the build, not just wired.
    /// </summary>
    public static class MusicSelfTest
    {
        public static IEnumerator Run()
        {
            yield return null;
            yield return Check("jingle", SceneRefs.RoundStartClip);
            yield return Check("loop", SceneRefs.GameplayMusicClip);
            Debug.Log("[WeTank:Auto] MUSICTEST done");
        }

        /// <summary>
        /// A null clip or one still not loaded after waiting logs that result and stops. Otherwise
        /// every sample is read to find its RMS and peak.
        /// </summary>
        static IEnumerator Check(string role, AudioClip clip)
        {
            if (null == clip)
            {
                Debug.Log($"[WeTank:Auto] MUSICTEST {role} missing");
                yield break;
            }
            if (AudioDataLoadState.Loaded != clip.loadState)
                clip.LoadAudioData();
            // Real time is used, so the 15 s limit does not depend on the time scale.
            float until = Time.realtimeSinceStartup + 15f;
            while (AudioDataLoadState.Loading == clip.loadState && Time.realtimeSinceStartup < until)
                yield return null;

            string info = $"MUSICTEST {role} name='{clip.name}' state={clip.loadState} type={clip.loadType} " +
                          $"len={clip.length:F3}s samples={clip.samples} ch={clip.channels} hz={clip.frequency}";
            if (AudioDataLoadState.Loaded != clip.loadState)
            {
                Debug.Log($"[WeTank:Auto] {info} result=not-loaded");
                yield break;
            }
            // The samples are interleaved, so 48000 stereo frames fill 96000 floats.
            float[] data = new float[clip.samples * clip.channels];
            bool ok = clip.GetData(data, 0);
            double sum = 0;
            float peak = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                float v = data[i];
                sum += v * v;
                peak = Math.Max(peak, Math.Abs(v));
            }
            // RMS is the square root of the mean squared sample. An empty buffer reports 0.
            double rms = data.Length > 0 ? Math.Sqrt(sum / data.Length) : 0.0;
            Debug.Log($"[WeTank:Auto] {info} getData={ok} rms={rms:F5} peak={peak:F4}");
        }
    }
}
