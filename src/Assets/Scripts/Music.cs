using System.Collections.Generic;
using UnityEngine;

namespace AlsaTor
{
    // Background music, synthesized at runtime like Sfx - no audio files.
    // One shared AudioSource that fades in and ducks under sound effects.
    // Both themes share a C-major I-V-vi-IV progression. Aquarium has a slow
    // pad, a music-box melody and bubbles; Zoo has a faster playful pluck
    // line with a shimmering surface.
    public class Music : MonoBehaviour
    {
        public static bool Enabled
        {
            get => PlayerPrefs.GetInt("music", 1) == 1;
            set
            {
                PlayerPrefs.SetInt("music", value ? 1 : 0);
                PlayerPrefs.Save();
                // Turning music on replays the last theme, creating the instance if needed.
                // Turning it off only touches an existing instance and never creates one.
                if (value && _theme != null) Play(_theme);
                else if (_i != null) _i.Refresh();
            }
        }

        private static Music Instance
        {
            get
            {
                // The volume starts at zero so Update fades the first theme in. DontDestroyOnLoad
                // keeps music playing across scene loads.
                if (_i == null)
                {
                    var go = new GameObject("Music");
                    DontDestroyOnLoad(go);
                    _i = go.AddComponent<Music>();
                    _i._src = go.AddComponent<AudioSource>();
                    _i._src.loop = true;
                    _i._src.playOnAwake = false;
                    _i._src.volume = 0;
                }
                return _i;
            }
        }

        public static void Play(string theme)
        {
            _theme = theme;
            var m = Instance;
            // _theme is stored before this early return, so turning Enabled back on later starts
            // the last requested theme.
            if (!Enabled) { m._src.Stop(); return; }
            // Clips are cached per theme name, so each theme is built once per run. Any name other
            // than "aquarium" builds the zoo variant.
            if (!Clips.TryGetValue(theme, out var clip)) Clips[theme] = clip = Build(theme);
            // Volume resets to zero only when the clip changes, so replaying the current theme
            // keeps its level instead of fading in again.
            if (m._src.clip != clip) { m._src.clip = clip; m._src.volume = 0; }
            m.Refresh();
        }

        public static void Stop()
        {
            if (_i == null) return;
            _i._src.Stop();
            // With no clip, Refresh returns early. _theme is kept, so setting Enabled to true
            // afterwards starts that theme again.
            _i._src.clip = null;
        }

        private const int Rate = 32000;
        private const float Bpm = 96;
        private const float FullVolume = .35f, DuckVolume = .1f;
        private static Music _i;
        private AudioSource _src;
        private float _duckUntil;
        private float _target = FullVolume;
        private static string _theme;
        private static readonly Dictionary<string, AudioClip> Clips = new();

        // Quiet ducking overlay: voices or sound effects keep the music company
        // without crowding them.
        public static void Duck(float seconds)
        {
            // This does nothing before the first Play. Each call replaces the previous end time,
            // so a shorter duck can end a longer one early. Unscaled time keeps it running while
            // timeScale is zero.
            if (_i != null) _i._duckUntil = Time.unscaledTime + seconds;
        }

        private void Refresh()
        {
            if (_src.clip == null) return;
            if (Enabled && !_src.isPlaying) _src.Play();
            if (!Enabled) _src.Stop();
            // volume ramps over time, so it can't be checked from the edit mode
            // tests - this log is how the audio run gets verified on a device.
            Debug.Log($"[VISOR] music {_src.clip.name} playing={_src.isPlaying} " +
                      $"listeners={UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None).Length} " +
                      $"output={AudioSettings.outputSampleRate}Hz");
        }

        private void Update()
        {
            if (_src == null || !_src.isPlaying) return;
            _target = Time.unscaledTime < _duckUntil ? DuckVolume : FullVolume;
            // At .6 per second, the fade-in from 0 to .35 takes about .58 s, and a duck from .35
            // to .1 takes about .42 s.
            _src.volume = Mathf.MoveTowards(_src.volume, _target, Time.unscaledDeltaTime * .6f);
        }

        // ---------- synth ----------

        private static float Midi(int n) => 440f * Mathf.Pow(2, (n - 69) / 12f);

