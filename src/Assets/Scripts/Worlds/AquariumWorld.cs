/*
 * Builds and animates an underwater scene on the World base. BuildEnvironment lays down the
 * background, light rays, sand, rocks, coral and swaying kelp, and records the ray renderers and
 * bubble vent points it creates. Update reads those lists to pulse ray transparency and to emit
 * bubbles from random vents, and adds drifting sparkle motes on a fixed timer. A tap on empty
 * space plays a sound and bursts bubbles. BaseHeight gives a creature's height from its motion
 * type and size.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlsaTor
{
    //  An aquarium on seabed ground.
    public class AquariumWorld : World
    {
        public override string Theme { get { return "aquarium"; } }
        readonly List<SpriteRenderer> _rays = new List<SpriteRenderer>();
        readonly List<Vector2> _vents = new List<Vector2>();
        float _bubbleTimer, _moteTimer;

        public override float BaseHeight(CreatureInfo info)
        {
            // The base is 1.1 for crawl, 1.8 for jelly and 1.5 otherwise, scaled by the square
            // root of size (floored at 0.3) and clamped to 0.7–3.2. A size-4 swimmer gets 1.5 * 2
            // = 3.0. A size-0.1 crawler gets 1.1 * 0.55 ≈ 0.60, which is raised to 0.7.
            return Mathf.Clamp((info.motion == "crawl" ? 1.1f : info.motion == "jelly" ? 1.8f : 1.5f) * Mathf.Sqrt(Mathf.Max(0.3f, info.size)), 0.7f, 3.2f);
        }

        protected override void BuildEnvironment()
        {
            // The lists are cleared so a rebuild does not keep renderers or vents from the
            // previous scene.
            _rays.Clear(); _vents.Clear();
            Cam.backgroundColor = Palette.Hex("#0F6FB3");   //  menu Sea gradient bottom
            // The background overshoots the view by 0.2 on every side so no edge shows.
            Cover("aq_bg", new Rect(-HalfW - 0.2f, -HalfH - 0.2f, HalfW * 2 + 0.4f, HalfH * 2 + 0.4f), -100);
            for (int i = 0; i < 5; i++)
            {
                // Five rays are spread evenly across 80% of the width (i / 4 runs from 0 to 1),
                // each nudged up to 0.6 sideways.
                float x = Mathf.Lerp(-HalfW * 0.8f, HalfW * 0.8f, i / 4f) + Random.Range(-0.6f, 0.6f);
                var ray = Prop("aq_ray", new Vector2(x, HalfH - 4.5f), 10.5f, -90);
                ray.transform.rotation = Quaternion.Euler(0, 0, Random.Range(-14f, 14f));
                // Only the width is stretched, by 1.2 to 2.2 times, so rays vary in breadth but
                // not in length.
                ray.transform.localScale = new Vector3(ray.transform.localScale.x * Random.Range(1.2f, 2.2f), ray.transform.localScale.y, 1);
                _rays.Add(ray);
            }
            Cover("aq_sand", new Rect(-HalfW - 0.2f, -HalfH - 0.1f, HalfW * 2 + 0.4f, 2.2f), -40);
            //  Rocks hug the sand line; flipped pairings break the mirror pattern.
            Prop("aq_rock", new Vector2(-HalfW * 0.72f, -HalfH + 1.55f), 1.6f, -35);
            Prop("aq_rock", new Vector2(HalfW * 0.55f, -HalfH + 1.5f), 1.3f, -35).flipX = true;
            Prop("aq_coral", new Vector2(-HalfW * 0.45f, -HalfH + 1.95f), 2.2f, -30);
            Prop("aq_coral2", new Vector2(HalfW * 0.25f, -HalfH + 1.7f), 1.5f, -30);
            Prop("aq_coral", new Vector2(HalfW * 0.82f, -HalfH + 1.9f), 1.9f, -30, null, Palette.Hex("#c9a7ff"));
            //  Kelp from the seafloor; every other stem vents bubbles.
            {
                // The number of stems grows with width: HalfW 8 gives round(11.2) = 11. Max(1, n -
                // 1) avoids dividing by zero when n is 1.
                int n = Mathf.RoundToInt(HalfW * 1.4f);
                for (int i = 0; i < n; i++)
                {
                    float x = Mathf.Lerp(-HalfW + 0.5f, HalfW - 0.5f, (i + Random.Range(-0.3f, 0.3f)) / Mathf.Max(1, n - 1));
                    // Every fourth stem, starting at index 1, is a front stem: lower, shorter, and
                    // given 2600 instead of -20.
                    bool front = i % 4 == 1;
                    float y = -HalfH + (front ? 0.15f : 1.1f) + Random.Range(-0.15f, 0.15f);
                    float h = front ? Random.Range(2.2f, 3.2f) : Random.Range(2.5f, 4.4f);
                    var tint = Color.Lerp(Color.white, Palette.Hex("#7fe0c2"), Random.value * 0.5f);
                    Sway("aq_seaweed", new Vector2(x, y), h, front ? 2600 : -20, Random.Range(0.25f, 0.45f), Random.Range(0.8f, 1.3f), tint);
                    if (i % 2 == 0) _vents.Add(new Vector2(x, y + 0.3f));
                }
            }
            Prop("aq_coral2", new Vector2(-HalfW * 0.15f, -HalfH + 0.35f), 1f, 2650);
        }

        protected override void Update()
        {
            base.Update();
            float t = Time.time;
            for (int i = 0; i < _rays.Count; i++)
            {
                if (_rays[i] == null) continue;
                var c = _rays[i].color;
                // Alpha swings between 0.05 and 0.65 with a period of about 15.7 s. A 1.7-radian
                // phase step per ray keeps the rays from pulsing together. Destroyed rays are
                // skipped.
                c.a = 0.35f + 0.3f * Mathf.Sin(t * 0.4f + i * 1.7f);
                _rays[i].color = c;
            }
            _bubbleTimer -= Time.deltaTime;
            // The next bubble comes 0.15–0.5 s later. With no vents the timer keeps falling, so
            // the first bubble fires at once when vents exist.
            if (_bubbleTimer <= 0 && _vents.Count > 0)
            {
                _bubbleTimer = Random.Range(0.15f, 0.5f);
                var v = _vents[Random.Range(0, _vents.Count)];
                Emit("bubble", v + new Vector2(Random.Range(-0.2f, 0.2f), 0), new Vector2(0, Random.Range(0.8f, 1.6f)),
                    Random.Range(0.12f, 0.32f), Random.Range(5f, 9f), Palette.A(Color.white, 0.9f), 2700, -0.15f, 0.6f);
            }
            _moteTimer -= Time.deltaTime;
            if (_moteTimer <= 0)
            {
                // One mote every 0.4 s, placed anywhere across the width from 2 units above the
                // bottom up to the top.
                _moteTimer = 0.4f;
                var p = new Vector2(Random.Range(-HalfW, HalfW), Random.Range(-HalfH + 2f, HalfH));
                Emit("sparkle", p, new Vector2(Random.Range(-0.1f, 0.1f), Random.Range(-0.05f, 0.1f)),
                    Random.Range(0.05f, 0.12f), Random.Range(4f, 7f), Palette.A(Color.white, 0.5f), -10, 0);
            }
        }

        protected override void OnTapEmpty(Vector2 p)
        {
            Sfx.TapEmpty(Theme);
            // Six bubbles burst from the tap point.
            Burst("bubble", p, 6, 0.3f, Color.white, 3000, 1.5f, -1.5f, 1.6f);
        }
    }
}
