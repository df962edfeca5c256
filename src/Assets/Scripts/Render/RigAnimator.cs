/*
 * Drives a RigMesh's pose each frame from a MotionState. The constructor resolves named bones to
 * indices once, and Update clears the mesh's shared RigPose, writes bone angles plus a root offset
 * and scale for the rig's kind, then calls Apply to re-skin. Bones a rig lacks resolve to -1 and
 * are skipped by Set, so each branch animates whatever subset of its bones exists. Quad handles
 * four-legged gaits, and PlantFeet lifts a squashed body so its sole stays on the rig's ground
 * line.
 */
using UnityEngine;

namespace AlsaTor
{
    /// <summary>Turns the per-family rig into breathing motion. Animation rides on top of
    /// the bind pose the image came with, so a dragon's wings, a fish's fins and a cat's
    /// tail all move without the motion layer knowing anything about those parts.</summary>
    public class RigAnimator
    {
        readonly RigMesh _mesh;
        readonly string _motion;
        /// <summary>
        /// Tentacle and upper-leg bone indices, gathered by name prefix in rig order; _legFront
        /// runs parallel to _legs.
        /// </summary>
        readonly int[] _tail, _tents, _legs;
        readonly bool[] _legFront;
        readonly int _head, _neck, _chest, _hip, _tailA, _tailB, _wing, _wingL, _wingR,
                     _bell, _body, _top, _tailBird;
        /// <summary>
        /// Rig height in pixels, floored at 1, used to size root bobs; e.g. h = 400 gives the
        /// spine's 2% heave an 8 px amplitude.
        /// </summary>
        readonly float _h;

        /// <summary>
        /// One sway amplitude per tail1..tail4 segment, growing toward the tip.
        /// </summary>
        static readonly float[] TailAmp = { 0.10f, 0.16f, 0.22f, 0.30f };

        public RigAnimator(RigMesh mesh, string motion)
        {
            _mesh = mesh; _motion = motion;
            _h = Mathf.Max(1f, mesh.Rig.bounds.h);
            _head = mesh.Bone("head"); _neck = mesh.Bone("neck"); _chest = mesh.Bone("chest");
            _hip = mesh.Bone("hip"); _tailA = mesh.Bone("tail1"); _tailB = mesh.Bone("tail2");
            _wing = mesh.Bone("wing"); _wingL = mesh.Bone("wingL"); _wingR = mesh.Bone("wingR");
            _bell = mesh.Bone("bell"); _body = mesh.Bone("body"); _top = mesh.Bone("top");
            _tailBird = mesh.Bone("tail");
            _tail = new[] { mesh.Bone("tail1"), mesh.Bone("tail2"), mesh.Bone("tail3"), mesh.Bone("tail4") };

            var tents = new System.Collections.Generic.List<int>();
            var legs = new System.Collections.Generic.List<int>();
            var fronts = new System.Collections.Generic.List<bool>();
            for (int i = 0; i < mesh.Rig.bones.Count; i++)
            {
                string n = mesh.Rig.bones[i].name;
                if (n.StartsWith("tent")) tents.Add(i);
                else if (n.StartsWith("leg") && n.EndsWith("a"))
                {
                    // Upper legs are names starting "leg" and ending "a"; an F as the fourth
                    // character marks a front leg, anything else a hind one.
                    legs.Add(i); fronts.Add(n[3] == 'F');
                }
            }
            _tents = tents.ToArray(); _legs = legs.ToArray(); _legFront = fronts.ToArray();
        }

        /// <summary>
        /// Writes an angle only when the bone was found, since Bone returns -1 for a name the rig
        /// lacks.
        /// </summary>
        static void Set(float[] a, int i, float v) { if (i >= 0) a[i] = v; }

