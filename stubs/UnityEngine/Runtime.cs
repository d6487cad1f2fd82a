// Stand-in for the Unity engine's clock, keyboard and audio (not the engine itself): the host
// advances the clock and presses keys; audio clips hold their samples and sources keep their
// state, but no sound is played.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        F8 = 289
    }

    public static class Time
    {
        public static float timeScale { get; set; } = 1f;

        public static float unscaledDeltaTime { get; private set; }

        public static float realtimeSinceStartup { get; private set; }

        // For the host: one frame of real time has passed.
        public static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            realtimeSinceStartup += seconds;
        }

        // For the host: a new game starts its clock at zero.
        public static void Reset()
        {
            timeScale = 1f;
            unscaledDeltaTime = 0f;
            realtimeSinceStartup = 0f;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return down.Contains(key);
        }

        // For the host: the keys that went down in this frame.
        public static void SetKeyDown(KeyCode key)
        {
            down.Add(key);
        }

        public static void ClearKeys()
        {
            down.Clear();
        }
    }

    public sealed class AudioClip : Object
    {
        private float[] data;
        private int samples;
        private int channels;
        private int frequency;

        private AudioClip() { }

        public float length
        {
            get { return samples / (float)frequency; }
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.samples = lengthSamples;
            clip.channels = channels;
            clip.frequency = frequency;
            clip.data = new float[lengthSamples * channels];
            return clip;
        }

        // The interleaved samples are copied in from the given sample frame on.
        public bool SetData(float[] values, int offsetSamples)
        {
            int start = offsetSamples * channels;
            int count = System.Math.Min(values.Length, data.Length - start);
            System.Array.Copy(values, 0, data, start, count);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public bool playOnAwake { get; set; } = true;

        public bool loop { get; set; }

        public float spatialBlend { get; set; }

        public float volume { get; set; } = 1f;

        public float time { get; set; }

        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = clip != null;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }
}
