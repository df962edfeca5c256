/*
 * Plays one creature's arrival as its own scene object. A box drops in (in the aquarium theme it
 * swells in place), shakes, bursts open and throws the creature along a curve to its landing
 * point, then shrinks away. Play creates the object under the world and calls Begin, which fixes
 * the box spot, sprites and flight path. Update then steps Appear, Shake, Emerge and Vanish in
 * order, and Pop starts Emerge. Every phase change resets the shared timer _t, and Layout restacks
 * the box on each frame; OnDestroy puts back the camera and releases a creature still held.
 */
using UnityEngine;

namespace AlsaTor
{
    /// <summary>
    /// 動物出場演出 (撤退は<see cref="CreatureActor.Leave"/>)。
    /// チェストは地面・水そうはガラスの中。どちらも コトッ →（デコレーション）→ パッ
    /// と白煙をあげて生き物が飛び出し、タグが付いて普段の動きへ移る。
    /// 放物線＋タグの収まり具合だけ地上と海で違える。空の演出は持たない
    /// （上空には何も出せない前提）。
    /// </summary>
    public class EntranceShow : MonoBehaviour
    {
        World _w;
        CreatureActor _actor;

        SpriteRenderer _base, _lid, _rays;
        Phase _phase;
        /// <summary>
        /// Seconds since the current phase began; each phase change resets it to zero, so the time
        /// constants below act as phase durations.
        /// </summary>
        float _t;
        /// <summary>
        /// _tickTimer only serves as a once-flag for the landing puff in Appear (0 means not yet
        /// fired, -1 fired); _sparkTimer counts down to the next star during Shake.
        /// </summary>
        float _tickTimer, _sparkTimer;
        Vector2 _boxPos;            // 底の中心（水そうはガラスの内側の床）
        Vector2 _start, _apex, _land; // それぞれチェストの底
        /// <summary>
        /// Nominal box height in world units, 2.0 in the aquarium and 2.2 on land; the sprite
        /// heights, the mouth point and the star spread are all multiples of it.
        /// </summary>
        float _boxH;
        float _baseScale;
        Vector3 _lidVel;
        float _lidSpin;
        float _lidScale0;
        bool _aquarium;
        /// <summary>
        /// Set in Pop; every shake offset and every camera restore is measured from this position.
        /// </summary>
        Vector3 _camHome;
        float _shake;

        /// <summary>
        /// Each phase ends when _t divided by its constant reaches 1.
        /// </summary>
        const float AppearTime = 0.6f;
        const float ShakeTime = 0.85f;
        const float EmergeTime = 0.85f;
        const float VanishTime = 0.7f;
        static readonly Color[] Confetti =
        {
            Palette.Sun, Palette.Coral, Palette.Sky, Palette.Mint, Palette.Grape,
            Palette.Hex("#FF8FD8"), Palette.Hex("#FF9F1C"),
        };

        /// <summary>出場演出を世界の一要素として開始し、消えると自分で消える。</summary>
        public static EntranceShow Play(World w, CreatureActor actor)
        {
            // Parenting under the world ties the show's lifetime to it, and Relayout destroys it
            // as well because it carries no CreatureActor.
            var go = new GameObject("Entrance " + actor.Info.species);
            go.transform.SetParent(w.transform, false);
            var show = go.AddComponent<EntranceShow>();
            show.Begin(w, actor);
            return show;
        }

