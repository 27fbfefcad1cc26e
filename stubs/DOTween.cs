// Stand-in for DOTween (DG.Tweening), which no registry serves here: a small working replacement
// written from App.cs's calls. Tweens move linearly on the engine's frames and end on their end value.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public static class DOTween
    {
        static readonly List<Tween> playing = new List<Tween>();

        public static Sequence Sequence() => new Sequence();

        /// <summary>
        /// Only tweens passed to Play advance here; DOTween itself starts new tweens and sequences
        /// automatically by default, while this stub runs nothing until Play is called.
        /// </summary>
        internal static void Play(Tween tween) { playing.Add(tween); }

        internal static void Step(float step)
        {
            foreach (var t in playing.ToArray())
            {
                if (!t.done) { t.Run(t.elapsed + step); }
            }
            playing.RemoveAll(t => t.done);
        }

        internal static void Clear() { playing.Clear(); }
    }

    /// <summary>Something on a timeline: a callback, an interval's place, a tweener or a sequence.</summary>
    public class Tween
    {
        internal float duration, elapsed;
        internal bool done;
        bool started;
        readonly TweenCallback begin;
        TweenCallback complete;

        internal Tween(float duration, TweenCallback begin = null)
        {
            this.duration = duration;
            this.begin = begin;
        }

        public Tween Play()
        {
            DOTween.Play(this);
            return this;
        }

        public Tween OnComplete(TweenCallback action)
        {
            complete = action;
            return this;
        }

        internal virtual void Begin() { begin?.Invoke(); }

        internal virtual void Apply(float time) { }

        /// <summary>Moves to that time from its start; begins on the first call and completes at the end.</summary>
        internal void Run(float time)
        {
            elapsed = time;
            if (!started)
            {
                started = true;
                Begin();
            }
            Apply(Math.Min(time, duration));
            if (time >= duration)
            {
                done = true;
                complete?.Invoke();
            }
        }
    }

    public class Tweener : Tween
    {
        readonly Func<float[]> get;
        readonly Action<float[]> set;
        readonly float[] value;
        readonly Func<int, float, float> swing;
        bool relative;
        float[] from;

        /// <summary>Moves what get reads from its start to value; swing adds an offset by part and progress.</summary>
        internal Tweener(float duration, Func<float[]> get, Action<float[]> set, float[] value, Func<int, float, float> swing = null) : base(duration)
        {
            this.get = get;
            this.set = set;
            this.value = value;
            this.swing = swing;
        }

        public Tweener SetRelative(bool isRelative = true)
        {
            relative = isRelative;
            return this;
        }

        internal override void Begin() { from = get(); }

        internal override void Apply(float time)
        {
            // Progress is linear in time here, whereas DOTween eases tweeners with OutQuad unless
            // told otherwise.
            var k = duration > 0 ? time / duration : 1;
            var v = new float[from.Length];
            for (int i = 0; i < v.Length; ++i)
            {
                var end = relative ? from[i] + value[i] : value[i];
                v[i] = from[i] + (end - from[i]) * k + (swing == null ? 0 : swing(i, k));
            }
            set(v);
        }
    }

    public class Sequence : Tween
    {
        readonly List<(float at, Tween tween)> items = new List<(float, Tween)>();
        float last; // where the item added last starts

        internal Sequence() : base(0) { }

        public Sequence Append(Tween t) => Insert(duration, t);
        public Sequence Join(Tween t) => Insert(last, t);
        public Sequence AppendCallback(TweenCallback callback) => Insert(duration, new Tween(0, callback));

        public Sequence AppendInterval(float interval)
        {
            last = duration;
            duration += interval;
            return this;
        }

        Sequence Insert(float at, Tween t)
        {
            items.Add((at, t));
            last = at;
            duration = Math.Max(duration, at + t.duration);
            return this;
        }

        internal override void Apply(float time)
        {
            foreach (var (at, tween) in items)
            {
                if (!tween.done && time >= at) { tween.Run(time - at); }
            }
        }
    }

    public static class ShortcutExtensions
    {
        static float[] Parts(Vector3 v) => new[] { v.x, v.y, v.z };
        static Vector3 Vector(float[] p) => new Vector3(p[0], p[1], p[2]);

        static Tweener Float(Func<float> get, Action<float> set, float endValue, float duration)
            => new Tweener(duration, () => new[] { get() }, v => set(v[0]), new[] { endValue });

        static Tweener Alpha(Func<Color> get, Action<Color> set, float endValue, float duration) => Float(() => get().a, a =>
        {
            var c = get();
            c.a = a;
            set(c);
        }, endValue, duration);

        public static Tweener DOFade(this CanvasGroup g, float endValue, float duration) => Float(() => g.alpha, a => g.alpha = a, endValue, duration);
        public static Tweener DOFade(this Graphic g, float endValue, float duration) => Alpha(() => g.color, c => g.color = c, endValue, duration);
        public static Tweener DOFade(this SpriteRenderer r, float endValue, float duration) => Alpha(() => r.color, c => r.color = c, endValue, duration);
        public static Tweener DOFade(this AudioSource s, float endValue, float duration) => Float(() => s.volume, v => s.volume = v, endValue, duration);

        public static Tweener DOColor(this Graphic g, Color endValue, float duration) => new Tweener(duration,
            () => new[] { g.color.r, g.color.g, g.color.b, g.color.a }, v => g.color = new Color(v[0], v[1], v[2], v[3]),
            new[] { endValue.r, endValue.g, endValue.b, endValue.a });

        public static Tweener DOLocalMoveX(this Transform t, float endValue, float duration)
            => Float(() => t.localPosition.x, x => t.localPosition = new Vector3(x, t.localPosition.y, t.localPosition.z), endValue, duration);

        public static Tweener DOLocalMoveY(this Transform t, float endValue, float duration)
            => Float(() => t.localPosition.y, y => t.localPosition = new Vector3(t.localPosition.x, y, t.localPosition.z), endValue, duration);

        public static Tweener DOScale(this Transform t, Vector3 endValue, float duration)
            => new Tweener(duration, () => Parts(t.localScale), v => t.localScale = Vector(v), Parts(endValue));

        public static Tweener DOScale(this Transform t, float endValue, float duration) => t.DOScale(new Vector3(endValue, endValue, endValue), duration);

        public static Tweener DOScaleX(this Transform t, float endValue, float duration)
            => Float(() => t.localScale.x, x => t.localScale = new Vector3(x, t.localScale.y, t.localScale.z), endValue, duration);

        public static Tweener DOScaleY(this Transform t, float endValue, float duration)
            => Float(() => t.localScale.y, y => t.localScale = new Vector3(t.localScale.x, y, t.localScale.z), endValue, duration);

        /// <summary>Swings the scale around its start, vibrato half-waves dying out, and ends on the start.</summary>
        public static Tweener DOPunchScale(this Transform t, Vector3 punch, float duration, int vibrato, float elasticity)
            => new Tweener(duration, () => Parts(t.localScale), v => t.localScale = Vector(v), new float[3],
                (i, k) => Parts(punch)[i] * (float)Math.Sin(k * vibrato * Math.PI) * (1 - k)).SetRelative();

        /// <summary>Random offsets within the strength each frame, back at the start at the end.</summary>
        public static Tweener DOShakePosition(this Camera c, float duration, float strength, int vibrato, float randomness, bool snapping)
            => new Tweener(duration, () => Parts(c.transform.localPosition), v => c.transform.localPosition = Vector(v), new float[3], (i, k) =>
            {
                // vibrato and randomness are ignored here, giving a fresh random offset per axis
                // every frame; DOTween uses vibrato for the number of shakes and randomness for
                // their direction, and fades the shake out by default.
                var offset = k < 1 ? UnityEngine.Random.Range(-strength, strength) : 0;
                return snapping ? (float)Math.Round(offset) : offset;
            }).SetRelative();
    }
}
