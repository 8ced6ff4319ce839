// Stand-in for UnityEngine's AudioClip, AudioSource, AudioRolloffMode and UnityEngine.Audio's AudioMixerGroup (Unity engine, not available here).
using System;
using System.Globalization;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    // Keeps its samples (interleaved, as Unity's SetData writes them).
    public sealed class AudioClip : Object
    {
        private float[] _data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels, n = Math.Min(data.Length, _data.Length - at);
            if (n < 0) return false;
            Array.Copy(data, 0, _data, at, n);
            return true;
        }
    }

    // The speaker's stand-in: a one-shot prints one line; the settings are kept.
    public sealed class AudioSource : Behaviour
    {
        public float pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        /// <summary>
        /// In this stub a one-shot only prints the clip's name and volume scale, unlike Unity,
        /// which plays the clip through this source; here pitch, distances, rolloff and mixer group
        /// have no effect.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Console.WriteLine("PlayOneShot was called with a null AudioClip."); return; }
            Console.WriteLine($"audio: {clip.name} {volumeScale.ToString("F2", CultureInfo.InvariantCulture)}");
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
