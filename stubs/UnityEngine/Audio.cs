// Stand-in for UnityEngine's audio (AudioClip, AudioSource, AudioMixerGroup), plain: clips keep their
// samples, sources keep their settings and whether they play; no sound is made.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)samples / frequency;

        /// <summary>A silent clip of lengthSamples frames of channels samples each.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        /// <summary>Writes interleaved samples from frame offsetSamples on; false when they don't fit.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples * channels + data.Length > this.data.Length) return false;
            Array.Copy(data, 0, this.data, offsetSamples * channels, data.Length);
            return true;
        }

        /// <summary>Reads interleaved samples from frame offsetSamples on; false when they don't fit.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples * channels + data.Length > this.data.Length) return false;
            Array.Copy(this.data, offsetSamples * channels, data, 0, data.Length);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>The playback position in seconds.</summary>
        public float time { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>Starts the clip from its beginning.</summary>
        public void Play() { time = 0f; isPlaying = clip; }
        public void Stop() { time = 0f; isPlaying = false; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
