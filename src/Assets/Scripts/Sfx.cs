using UnityEngine;

namespace AlsaTor
{
    // Small collection of synthesized sound effects.
    // All sounds are generated at runtime as AudioClips - no audio files needed.
    public static class Sfx
    {
        public static bool Enabled
        {
            get => PlayerPrefs.GetInt("sfx", 1) == 1;
            set { PlayerPrefs.SetInt("sfx", value ? 1 : 0); PlayerPrefs.Save(); }
        }

        // Generate the clips early so the first button press has no hitch.
        public static void Prewarm() => Init();

        private static AudioSource _src;
        private static AudioClip _pop, _bubble, _twinkle, _boing, _shutter, _success, _tick;
        private static AudioClip _swish, _blub, _drumroll, _cannon, _fanfare, _bells, _thud, _rise;
        private static readonly float[] TwinkleNotes = { 1318.5f, 1568f, 2093f };
        private static readonly float[] SuccessNotes = { 523.25f, 659.25f, 783.99f, 1046.5f };
        private static readonly float[] BellNotes = { 2093f, 1760f, 1568f, 1318.5f, 1568f, 2093f, 2637f };
        private static readonly (float at, float len, float[] notes)[] FanfareHits =
        {
            (0f, .14f, new[] { 523.25f, 659.25f }),        // C5 + E5
            (.16f, .14f, new[] { 587.33f, 739.99f }),      // D5 + F#5
            (.32f, 1.10f, new[] { 523.25f, 659.25f, 783.99f, 1046.5f }), // C major, ringing
        };

        private const int Rate = 44100;

        private static void Init()
        {
            // Every public entry calls Init first. The guard makes later calls free and ensures
            // _pool exists before PlayAt runs.
            if (_src != null) return;
            var go = new GameObject("Sfx");
            Object.DontDestroyOnLoad(go);
            _src = go.AddComponent<AudioSource>();
            _src.playOnAwake = false;
            _src.spatialBlend = 0;
            // Pooled sources carry pan and pitch per sound. Setting pitch on the shared source
            // would also bend every one-shot still playing on it.
            _pool = new AudioSource[6];
            for (int i = 0; i < _pool.Length; i++)
            {
                _pool[i] = go.AddComponent<AudioSource>();
                _pool[i].playOnAwake = false;
            }
            Build();
        }

        private delegate float Wave(float t); // returns -1..1

        private static AudioClip Make(string name, float seconds, Wave w)
        {
            // CeilToInt keeps the clip at least the requested length. For example, .22 s gives
            // 9702 samples.
            int n = Mathf.CeilToInt(seconds * Rate);
            var data = new float[n];
            for (int i = 0; i < n; i++)
                data[i] = Mathf.Clamp(w(i / (float)Rate), -1f, 1f);
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        // Fast attack then a long, smooth bell decay - avoids the clicky "plonk".
        private static float Env(float t, float len, float attack = .005f) =>
            Mathf.Clamp01(t / attack) * Mathf.Pow(Mathf.Clamp01(1 - t / len), 2.2f);

        /// <summary>
        /// The octave partial at .25 lifts the raw peak up to about 1.25, so callers scale it down.
        /// </summary>
        private static float Tone(float t, float freq) =>
            Mathf.Sin(2 * Mathf.PI * freq * t) + .25f * Mathf.Sin(2 * Mathf.PI * freq * 2 * t);

        private static void Build()
        {
            // The instantaneous frequency is 300 + 4400t, sweeping from 300 Hz to about 1270 Hz
            // over .22 s.
            _pop = Make("pop", .22f, t => .55f * Env(t, .22f, .005f)
                * Mathf.Sin(2 * Mathf.PI * (300 * t + 2200 * t * t)));

            _bubble = Make("bubble", .36f, t =>
            {
                float s = 0;
                for (int i = 0; i < 3; i++)
                {
                    // Bubbles start at 0, .10 and .20 s and each lasts .12 s, so the last one ends
                    // at .32 s, inside the clip.
                    float b = t - i * .10f;
                    if (b >= 0 && b <= .12f)
                        s += .45f * Env(b, .12f, .005f) * Mathf.Sin(2 * Mathf.PI * (500 + i * 160) * b * (1 + 6 * b));
                }
                return s;
            });

            _twinkle = Make("twinkle", .50f, t =>
            {
                float s = 0;
                for (int i = 0; i < 3; i++)
                {
                    float b = t - i * .08f;
                    if (b >= 0) s += .22f * Env(b, .30f, .005f) * Tone(b, TwinkleNotes[i]);
                }
                return s;
            });

            _boing = Make("boing", .35f, t => .5f * Env(t, .35f, .005f)
                * Mathf.Sin(2 * Mathf.PI * (220 * t + 60 * Mathf.Sin(2 * Mathf.PI * 9 * t) / 9)));

            // White hiss with sharp decay for the save confirmation.
            var rnd = new System.Random(7);
            float last = 0;
            // The lambda keeps filter state between samples. This depends on Make evaluating each
            // t once, in increasing order.
            _shutter = Make("shutter", .12f, t =>
            {
                float noise = (float)(rnd.NextDouble() * 2 - 1);
                last = 0.6f * last + 0.4f * noise; // crude low-pass
                // The first 30 ms are held at full level. By .12 s the decay factor is about
                // .0045.
                return .6f * last * (t < .03f ? 1 : Mathf.Exp(-(t - .03f) * 60));
            });

            // Cheerful 4-note rising arpeggio.
            _success = Make("success", .9f, t =>
            {
                float s = 0;
                for (int i = 0; i < 4; i++)
                {
                    float b = t - i * .11f;
                    // The last note starts at .33 s and rings .55 s, ending at .88 s, just inside
                    // the .9 s clip.
                    if (b >= 0) s += .20f * Env(b, i == 3 ? .55f : .25f, .005f) * Tone(b, SuccessNotes[i]);
                }
                return s;
            });

            _tick = Make("tick", .05f, t => .25f * Env(t, .05f, .001f) * Mathf.Sin(2 * Mathf.PI * 1800 * t));

            // --- Showtime sounds: one celebration and three micro-events ---

            // Band-passed noise for a soft swish.
            var r2 = new System.Random(3);
            float a1 = 0, a2 = 0;
            _swish = Make("swish", .45f, t =>
            {
                float noise = (float)(r2.NextDouble() * 2 - 1);
                float cut = .04f + .12f * Mathf.Sin(Mathf.PI * t / .45f);
                a1 += (noise - a1) * cut;
                a2 += (a1 - a2) * cut;
                // Subtracting a second low-pass from the first leaves a band-pass. cut runs from
                // .04 at the edges to .16 at the midpoint.
                return .9f * (a1 - a2) * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / .45f));
            });

