// Stand-in for the engine's animation: Animator state per layer as plain data (set by the game stand-in or
// a test), AnimatorStateInfo, and AnimationCurve with Hermite evaluation between keyframes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        [NonSerialized] private readonly List<(string state, bool inTransition)> m_layers = new List<(string, bool)> { ("", false) };

        public int layerCount => m_layers.Count;
        public bool IsInTransition(int layerIndex) => layerIndex >= 0 && layerIndex < m_layers.Count && m_layers[layerIndex].inTransition;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
            => layerIndex >= 0 && layerIndex < m_layers.Count ? new AnimatorStateInfo(m_layers[layerIndex].state) : default;

        /// <summary>Stand-in only: the layer (added if missing) plays this state, optionally in a transition.</summary>
        public void SetState(int layer, string stateName, bool inTransition = false)
        {
            while (m_layers.Count <= layer) m_layers.Add(("", false));
            m_layers[layer] = (stateName, inTransition);
        }
    }

    public struct AnimatorStateInfo
    {
        private readonly string m_name;
        internal AnimatorStateInfo(string name) { m_name = name; }
        public bool IsName(string name) => m_name != null && name == m_name;
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        // Sorted by time; replaced, never changed in place, so copies may share it.
        [SerializeField] private Keyframe[] m_keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_keys.Clone();
            set
            {
                m_keys = (Keyframe[])(value ?? Array.Empty<Keyframe>()).Clone();
                Array.Sort(m_keys, (a, b) => a.time.CompareTo(b.time));
            }
        }
        public int length => m_keys.Length;

        /// <summary>Cubic Hermite between the surrounding keys with their out/in tangents; clamped outside the keys.</summary>
        public float Evaluate(float time)
        {
            if (m_keys.Length == 0) return 0f;
            if (time <= m_keys[0].time) return m_keys[0].value;
            if (time >= m_keys[m_keys.Length - 1].time) return m_keys[m_keys.Length - 1].value;
            int i = 0;
            while (time > m_keys[i + 1].time) i++;
            Keyframe k0 = m_keys[i], k1 = m_keys[i + 1];
            float dt = k1.time - k0.time;
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;
            float s = (time - k0.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * k0.value + (s3 - 2 * s2 + s) * k0.outTangent * dt
                 + (-2 * s3 + 3 * s2) * k1.value + (s3 - s2) * k1.inTangent * dt;
        }
    }
}