        /// <summary>
        /// t is seconds since the note started, and f is the frequency in Hz.
        /// </summary>
        private delegate float Voice(float t, float f);

        // Adds one note into the buffer, wrapping around the loop end so the tail
        // of the last note blends into the first.
        private static void Note(float[] buf, float start, float dur, int midi, float vol, Voice v)
        {
            // Seconds become sample indices. For example, a start of .3125 s lands on sample
            // 10000.
            int at = Mathf.RoundToInt(start * Rate), len = Mathf.RoundToInt(dur * Rate);
            float freq = Midi(midi);
            for (int i = 0; i < len; i++)
            {
                float t = i / (float)Rate;
                // The modulo wraps notes that run past the end back to the start. Bubbles and
                // shimmer placed near the end of the loop therefore continue at its beginning.
                buf[(at + i) % buf.Length] += vol * v(t, freq);
            }
        }

        // Music-box bell: a fundamental and a partial two octaves up that decays faster.
        private static float MusicBox(float t, float f)
        {
            float body = Mathf.Sin(2 * Mathf.PI * f * t)
                       + .35f * Mathf.Sin(2 * Mathf.PI * f * 4 * t) * Mathf.Exp(-t * 9);
            // A 2.5 ms attack ramp keeps the note start from clicking.
            return body * Mathf.Exp(-t * 2.8f) * Mathf.Clamp01(t * 400);
        }

        // Soft pad: low fundamental with a slightly detuned partial for chorus,
        // faded in/out so chord changes don't click.
        private static float Pad(float t, float f)
        {
            // The envelope rises over .67 s and reaches zero at 2.4 s. Pad notes last 2.5 s, so
            // each one is silent just before the next chord starts.
            float env = Mathf.Clamp01(t * 1.5f) * Mathf.Clamp01((2.4f - t) * 1.5f);
            return (Mathf.Sin(2 * Mathf.PI * f * t)
                  + .5f * Mathf.Sin(2 * Mathf.PI * f * 1.002f * 2 * t)) * env;
        }

        // Playful pluck for the zoo theme.
        private static float Pluck(float t, float f)
        {
            return Mathf.Exp(-t * 6) * Mathf.Clamp01(t * 600) *
                   (Mathf.Sin(2 * Mathf.PI * f * t)
                    + .45f * Mathf.Sin(2 * Mathf.PI * f * 2 * t) * Mathf.Exp(-t * 12)
                    + .2f * Mathf.Sin(2 * Mathf.PI * f * 3 * t) * Mathf.Exp(-t * 18));
        }

        private static float Bass(float t, float f) =>
            Mathf.Sin(2 * Mathf.PI * f * t) * Mathf.Exp(-t * 3.5f) * Mathf.Clamp01(t * 200);

        // C-major progressions, one chord per bar.
        private static readonly int[][] Chords =
        {
            new[] { 60, 64, 67 },  // C
            new[] { 55, 59, 62 },  // G
            new[] { 57, 60, 64 },  // Am
            new[] { 53, 57, 60 }   // F
        };

