using System;
using System.Collections;
using UnityEngine;

namespace AlsaTor
{
    public static class Ease
    {
        public static float OutCubic(float t) => 1f - Mathf.Pow(1f - t, 3f);
        public static float InOutSine(float t) => -(Mathf.Cos(Mathf.PI * t) - 1f) / 2f;
        public static float OutBack(float t)
        {
            const float s = 1.70158f;
            // 2.70158 is s + 1. The curve gives 0 at t = 0 and 1 at t = 1, overshooting above 1 in
            // between.
            return 1f + 2.70158f * Mathf.Pow(t - 1f, 3f) + s * Mathf.Pow(t - 1f, 2f);
        }
        public static float OutElastic(float t)
        {
            // Returns exactly 0 or 1 at the ends and clamps input outside 0..1.
            if (t <= 0f || t >= 1f) return Mathf.Clamp01(t);
            return Mathf.Pow(2f, -10f * t) * Mathf.Sin((t * 10f - 0.75f) * (2f * Mathf.PI / 3f)) + 1f;
        }
    }

    /// <summary>A tiny coroutine runner so UI panels can tween without owning scene objects.</summary>
    public class Tween : MonoBehaviour
    {
        static Tween _runner;
        static Tween Runner
        {
            get
            {
                if (_runner == null)
                {
                    var go = new GameObject("TweenRunner");
                    // The runner survives scene loads, so tweens started before a load keep
                    // running.
                    DontDestroyOnLoad(go);
                    _runner = go.AddComponent<Tween>();
                }
                return _runner;
            }
        }

        /// <summary>
        /// The default ease is OutCubic. Unscaled time means tweens still run while timeScale is 0.
        /// </summary>
        public static Coroutine Run(float duration, Action<float> step, Func<float, float> ease = null,
                                    Action done = null, UnityEngine.Object owner = null)
            => Runner.StartCoroutine(Routine(duration, step, ease ?? Ease.OutCubic, done, owner));

        /// <summary>Action after a delay. Goes through the same object as `Run` so a caller
        /// can stop its timer when the panel it belongs to disappears.</summary>
        public static Coroutine Delay(float seconds, Action action, UnityEngine.Object owner = null)
            => Runner.StartCoroutine(DelayRoutine(seconds, action, owner));

        public static void Stop(Coroutine c)
        {
            if (c != null && _runner != null) _runner.StopCoroutine(c);
        }

        static IEnumerator Routine(float duration, Action<float> step, Func<float, float> ease,
                                   Action done, UnityEngine.Object owner)
        {
            // The owner goes first: a tween left running against a screen that has been
            // hidden draws over whatever came next, and one checked only *after* its last
            // step is too late to stop the final value landing.
            bool owned = owner != null;
            float t = 0f;
            while (t < duration)
            {
                // Unity's == null is also true once the owner is destroyed. That is why owned is
                // captured first.
                if (owned && owner == null) yield break;
                step(ease(Mathf.Clamp01(t / duration)));
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            if (owned && owner == null) yield break;
            // Ends on exactly ease(1) however the frames fell. A duration ≤ 0 skips the loop and
            // only lands here.
            step(ease(1f));
            done?.Invoke();
        }

        static IEnumerator DelayRoutine(float s, Action a, UnityEngine.Object owner)
        {
            yield return new WaitForSecondsRealtime(s);
            if (owner != null || ReferenceEquals(owner, null)) a();
        }
    }
}