        void Begin(World w, CreatureActor actor)
        {
            _w = w;
            _actor = actor;
            _aquarium = w.Theme == "aquarium";
            _boxH = _aquarium ? 2.0f : 2.2f;

            Vector2 h = actor.Home;
            // The box sits partway toward the creature's home x, jittered by up to 1.5 and kept
            // inside the middle 55% of the width; e.g. home x 4 gives 1.8 ± 1.5, clamped to ±4.89
            // when HalfW is 8.89.
            float bx = Mathf.Clamp(h.x * 0.45f + Random.Range(-1.5f, 1.5f),
                                   -w.HalfW * 0.55f, w.HalfW * 0.55f);
            // This is the box bottom: 0.7 above the screen bottom in the aquarium (-4.3 with HalfH
            // 5), or 0.55 above the ground band's lower edge on land (-3.95).
            float by = _aquarium ? -w.HalfH + 0.7f : w.GroundBand.yMin + 0.55f;
            _boxPos = new Vector2(bx, by);

            // Sorting orders 2550, 2600 and 2610 put the rays behind the base and the lid in front
            // of it.
            _rays = Sprite("rays", 2550, _boxH * 3.2f);
            _base = Sprite(_aquarium ? "chest_base" : "gift_base", 2600, _boxH * 0.62f);
            _lid = Sprite(_aquarium ? "chest_lid" : "gift_lid", 2610,
                          _aquarium ? _boxH * 0.42f : _boxH * 0.6f);
            // Rest scales are kept so Layout can apply squash and shrink factors relative to them.
            _baseScale = _base.transform.localScale.x;
            _lidScale0 = _lid.transform.localScale.x;
            // The rays start fully transparent and fade in during Appear.
            _rays.color = new Color(1f, 1f, 1f, 0f);

            // 生き物は箱の口から飛び出す
            _start = _boxPos + Vector2.up * (_boxH * 0.55f);
            // 地上の生き物は箱のそばに着地し、そこを新しい家にする
            if (actor.IsGround && !_aquarium)
            {
                float side = Random.value < 0.5f ? -1 : 1;
                // If a three-unit jump to that side would come within 1 of the screen edge, the
                // creature lands on the other side.
                if (Mathf.Abs(bx + side * 3f) > w.HalfW - 1f) side = -side;
                // The landing point clears the box by 0.75 box heights plus about half the
                // creature's height; e.g. boxH 2.2 and VisualHeight 2 lands 2.75 from the box
                // centre, 0.15 below the box bottom.
                _land = new Vector2(bx + side * (_boxH * 0.75f + actor.VisualHeight * 0.55f),
                                    by - 0.15f);
                actor.MoveHome(_land);
                // The apex sits midway above the path, raised by 0.8 of the creature's height plus
                // 1.6, so taller creatures arc higher.
                _apex = Vector2.Lerp(_start, _land, 0.5f) +
                        Vector2.up * (actor.VisualHeight * 0.8f + 1.6f);
            }
            else
            {
                // Other creatures keep their home and land there; the apex leans 35% of the way
                // toward it and rises 1.2 above whichever is higher, mouth or home.
                _land = h;
                _apex = new Vector2(Mathf.Lerp(_start.x, h.x, 0.35f),
                                    Mathf.Max(_start.y, h.y) + 1.2f);
            }

            _phase = Phase.Appear;
            Sfx.BoxAppears(w.Theme);
            // The first pose matches Appear at time zero: the land box starts 7 units up because
            // OutBounce(0) is 0, and the aquarium box starts at a near-zero scale because zero is
            // avoided.
            Layout(_aquarium ? 0f : 7f, _aquarium ? 0.001f : 1f, 0f);
        }