        private static AudioClip Build(string theme)
        {
            bool aquarium = theme == "aquarium";
            float beat = 60f / Bpm;          // 0.625s
            int bars = 8;                    // 2 * (I V vi IV), 4 beats each
            float dur = bars * 4 * beat;     // 20s exactly, so the loop is seamless
            // 20 s at 32000 Hz gives 640000 samples.
            var buf = new float[Mathf.RoundToInt(dur * Rate)];

            // Aquarium sits a fourth below zoo so the two melodies don't collide.
            int shift = aquarium ? -5 : 0;

            // Fixed seeds make each theme identical on every build. Every draw shares this one
            // generator, so changing the melody's draws also moves the noise bed and bubble
            // positions.
            var rnd = new System.Random(aquarium ? 11 : 23);
            int[] scale = { 0, 2, 4, 7, 9 }; // major pentatonic offsets from the tonic

            for (int bar = 0; bar < bars; bar++)
            {
                int[] chord = Chords[bar % 4];
                float start = bar * 4 * beat;

                // Sub-bass two octaves under the chord root, struck on the
                // downbeat and again on beat three.
                int bassStep = aquarium ? 0 : 7; // zoo steps up a fifth on beat three
                // For example, zoo's C bar gives 60 - 24 = 36. Aquarium's shift drops that to 31.
                Note(buf, start,            beat * 2, chord[0] - 24 + shift,           aquarium ? .18f : .22f, Bass);
                Note(buf, start + beat * 2, beat * 2, chord[0] - 24 + shift + bassStep, aquarium ? .14f : .20f, Bass);

                if (aquarium)
                {
                    // Sustained pad, one note per chord voice, a whisper quieter
                    // so the low root reads as support rather than competition.
                    foreach (int step in chord)
                        Note(buf, start, 4 * beat, step + shift, .045f, Pad);
                }
                else
                {
                    // Light offbeat pluck arpeggio below the melody.
                    for (int e = 0; e < 4; e++)
                        foreach (int step in chord)
                            Note(buf, start + e * beat + beat * .5f, beat * .5f, step + shift, .04f, Pluck);
                }

                // Melody: 8 eighth-note slots per bar. Aquarium plays a slow
                // music-box melody with more rests; zoo runs a playful pluck
                // line with gaps for breath.
                for (int e = 0; e < 8; e++)
                {
                    if (rnd.NextDouble() < (aquarium ? .45 : .3)) continue; // rest
                    // e % 3 walks the chord root, third and fifth across the slots, one octave
                    // above the chord.
                    int root = chord[e % 3] + 12 + shift;
                    int step = scale[rnd.Next(scale.Length)];
                    // Even slots land on the bar's own chord tone, odd slots
                    // pick a pentatonic note.
                    int midi = 60 + shift + 12 + step;
                    if (e % 2 == 0) midi = root;
                    Note(buf, start + e * beat * .5f, beat * (aquarium ? 1.6f : .9f),
                         midi, aquarium ? .13f : .12f,
                         aquarium ? MusicBox : Pluck);
                }
            }

            if (aquarium)
            {
                // Water-like bed under everything: quiet noise swelling once per bar.
                float lp = 0;
                for (int i = 0; i < buf.Length; i++)
                {
                    float t = i / (float)Rate;
                    lp += ((float)rnd.NextDouble() * 2 - 1 - lp) * .02f;
                    // The period is dur / 4 = 5 s, so exactly four swells fit the 20 s loop and
                    // the seam lines up.
                    float wave = .5f + .5f * Mathf.Sin(2 * Mathf.PI * t / (dur / 4));
                    buf[i] += lp * .18f * wave;
                }

                // Bubbles rising: quick rising sine pips over the bed.
                for (int i = 0; i < 10; i++)
                {
                    float at = (float)rnd.NextDouble() * dur;
                    Voice pip = (t, f) => Mathf.Sin(2 * Mathf.PI * f * t * (1 + 5 * t)) * Mathf.Exp(-t * 30);
                    Note(buf, at, .12f, 84 + rnd.Next(8), .05f, pip);
                }
            }
            else
            {
                // Zoo: a little surface shimmer instead of bubbles.
                for (int i = 0; i < 12; i++)
                {
                    float at = (float)rnd.NextDouble() * dur;
                    for (int n = 0; n < 2; n++)
                    {
                        float gliding(float t, float f) =>
                            Mathf.Sin(2 * Mathf.PI * f * t * (1 + 3 * t)) * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / .1f));
                        Note(buf, at + n * .13f, 0.10f, 88 + rnd.Next(6), .045f, gliding);
                    }
                }
            }

            // Single normalization pass so quiet themes are still audible.
            float peak = .0001f;
            // The .0001 floor keeps the gain finite if the buffer is silent.
            foreach (float v in buf) peak = Mathf.Max(peak, Mathf.Abs(v));
            // For example, a peak of 2.0 gives a gain of .4. Since tanh(.8) is about .66, the
            // loudest sample ends near .66.
            float gain = .8f / peak;           // normalize to 80%...
            for (int i = 0; i < buf.Length; i++)
                buf[i] = (float)System.Math.Tanh(buf[i] * gain); // ...then soft-clip the peaks

            var clip = AudioClip.Create("music-" + theme, buf.Length, 1, Rate, false);
            clip.SetData(buf, 0);
            return clip;
        }
    }
}