            // A short gliding "blub".
            _blub = Make("blub", .14f, t => .4f * Env(t, .14f, .005f)
                * Mathf.Sin(2 * Mathf.PI * 420 * t * (1 + 9 * t)));

            // Snare-like roll that speeds up and swells.
            var r3 = new System.Random(5);
            _drumroll = Make("drumroll", .95f, t =>
            {
                // The hit rate climbs from 9 to 26 per second across the clip.
                float rate = Mathf.Lerp(9, 26, t / .95f);
                float local = (t * rate) % 1f / rate;
                float hit = Mathf.Exp(-local * 70f);
                float env = .12f + .4f * t;
                float noise = (float)(r3.NextDouble() * 2 - 1);
                return env * hit * (.8f * noise + .3f * Mathf.Sin(2 * Mathf.PI * 190 * t));
            });

            // Quick confetti cannon: a pitch-dropping thump with a noise puff.
            var r4 = new System.Random(9);
            _cannon = Make("cannon", .4f, t => .7f * Mathf.Sin(2 * Mathf.PI * (110 - 140 * t) * t)
                * Mathf.Exp(-t * 12)
                + .35f * (float)(r4.NextDouble() * 2 - 1) * Mathf.Exp(-t * 35));

            // Brass-ish fanfare: a rising two-note hit, the same again higher,
            // then a longer major chord with rich harmonics and a slow vibrato.
            const float vibRate = 2 * Mathf.PI * 5.5f; // rad/s, 5.5 Hz vibrato
            _fanfare = Make("fanfare", 1.5f, t =>
            {
                float s = 0;
                foreach (var hit in FanfareHits)
                {
                    float b = t - hit.at;
                    // Beyond .3 s of fade the level is e^-3, about .05, so the hit is skipped.
                    if (b < 0 || b > hit.len + .3f) continue;
                    float swell = Mathf.Clamp01(b * 40f) // quick attack
                        * (b < hit.len ? 1f : Mathf.Exp(-(b - hit.len) * 10f)) // sustain, then a short fade
                        * (1f - .3f * Mathf.Clamp01(b / 1.2f)); // held warmer/softer by the end
                    foreach (float f in hit.notes)
                    {
                        // Vibrato depth is .6% and fades in over the first third of a second.
                        float fv = f * (1 + .006f * Mathf.Sin(vibRate * b) * Mathf.Clamp01(b * 3));
                        float ph = 2 * Mathf.PI * fv * b;
                        s += .09f * swell * (Mathf.Sin(ph)
                            + .5f * Mathf.Sin(2 * ph) + .3f * Mathf.Sin(3 * ph) + .15f * Mathf.Sin(4 * ph));
                    }
                }
                return s;
            });

            // Ringing silver bells under the fanfare.
            _bells = Make("bells", 1.4f, t =>
            {
                float s = 0;
                for (int i = 0; i < BellNotes.Length; i++)
                {
                    float b = t - i * .09f;
                    if (b < 0) continue;
                    s += .12f * Mathf.Exp(-b * 5)
                        * Mathf.Clamp01(b * 500)
                        * (Mathf.Sin(2 * Mathf.PI * BellNotes[i] * b)
                            + .4f * Mathf.Sin(2 * Mathf.PI * BellNotes[i] * 2.76f * b) * Mathf.Exp(-b * 12));
                }
                return s;
            });

