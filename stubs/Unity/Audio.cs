// Stand-in for the engine's audio: AudioSource playing state and volume, AudioClip, AudioReverbZone and the
// AudioMixer's parameters.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        [SerializeField] private int m_samples, m_frequency;
        public float length => m_frequency > 0 ? (float)m_samples / m_frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, m_samples = lengthSamples, m_frequency = frequency };
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;
        public AudioClip clip;
        [NonSerialized] private float m_startTime = float.NegativeInfinity;

        /// <summary>True from Play until Stop, the clip's end, or the source being disabled.</summary>
        public bool isPlaying => clip != null && isActiveAndEnabled && Time.time - m_startTime < clip.length;

        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            // The end is measured in scaled Time.time here, whereas engine audio ignores
            // timeScale.
            m_startTime = Time.time;
        }
        public void Stop() => m_startTime = float.NegativeInfinity;
        internal override void OnDisabled() => Stop();
    }

    public class AudioReverbZone : Behaviour { }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        [NonSerialized] private readonly Dictionary<string, float> m_params = new Dictionary<string, float>();

        public bool SetFloat(string name, float value)
        {
            // Accepts any name, whereas the engine returns false for a parameter that is not
            // exposed.
            m_params[name] = value;
            return true;
        }
        public bool GetFloat(string name, out float value) => m_params.TryGetValue(name, out value);
    }
}
