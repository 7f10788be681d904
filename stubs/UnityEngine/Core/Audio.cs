// Stand-in for UnityEngine's audio (no Unity here, no sound device): clips hold real samples; sources play silently
// but their state (isPlaying, time) advances with the frames.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }

    public sealed class AudioClip : Object
    {
        float[] m_Data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public bool LoadAudioData() => loadState == AudioDataLoadState.Loaded;

        // Interleaved samples from offsetSamples on, as many as data holds (the rest stays untouched).
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || loadState != AudioDataLoadState.Loaded) return false;
            int start = offsetSamples * channels;
            int n = Math.Max(0, Math.Min(data.Length, m_Data.Length - start));
            Array.Copy(m_Data, start, data, 0, n);
            return true;
        }

        // A PCM WAV (8 or 16 bit); null when the bytes are not one.
        internal static AudioClip FromWav(string name, byte[] b)
        {
            if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' || b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E') return null;
            int ch = 0, rate = 0, bits = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4), body = pos + 8;
                if (id == "fmt ")
                {
                    if (BitConverter.ToInt16(b, body) != 1) return null;
                    ch = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                }
                else if (id == "data" && ch > 0 && (bits == 16 || bits == 8))
                {
                    size = Math.Min(size, b.Length - body);
                    int count = size / (bits / 8);
                    var data = new float[count - count % ch];
                    for (int i = 0; i < data.Length; i++)
                        data[i] = bits == 16 ? BitConverter.ToInt16(b, body + i * 2) / 32768f : (b[body + i] - 128) / 128f;
                    return new AudioClip { name = name, m_Data = data, channels = ch, frequency = rate, samples = data.Length / ch };
                }
                pos = body + size + (size & 1);
            }
            return null;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        bool m_Playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float time { get; set; }
        public bool isPlaying => m_Playing && isActiveAndEnabled;

        public void Play()
        {
            if (!isActiveAndEnabled || clip == null) return;
            time = 0f;
            m_Playing = true;
        }
        public void Stop() { m_Playing = false; time = 0f; }
        public void Pause() => m_Playing = false;

        void Update()
        {
            if (!m_Playing || clip == null) return;
            time += Time.unscaledDeltaTime * Math.Abs(pitch);
            if (time < clip.length) return;
            if (loop && clip.length > 0f) time %= clip.length;
            else Stop();
        }
        void OnDisable() => Stop();
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