            // Low heavy thump for the box appearing.
            _thud = Make("thud", .3f, t => .7f * Mathf.Sin(2 * Mathf.PI * (90 - 80 * t) * t) * Mathf.Exp(-t * 14));

            // Soft rising whoosh, so the box "arrives" clearly.
            _rise = Make("rise", .6f, t => .3f * Mathf.Sin(2 * Mathf.PI * (200 * t + 900 * t * t))
                * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / .6f)));
        }

        private static AudioSource[] _pool;
        private static int _poolNext;

        private static void PlayAt(AudioClip clip, float volume, float pan, float pitch = 1)
        {
            if (!Enabled || clip == null) return;
            // The index is pre-incremented, so the first sound uses slot 1. The seventh
            // overlapping sound reuses the oldest source, and its new pan and pitch also apply to
            // anything still ringing there.
            var s = _pool[_poolNext = (_poolNext + 1) % _pool.Length];
            s.panStereo = Mathf.Clamp(pan, -1, 1);
            s.pitch = pitch;
            s.PlayOneShot(clip, volume);
        }

        private static void Play(AudioClip clip, float volume = 1f, float pitch = 1)
        {
            if (!Enabled || clip == null) return;
            // Unpitched sounds go to the shared centered source. Any other pitch goes to the pool,
            // so _src's pitch always stays 1.
            if (Mathf.Approximately(pitch, 1)) _src.PlayOneShot(clip, volume);
            else PlayAt(clip, volume, 0, pitch);
        }

        // Public API
        public static void Arrive(string theme)
        {
            Init();
            Play(_pop, .9f, Random.Range(.92f, 1.08f));
            // The pop lands first; the environment sound follows a beat later so
            // the two don't smear into one sound.
            Tween.Delay(.12f, () => Play(theme == "aquarium" ? _bubble : _twinkle, .8f));
        }

        public static void Tap(string theme)
        {
            Init();
            // Both themes share the springy boing. The theme arg is kept so
            // existing call sites don't need rewrites.
            Play(_boing, .8f, Random.Range(.85f, 1.25f));
        }

        // A tap on open water: a quieter version of the theme's own sound.
        // Aquarium uses a bubble; zoo reuses the twinkle.
        public static void TapEmpty(string theme)
        {
            Init();
            Play(theme == "aquarium" ? _bubble : _twinkle, .5f, Random.Range(.9f, 1.15f));
        }

        public static void Shutter() { Init(); Play(_shutter); }
        public static void Success() { Init(); Play(_success); }

        // A standing ovation: cannon thump + confetti pop, ducking while the
        // fanfare and its bells ring out.
        public static void Celebrate(string theme)
        {
            Init();
            // 3.2 s covers the bells, which start at .55 s and last 1.4 s. It does nothing if
            // music has never played.
            Music.Duck(3.2f);
            Play(_cannon);
            // A pitch other than 1 routes this pop through the pool, so it overlaps the cannon on
            // a separate source.
            Play(_pop, .7f, .8f);
            Tween.Delay(.05f, () => Play(_fanfare, .95f));
            Tween.Delay(.55f, () => Play(_bells, .75f));
            // Bubbles burst out of the box for the aquarium showtime.
            if (theme == "aquarium") Tween.Delay(.2f, () => Play(_bubble, .8f));
        }

        // The celebration box settling onto the tank.
        public static void BoxAppears(string theme)
        {
            Init();
            Music.Duck(4.2f);
            if (theme == "aquarium")
            {
                Play(_rise, .8f);
                Play(_bubble, .7f, .8f);
            }
            else Tween.Delay(.22f, () => Play(_thud));
        }

        // Tension roll right before a fish's reveal animation.
        public static void DrumRoll() { Init(); Play(_drumroll, .9f); }

        // --- Ambient micro-events (called rarely, so a salt of randomness) ---

        private static float _lastAmbient;

        // Mostly a soft swish, sometimes a muffled blub, panned to the fish.
        // Throttled globally so a busy tank doesn't chatter.
        public static void Swim(float pan, float size)
        {
            Init();
            // The throttle is shared by all fish and uses unscaled time. Calls within .8 s of the
            // last accepted one are dropped, not queued.
            if (Time.unscaledTime - _lastAmbient < .8f) return;
            _lastAmbient = Time.unscaledTime;
            // Size 0 gives .12 and size 1 gives .24. The .35 cap is reached from a size of about
            // 1.92.
            float vol = Mathf.Clamp(.12f + .12f * size, .12f, .35f);
            // Swish pitch is divided by the square root of the size. For example, size 4 halves
            // it. Sizes below .5 count as .5, raising pitch by up to about 1.41.
            if (Random.value < .6f)
            {
                // Big fish swish lower and slower.
                PlayAt(_swish, vol, pan, Random.Range(.8f, 1.25f) / Mathf.Sqrt(Mathf.Max(.5f, size)));
            }
            else
            {
                PlayAt(_blub, vol * .9f, pan, Random.Range(.8f, 1.3f));
            }
        }

        // A tiny tick.
        public static void Tick() { Init(); Play(_tick, .6f); }
    }
}