        public void Update(MotionState s)
        {
            var p = _mesh.Pose;
            // Clearing first stops angles from earlier frames carrying over, so any bone a branch
            // leaves alone sits at its bind pose.
            p.Reset();
            var a = p.angles;
            float t = s.time;
            string kind = _mesh.Rig.kind;

            switch (kind)
            {
                case "spine":
                {
                    bool slither = _motion == "slither";
                    // Slither keeps a fixed 3.2 rad/s; otherwise speed rises with movement and
                    // excitement, e.g. move 1 and excite 0 give 8.
                    float f = slither ? 3.2f : 3.5f + 4.5f * s.move + 3f * s.excite;
                    float amp = (slither ? 1.6f : 1f) * (0.55f + 0.6f * s.move + 0.4f * s.excite);
                    // The head counter-sways so it stays level: the nose wiggles, the
                    // eyes do not, which reads as alive rather than flopping.
                    Set(a, _head, -0.05f * amp * Mathf.Sin(f * t));
                    // Each segment lags the one before by a further 0.9 rad, so the wave travels
                    // from the base to the tip.
                    for (int i = 0; i < 4; i++)
                        Set(a, _tail[i], TailAmp[i] * amp * Mathf.Sin(f * t - (i + 1) * 0.9f));
                    p.rootOffset = new Vector2(0, _h * 0.02f * Mathf.Sin(f * t * 0.5f));
                    break;
                }
                case "radial":
                {
                    // Breath drives the whole bell: it swells and squashes, while the
                    // tentacles undulate down its length a fraction of a second late.
                    float f = 2.4f + 1.5f * s.excite;
                    float breath = Mathf.Sin(f * t);
                    // Width and height move in opposite directions, so the bell widens as it
                    // flattens.
                    p.rootScale = new Vector2(1f + 0.06f * breath, 1f - 0.08f * breath);
                    Set(a, _bell, 0.04f * Mathf.Sin(f * t * 0.5f));
                    for (int i = 0; i < _tents.Length; i++)
                    {
                        bool left = i % 2 == 0;
                        // Even indices are left tentacles and odd ones right; integer division
                        // pairs them, so tents 2 and 3 share rank 0.8 and each later pair leads
                        // further in phase.
                        float rank = (i / 2) * 0.8f;
                        a[_tents[i]] = (left ? 0.16f : 0.30f)
                                      * Mathf.Sin(f * t - (left ? 1.2f : 2.1f) + rank);
                    }
                    break;
                }
                case "quad":
                    Quad(s, p);
                    break;
                case "fly":
                {
                    float flap = 11f + 4f * s.excite;
                    Set(a, _wing, 0.6f * Mathf.Sin(flap * t));
                    Set(a, _head, 0.06f * Mathf.Sin(2.1f * t));
                    Set(a, _tailBird, 0.12f * Mathf.Sin(flap * t * 0.5f));
                    // A small heave counter to the wing-stroke keeps the body light.
                    p.rootOffset = new Vector2(0, _h * 0.03f * Mathf.Sin(flap * t + Mathf.PI));
                    break;
                }
                case "wings":
                {
                    float stroke = Mathf.Sin((8f + 4f * s.excite) * t);
                    // Abs in the pinch below narrows the body twice per stroke cycle, once at each
                    // extreme.
                    Set(a, _wingL, 0.65f * stroke);
                    Set(a, _wingR, -0.65f * stroke);
                    Set(a, _body, 0.05f * Mathf.Sin(2f * t));
                    // Pinching toward the body reads as the wings being *used* rather
                    // than swung, which is what turns a flap into flight.
                    p.rootScale = new Vector2(1f - 0.12f * Mathf.Abs(stroke), 1f);
                    break;
                }
                default:
                {
                    // Squash widens and shortens the body while air stretches it taller; PlantFeet
                    // then offsets by the resulting height scale.
                    float breath = Mathf.Sin((3f + 3f * s.move) * t);
                    p.rootScale = new Vector2(1f + 0.06f * breath + 0.15f * s.squash,
                                              1f - 0.06f * breath - 0.20f * s.squash
                                              + 0.10f * s.air);
                    p.rootOffset = new Vector2(0, PlantFeet(p.rootScale.y));
                    Set(a, _top, 0.08f * Mathf.Sin(2f * t));
                    break;
                }
            }
            // Apply re-skins from the pose just written, so it has to come after the branch has
            // finished.
            _mesh.Apply();
        }

