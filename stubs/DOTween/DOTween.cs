// Stand-in for DOTween (DG.Tweening): tweens that advance with the engine loop by Time.deltaTime, apply the
// eased value to their target each frame, complete and deactivate at their end, and die with their target.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public enum Ease { Unset, Linear, OutQuad, InCubic, OutBack }

    public enum RotateMode { Fast, FastBeyond360, WorldAxisAdd, LocalAxisAdd }

    public abstract class Tween
    {
        internal object m_target;
        internal float m_duration;
        internal float m_elapsed;
        internal Ease m_ease = Ease.OutQuad;
        internal bool m_active = true;

        internal static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InCubic: return t * t * t;
                case Ease.OutBack: { const float s = 1.70158f; float u = t - 1f; return u * u * ((s + 1f) * u + s) + 1f; }
                default: return -t * (t - 2f);
            }
        }

        /// <summary>Writes the target's value for the eased position e (0 = start, 1 = end).</summary>
        internal abstract void Apply(float e);

        internal void Advance(float dt)
        {
            m_elapsed += dt;
            if (m_elapsed >= m_duration)
            {
                Apply(1f);
                m_active = false;
                return;
            }
            Apply(Evaluate(m_ease, m_elapsed / m_duration));
        }
    }

    public abstract class Tweener : Tween { }

    /// <summary>Tweens one value from what the target holds when the tween starts to an end value.</summary>
    internal sealed class ValueTweener<T> : Tweener
    {
        private readonly Func<T> m_get;
        private readonly Action<T> m_set;
        private readonly Func<T, T, float, T> m_lerp;
        private readonly T m_end;
        private T m_start;
        private bool m_started;

        internal ValueTweener(object target, Func<T> get, Action<T> set, T end, float duration, Func<T, T, float, T> lerp)
        {
            m_target = target;
            m_get = get;
            m_set = set;
            m_end = end;
            m_duration = duration;
            m_lerp = lerp;
            TweenManager.Add(this);
        }

        internal override void Apply(float e)
        {
            if (!m_started)
            {
                m_start = m_get();
                m_started = true;
            }
            m_set(e >= 1f ? m_end : m_lerp(m_start, m_end, e));
        }
    }

    internal static class TweenManager
    {
        private static readonly List<Tween> s_tweens = new List<Tween>();

        static TweenManager()
        {
            EngineLoop.Tick += Update;
        }

        internal static void Add(Tween t) => s_tweens.Add(t);

        internal static int KillTarget(object target, bool complete)
        {
            int n = 0;
            foreach (var t in s_tweens.ToArray())
                if (t.m_active && ReferenceEquals(t.m_target, target)) { t.Kill(complete); n++; }
            return n;
        }

        private static void Update()
        {
            foreach (var t in s_tweens.ToArray())
            {
                if (!t.m_active) continue;
                if (t.m_target is UnityEngine.Object o && o == null) { t.m_active = false; continue; }
                t.Advance(Time.deltaTime);
            }
            s_tweens.RemoveAll(t => !t.m_active);
        }
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || !t.m_active) return;
            if (complete) t.Apply(1f);
            t.m_active = false;
        }

        public static bool IsActive(this Tween t) => t != null && t.m_active;
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.m_ease = ease == Ease.Unset ? Ease.OutQuad : ease;
            return t;
        }
    }

    public static class ShortcutExtensions
    {
        private static Vector3 Lerp(Vector3 a, Vector3 b, float e) => Vector3.LerpUnclamped(a, b, e);

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
            => new ValueTweener<Vector3>(target, () => target.localScale, v => target.localScale = v, endValue, duration, Lerp);

        public static Tweener DOScale(this Transform target, float endValue, float duration)
            => target.DOScale(new Vector3(endValue, endValue, endValue), duration);

        /// <summary>
        /// The snapping argument is ignored here, while DOTween rounds the tweened values to whole
        /// numbers when it is true.
        /// </summary>
        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => new ValueTweener<Vector3>(target, () => target.localPosition, v => target.localPosition = v, endValue, duration, Lerp);

        /// <summary>
        /// The rotate mode is ignored, and the tween always slerps along the shortest path, while
        /// DOTween's FastBeyond360 and the axis-add modes can turn past 360 degrees.
        /// </summary>
        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
            => new ValueTweener<Quaternion>(target, () => target.localRotation, q => target.localRotation = q, Quaternion.Euler(endValue), duration, Quaternion.SlerpUnclamped);

        public static Tweener DOFloat(this Material target, float endValue, int nameID, float duration)
            => new ValueTweener<float>(target, () => target.GetFloat(nameID), v => target.SetFloat(nameID, v), endValue, duration, Mathf.LerpUnclamped);

        public static Tweener DOFade(this AudioSource target, float endValue, float duration)
            => new ValueTweener<float>(target, () => target.volume, v => target.volume = v, endValue, duration, Mathf.LerpUnclamped);

        public static int DOKill(this Component target, bool complete = false) => TweenManager.KillTarget(target, complete);

        public static int DOKill(this Material target, bool complete = false) => TweenManager.KillTarget(target, complete);
    }
}
