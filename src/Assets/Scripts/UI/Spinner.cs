/*
 * Spins clockwise at 200° per second and pulses between 0.88 and 1.12 scale, using unscaled time
 * so it keeps animating while paused.
 */
using UnityEngine;

namespace AlsaTor
{
    public class Spinner : MonoBehaviour
    {
        void Update()
        {
            transform.Rotate(0, 0, -200 * Time.unscaledDeltaTime);
            // Nafas: skala berdetak selama berputar.
            float beat = 1f + 0.12f * Mathf.Sin(Time.unscaledTime * 5f);
            transform.localScale = new Vector3(beat, beat, 1);
        }
    }
}