        void Quad(MotionState s, RigPose p)
        {
            var a = p.angles;
            float t = s.time;
            float move = s.move, gait = s.gait;
            bool creep = _motion == "crawl", hop = _motion == "hop";

            for (int k = 0; k < _legs.Length; k++)
            {
                int leg = _legs[k];
                int foot = leg + 1;
                // Front legs start at 0 and hind ones a quarter cycle later, and every second leg
                // in list order is shifted by a further half cycle.
                float phase = (_legFront[k] ? 0f : Mathf.PI / 2) + (k % 2) * Mathf.PI;
                float up, reach;
                // Hopping ignores the gait: airtime lifts the front legs and swings the hind ones
                // back, scaled by s.air.
                if (hop) { up = (_legFront[k] ? 0.35f : -0.5f) * s.air; reach = 0.55f * s.air; }
                else if (creep)
                {
                    up = 0.3f * move * Mathf.Sin(2f * gait + k * Mathf.PI * 0.7f)
                         + 0.05f * Mathf.Sin(3f * t + k);
                    // Reach is clamped at zero, so the foot extends only during part of each step.
                    reach = 0.25f * move * Mathf.Max(0f, Mathf.Sin(2f * gait + k * Mathf.PI * 0.7f + 1f));
                }
                else
                {
                    up = 0.42f * move * Mathf.Sin(gait + phase);
                    reach = 0.38f * move * Mathf.Max(0f, Mathf.Sin(gait + phase + 1.3f));
                }
                a[leg] = up;
                // The next bone counts as the foot only when it is parented to this leg; front
                // feet bend opposite to hind ones.
                if (foot < a.Length && _mesh.Rig.bones[foot].parent == leg)
                    a[foot] = _legFront[k] ? -reach : reach;
            }

            // A little breath and posture, switching off once it walks.
            float still = 1f - move;
            // With move at 1, still is 0 and the slow idle sway drops out, while excitement adds a
            // fast tremble either way.
            float sway = still * 0.13f * Mathf.Sin(0.55f * t) + 0.10f * s.excite * Mathf.Sin(9f * t);
            Set(a, _chest, 0.03f * move * Mathf.Sin(gait));
            Set(a, _hip, -0.03f * move * Mathf.Sin(gait));
            Set(a, _neck, 0.06f * move * Mathf.Sin(gait) + sway);
            Set(a, _head, 0.08f * move * Mathf.Sin(gait + 1f) + still * 0.06f * Mathf.Sin(0.9f * t + 1f));
            float whip = 3f + 6f * s.excite;
            Set(a, _tailA, 0.25f * Mathf.Sin(whip * t));
            Set(a, _tailB, 0.35f * Mathf.Sin(whip * t - 0.9f));

            float breath = 0.014f * Mathf.Sin(1.8f * t) * still;
            // The body dips twice per gait cycle, scaled by move; crawling doubles that rate and
            // deepens the dip to 2% of the height.
            float bob = -Mathf.Abs(Mathf.Sin(gait)) * _h * 0.015f * move;
            if (creep) bob = -Mathf.Abs(Mathf.Sin(2f * gait)) * _h * 0.02f * move;
            p.rootScale = new Vector2(1f + 0.12f * s.squash,
                                      1f + breath - 0.16f * s.squash + 0.06f * s.air);
            p.rootOffset = new Vector2(0, bob + PlantFeet(p.rootScale.y));
        }

        /// <summary>Squashing a body must not let it sink through the ground, so the
        /// whole figure rises to keep the sole where the rig says it stands.</summary>
        float PlantFeet(float scaleY)
        {
            // The root bone's head height serves as the sole; e.g. ground 500, sole 300 and scaleY
            // 0.9 give (500 − 300) × 0.1 = 20 px.
            float sole = _mesh.Rig.bones[0].head[1];
            return (_mesh.Rig.ground - sole) * (1f - scaleY);
        }
    }
}