        /// <summary>
        /// Creates a child sprite and scales it uniformly so its world height equals height,
        /// whatever the pixel size of the art.
        /// </summary>
        SpriteRenderer Sprite(string art, int order, float height)
        {
            var go = new GameObject(art);
            go.transform.SetParent(transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = Ui.Art(art);
            sr.sortingOrder = order;
            float k = height / sr.sprite.bounds.size.y;
            go.transform.localScale = new Vector3(k, k, 1f);
            return sr;
        }

        /// <summary>箱が落ちてきて弾むときの緩急。</summary>
        static float OutBounce(float t)
        {
            // A piecewise curve from 0 to 1: a parabola up to the first touch at t = 4/11, then
            // three ever smaller rebounds whose low points are 0.75, 0.9375 and 0.984375. For t =
            // 0.5: u ≈ -0.045, 7.5625·u² + 0.75 ≈ 0.766, so Appear lifts the box (1 − 0.766)·7 ≈
            // 1.64.
            if (t < 4f / 11f) return 7.5625f * t * t;
            if (t < 8f / 11f) { float u = t - 6f / 11f; return 7.5625f * u * u + 0.75f; }
            if (t < 10f / 11f) { float u = t - 9f / 11f; return 7.5625f * u * u + 0.9375f; }
            { float u = t - 21f / 22f; return 7.5625f * u * u + 0.984375f; }
        }

        /// <summary>土台とふたの位置を整える（底の中心から上へ積む）。</summary>
        void Layout(float yOff, float scale = 1f, float rot = 0f)
        {
            // c is the bottom centre of the box; base and lid are stacked along the rotated up
            // vector, so tilting pivots around that bottom point.
            var c = (Vector3)(_boxPos + Vector2.up * yOff);
            var q = Quaternion.Euler(0f, 0f, rot);
            var up = q * Vector3.up;

            // scale multiplies the rest scales, so 1 is normal size and the Shake squash or Vanish
            // shrink act on top of it.
            float kb = _baseScale * scale;
            float baseH = _base.sprite.bounds.size.y * kb;
            _base.transform.localScale = new Vector3(kb, kb, 1f);
            _base.transform.rotation = q;
            _base.transform.position = c + up * (baseH * 0.5f);

            // ふたが飛ぶまでは土台の上に載せておく
            if (_phase <= Phase.Shake)
            {
                // The test depends on the declaration order of Phase; from Emerge on, MoveLid
                // alone moves the lid.
                float kl = _lidScale0 * scale;
                float lidH = _lid.sprite.bounds.size.y * kl;
                _lid.transform.localScale = new Vector3(kl, kl, 1f);
                _lid.transform.rotation = q;
                _lid.transform.position =
                    c + up * (baseH + lidH * (_aquarium ? 0.38f : 0.42f));
            }

            // The rays follow the base height but use world up, so they do not tilt with the box.
            _rays.transform.position = c + Vector3.up * (baseH * 0.6f);
        }

        void Update()
        {
            // Unity's null test also catches a destroyed creature or world; the show then removes
            // itself and OnDestroy does the cleanup.
            if (!_actor || !_w) { Destroy(gameObject); return; }
            float dt = Time.deltaTime;
            _t += dt;
            // The rays turn at 40 degrees per second in every phase.
            _rays.transform.Rotate(0f, 0f, -40f * dt);
            if (_shake > 0f) ShakeCamera(dt);

            switch (_phase)
            {
                case Phase.Appear:
                    float a = Mathf.Clamp01(_t / AppearTime);
                    if (_aquarium)
                    {
                        // ガラスの中に現れるものなので飛んでこない。泡とともに膨らんで広がる
                        // （スケール 0 は避ける）
                        Layout(0f, Mathf.Max(0.001f, Ease.OutBack(a)), 0f);
                        // _t is under 1.5 frame times roughly only on the phase's first frame, so
                        // the bubble burst fires once.
                        if (_t < dt * 1.5f)
                            _w.Burst("bubble", _boxPos, 10, 0.3f, Color.white, 2700, 2.5f, -2f, 1.4f);
                    }
                    else
                    {
                        Layout((1f - OutBounce(a)) * 7f);    // 落ちてきてつぶれる
                        // 0.36 is just before the curve's first touchdown at 4/11, where OutBounce
                        // is already about 0.98; setting _tickTimer to -1 stops repeats.
                        if (a > 0.36f && _tickTimer >= 0f)
                        {
                            _w.Burst("poof", _boxPos, 8, 0.5f, Color.white, 2700, 1.6f, 0f, 0.7f);
                            _tickTimer = -1f;
                        }
                    }
                    // Rays fade up to 0.9 alpha and grow to the size they were created at.
                    _rays.color = new Color(1f, 1f, 1f, 0.9f * a);
                    _rays.transform.localScale =
                        Vector3.one * (RaysScale() * Mathf.Max(0.001f, Ease.OutCubic(a)));
                    if (a >= 1f)
                    {
                        _phase = Phase.Shake; _t = 0f; _tickTimer = 0f;
                        Sfx.DrumRoll();
                    }
                    break;

                case Phase.Shake:
                {
                    float k = Mathf.Clamp01(_t / ShakeTime);
                    // The tilt swings quickly while its amplitude grows from 3 to 12 degrees; the
                    // squash and the small hop also scale with k, so the rattle builds up from
                    // rest.
                    float rot = Mathf.Sin(_t * 42f) * (3f + 9f * k);
                    float sq = 1f + 0.06f * Mathf.Sin(_t * 30f) * k;
                    Layout(Mathf.Abs(Mathf.Sin(_t * 21f)) * 0.08f * k, sq, rot);
                    _sparkTimer -= dt;
                    if (_sparkTimer <= 0f)
                    {
                        // One star every 0.07 s, roughly a dozen over the phase, spread across
                        // twice the box height and above the box.
                        _sparkTimer = 0.07f;
                        var sp = _boxPos + new Vector2(Random.Range(-1f, 1f) * _boxH,
                                                       Random.Range(0.2f, 1.6f) * _boxH);
                        _w.Emit("star", sp, Vector2.up * 0.5f, Random.Range(0.15f, 0.3f),
                                0.6f, Confetti[Random.Range(0, Confetti.Length)],
                                2700, spin: Random.Range(-3f, 3f));
                    }
                    // Pop switches the phase to Emerge, so it runs only once.
                    if (k >= 1f) Pop();
                    break;
                }

                case Phase.Emerge:
                {
                    float k = Mathf.Clamp01(_t / EmergeTime);
                    float e = Ease.OutCubic(k);
                    // Three nested Lerps evaluate a quadratic Bézier from mouth through apex to
                    // landing at the eased time e, so the creature leaves fast and settles in.
                    var a1 = Vector2.Lerp(_start, _apex, e);
                    var a2 = Vector2.Lerp(_apex, _land, e);
                    var at = Vector2.Lerp(a1, a2, e);
                    // 出てきた瞬間にほんの少し膨らむ
                    float s = Mathf.LerpUnclamped(0.15f, 1f, Ease.OutBack(Mathf.Clamp01(k * 1.4f)));
                    // One full sine tilt with a peak of 14 that fades out linearly, so it is zero
                    // at both ends.
                    float sq = Mathf.Sin(k * Mathf.PI * 2f) * 14f * (1f - k);
                    _actor.HoldAt(at, s, sq);

                    MoveLid(dt);
                    // The box keeps a fading squash and wobble after the burst.
                    Layout(0f, 1f + 0.08f * (1f - k), Mathf.Sin(_t * 18f) * 4f * (1f - k));
                    if (Random.value < 0.35f)
                        _w.Emit("sparkle", at + Random.insideUnitCircle * 0.4f,
                                Random.insideUnitCircle, 0.2f, 0.5f, Palette.Sun,
                                2700, 0f, 0f, 0f);
                    if (k >= 1f)
                    {
                        // The hold ends at _land, where the creature takes up its normal movement.
                        _actor.ReleaseHold(_land);
                        _phase = Phase.Vanish; _t = 0f;
                    }
                    break;
                }

                case Phase.Vanish:
                {
                    float k = Mathf.Clamp01(_t / VanishTime);
                    MoveLid(dt);
                    // 箱は縮んで消え、飛んだふたはうすれていく
                    float s = 1f - Ease.OutCubic(k);
                    Layout(0f, Mathf.Max(0.001f, s), 0f);
                    _rays.color = new Color(1f, 1f, 1f, 0.9f * (1f - k));
                    // Lid alpha falls by 2 per second, so a fully opaque lid is gone within 0.5 s.
                    var c = _lid.color; c.a = Mathf.Max(0f, c.a - dt * 2f);
                    _lid.color = c;
                    if (k >= 1f)
                    {
                        // The camera is put back where Pop recorded it before the show removes
                        // itself.
                        if (_w && _w.Cam) _w.Cam.transform.position = _camHome;
                        Destroy(gameObject);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// This gives the same height the rays were created at, so Appear grows them up to that
        /// size.
        /// </summary>
        float RaysScale() => (_boxH * 3.2f) / _rays.sprite.bounds.size.y;

        /// <summary>
        /// Moves on to Emerge and launches every burst from the box mouth _start.
        /// </summary>
        void Pop()
        {
            _phase = Phase.Emerge;
            _t = 0f;
            Sfx.Celebrate(_w.Theme);

            var c = _start;
            // The lid flies up at 7.5 with a small sideways drift and spins up to 540 degrees per
            // second either way; MoveLid moves it from here on.
            _lidVel = new Vector3(Random.Range(-1.5f, 1.5f), 7.5f, 0f);
            _lidSpin = Random.Range(-540f, 540f);

            // 紙吹雪は箱の口から間欠泉のように噴き出して落ちる
            for (int i = 0; i < 46; i++)
            {
                // Each of the 46 pieces leaves within 35 degrees of straight up at speed 5 to 10,
                // with colours cycling through the palette; half gravity in the aquarium keeps
                // them floating longer.
                float ang = Random.Range(55f, 125f) * Mathf.Deg2Rad;
                var v = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * Random.Range(5f, 10f);
                _w.Emit("confetti", c, v, Random.Range(0.12f, 0.22f), Random.Range(1.6f, 2.4f),
                        Confetti[i % Confetti.Length], 2800,
                        _aquarium ? 3.5f : 7f, 0f, Random.Range(-12f, 12f));
            }
            _w.Burst("star", c, 12, 0.35f, Palette.Sun, 2800, 6f, 2f, 1.2f);
            if (_aquarium)
                _w.Burst("bubble", c, 22, 0.35f, Color.white, 2800, 5f, -3f, 1.8f);
            else
                _w.Burst("poof", c, 10, 0.7f, Color.white, 2590, 2.5f, 0f, 0.8f);

            // 箱がはじけると画面が軽くゆれる
            _shake = 0.35f;
            // Recorded before the next Update's first ShakeCamera call, so the shake jitters
            // around the camera's current spot.
            if (_w.Cam) _camHome = _w.Cam.transform.position;

            // 出場を知らせる
            _w.Announce(_actor);
        }

        void MoveLid(float dt)
        {
            // A simple Euler step with gravity 14; starting at 7.5 upward, the lid peaks after
            // about 0.54 s.
            _lidVel.y -= 14f * dt;
            _lid.transform.position += _lidVel * dt;
            _lid.transform.Rotate(0f, 0f, _lidSpin * dt);
        }

        // 出場の一拍 — カメラを少しだけゆらす
        void ShakeCamera(float dt)
        {
            if (!_w || !_w.Cam) return;
            _shake -= dt;
            // Jitter range is a quarter of the remaining shake time: 0.0875 right after Pop,
            // falling to zero at 0.35 s, when the camera is put back exactly.
            float a = Mathf.Max(0f, _shake) * 0.25f;
            _w.Cam.transform.position = _camHome +
                new Vector3(Random.Range(-a, a), Random.Range(-a, a), 0f);
            if (_shake <= 0f) _w.Cam.transform.position = _camHome;
        }

        void OnDestroy()
        {
            // A show destroyed in mid-shake still puts the camera back.
            if (_shake > 0f && _w && _w.Cam) _w.Cam.transform.position = _camHome;
            if (_w == null || _w.Dying) return;  // 世界ごと片付けるときは生き物に触れない
            // A show destroyed during Emerge would otherwise leave the creature held, so it is
            // released at the landing point.
            if (_actor && _actor.Held) _actor.ReleaseHold(_land);
        }

        /// <summary>
        /// Order matters: Layout compares phases with &lt;=.
        /// </summary>
        enum Phase { Appear, Shake, Emerge, Vanish }
    }
}
