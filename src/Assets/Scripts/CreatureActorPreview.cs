/*
 * Shows one scanned creature on screen as an animated rig, without moving it around the tank. Init
 * builds the RigMesh and RigAnimator, Relayout sizes and places it from the main camera's
 * orthographic view, and a tween grows it in from zero. Each frame, Update feeds a MotionState to
 * the animator. Excitement decays toward a floor, and RunAway switches to an accelerating exit
 * from the home position. Update does nothing before Init; Relayout needs the mesh that Init
 * builds.
 */
using UnityEngine;

namespace AlsaTor
{
    /// <summary>Preview aktor hasil scan: rig yang sama dengan di akuarium, dianimasikan di posisi
    /// tetap di layar.</summary>
    public class CreatureActorPreview : MonoBehaviour
    {
        RigMesh _mesh;
        RigAnimator _anim;
        MotionState _s;
        SpeciesInfo _sp;
        /// <summary>
        /// True for motions that move along the ground; these actors are lowered by half their
        /// fitted size.
        /// </summary>
        bool _ground;
        float _excite;
        /// <summary>
        /// -1 means not running; RunAway sets 0 and Update adds elapsed seconds.
        /// </summary>
        float _run = -1;
        float _fitScale = 1;
        Vector3 _home;

        public void Init(RigData rig, Texture2D tex, CreatureInfo info, SpeciesInfo sp, bool portrait)
        {
            _sp = sp;
            // The species' motion takes precedence over the creature's own.
            string motion = sp?.motion ?? info.motion;
            _ground = motion == "walk" || motion == "hop" || motion == "crawl" || motion == "slither";
            _mesh = gameObject.AddComponent<RigMesh>();
            _mesh.Build(rig, tex, 1, _ground);
            _anim = new RigAnimator(_mesh, motion);
            _mesh.Renderer.sortingOrder = 2000;
            Relayout(portrait);
            // Starts fully excited; Update decays it.
            _excite = 1;
            // Muncul dengan membesar dari nol ke skala yang pas di layar.
            transform.localScale = Vector3.zero;
            float target = Scale();
            Tween.Run(0.8f, k =>
            {
                // The `this` check stops the tween from touching a destroyed component; facing
                // mirrors the x scale.
                if (this) transform.localScale = new Vector3(target * _mesh.Rig.facing, target, 1) * k;
            }, Ease.OutElastic, null, this);
        }

        float Scale() => _fitScale;

        /// <summary>Menghitung ulang skala dan posisi aktor sesuai orientasi layar.</summary>
        public void Relayout(bool portrait)
        {
            Camera cam = Camera.main;
            float height = cam.orthographicSize * 2f, width = height * cam.aspect;
            float corridor = portrait ? width * 0.85f : width * 0.5f;
            float space = portrait ? height * 0.32f : height * 0.6f;
            // The height floor of 1 avoids division by zero. Landscape, orthographicSize 5, aspect
            // 16/9: height 10, corridor 8.89, space 6; a 200×100 rig has ratio 2, so fit = min(6,
            // 4.44) = 4.44.
            float ratio = _mesh.Rig.bounds.w / Mathf.Max(1, _mesh.Rig.bounds.h);
            float fit = Mathf.Min(space, corridor / ratio);
            _fitScale = fit;
            Vector2 home = portrait ? new Vector2(0, height * 0.18f) : new Vector2(-width * 0.2f, -0.2f);
            _home = _ground ? new Vector3(home.x, home.y - fit / 2, 0) : new Vector3(home.x, home.y, 0);
            transform.position = _home;
            // Rescales only once visible, keeping the mirror sign; near zero the grow-in tween
            // owns the scale.
            if (transform.localScale.y > 0.01f)
                transform.localScale = new Vector3(fit * Mathf.Sign(transform.localScale.x), fit, 1);
        }

        public void Celebrate() => _excite = 1;
        public void RunAway() => _run = 0;

        void Update()
        {
            if (_mesh == null) return;
            float dt = Time.deltaTime;
            // Falls 0.5 per second down to 0.25, so it reaches the floor 1.5 s after Celebrate.
            _excite = Mathf.Max(0.25f, _excite - dt * 0.5f);
            _s.time = Time.time;
            _s.excite = _excite;
            _s.move = 0.55f;
            _s.gait += dt * 5;
            if (_run >= 0)
            {
                _run += dt;
                _s.move = 1;
                // Running doubles the gait rate to 10 per second.
                _s.gait += dt * 5;
                float dir = Mathf.Sign(transform.localScale.x) * _mesh.Rig.facing;
                // Horizontal offset 6·t²: 6 units after 1 s and 24 after 2 s. Non-ground actors
                // also rise 1.5 units per second.
                transform.position = _home + new Vector3(dir * _run * _run * 6, _ground ? 0 : _run * 1.5f, 0);
            }
            _anim.Update(_s);
        }
    }
}
