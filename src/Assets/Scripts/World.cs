/*
 * Shared base for themed scenes. It sets up an orthographic camera, derives layout rects from the
 * screen shape, and owns the creature list, a pooled particle system and a queue of arrivals
 * played one EntranceShow at a time. Each frame Update checks for an aspect change, steps
 * particles, starts the next entrance and routes taps to the topmost creature; LateUpdate then
 * stacks creature tags so they don't overlap. Subclasses supply Theme, BuildEnvironment and
 * BaseHeight, and Build must run before anything reads Cam or HalfW.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace AlsaTor
{
    /// <summary>
    /// 世界（背景・生き物・パーティクル・出場の順番待ち・タップ）の共通実装。
    /// テーマごとに違うのは環境の作り方だけ。
    ///
    /// カメラは正射影で縦の半分を 5 に固定し、横は画面比で決める。
    /// </summary>
    public abstract class World : MonoBehaviour
    {
        public Camera Cam { get; private set; }
        public float HalfW { get; private set; }   // カメラ縦の半分は固定、横は画面比で決まる
        public float HalfH { get; private set; }
        public RectTransform LabelLayer { get; set; }
        public bool Dying { get; set; }

        public readonly List<CreatureActor> Actors = new List<CreatureActor>();   // 世界にいる生き物
        readonly List<Particle> _particles = new List<Particle>();
        readonly Stack<SpriteRenderer> _pool = new Stack<SpriteRenderer>();
        /// <summary>
        /// Scratch lists reused by LateUpdate on each frame so no new lists are allocated.
        /// </summary>
        readonly List<Rect> _placed = new List<Rect>();
        readonly List<CreatureActor> _tagged = new List<CreatureActor>();
        Transform _fx;
        float _aspect;

        /// <summary>
        /// When set, a tapped creature is passed here instead of having its own Tap called.
        /// </summary>
        public System.Action<CreatureActor> OnDeleteTap;
        public event Action<CreatureActor> Announced;
        float _nextEntrance;                       // 次の出場を始めてよい時刻
        readonly Queue<CreatureActor> _entrances = new Queue<CreatureActor>();
        /// <summary>
        /// _show is the running entrance; _showRunning records that one was started, so
        /// RunEntrances can notice that the show has removed itself and start the gap.
        /// </summary>
        EntranceShow _show;
        const float EntranceGap = 0.6f;            // 間を少し置いて続けて出る
        bool _showRunning;

        /// <summary>
        /// Sorts by wanted y ascending, so lower tags claim space first and higher ones get pushed
        /// further up.
        /// </summary>
        static readonly Comparison<CreatureActor> ByTagY =
            (a, b) => a.TagWant.y.CompareTo(b.TagWant.y);

        protected World() { }

        public abstract string Theme { get; }
        protected abstract void BuildEnvironment();
        public abstract float BaseHeight(CreatureInfo info);

        /// <summary>
        /// Must run once before use: it fixes half height at 5, places the camera at z -10 and
        /// builds the scenery.
        /// </summary>
        public virtual void Build(Camera cam)
        {
            Cam = cam;
            Cam.orthographic = true;
            Cam.orthographicSize = 5f;
            Cam.transform.position = new Vector3(0f, 0f, -10f);
            _aspect = Cam.aspect;
            HalfH = 5f;
            // HalfW is 5 times the aspect but never below 6 (aspect 1.2); e.g. 16:9 gives 8.89,
            // while a portrait screen still gets 6.
            HalfW = 5f * Mathf.Max(1.2f, Cam.aspect);

            // FX parents the pooled particles; Relayout spares it.
            _fx = new GameObject("FX").transform;
            _fx.SetParent(transform, false);
            BuildEnvironment();
        }

        /// <summary>生き物の最大幅。大きさの平方根に比例し、画面の幅に収める。</summary>
        public virtual float MaxWidth(CreatureInfo info) =>
            Mathf.Clamp(3.6f * Mathf.Sqrt(Mathf.Max(0.3f, info.size)), 2.2f, HalfW * 0.75f);

        // ---------- レイアウト ----------

        /// <summary>中に入れるものを置ける矩形（ワールド座標）</summary>
        public Rect SwimRect => new Rect(-HalfW + 0.8f, -HalfH + 2.2f,
                                         HalfW * 2f - 1.6f, HalfH * 2f - 3.2f);
        /// <summary>床のすぐ上の横長の帯</summary>
        public Rect FloorBand => new Rect(-HalfW + 1f, -HalfH + 0.35f, HalfW * 2f - 2f, 1f);
        /// <summary>地上の生き物が立つ帯</summary>
        public Rect GroundBand => new Rect(-HalfW + 0.8f, -HalfH + 0.5f, HalfW * 2f - 1.6f, 3.4f);
        /// <summary>空を飛ぶものの矩形（画面の上半分）</summary>
        public Rect SkyRect => new Rect(-HalfW + 1f, 0.6f, HalfW * 2f - 2f, HalfH - 1.6f);

        // ---------- 毎フレーム ----------

        protected virtual void Update()
        {
            // An aspect change beyond 0.01 rebuilds the scenery for the new width and leaves the
            // creatures in place.
            if (Cam != null && Mathf.Abs(Cam.aspect - _aspect) > 0.01f) Relayout();
            UpdateParticles(Time.deltaTime);
            RunEntrances();
            HandleTaps();
        }

        // タグが重ならないよう、重なる分だけずらして並べる
        void LateUpdate()
        {
            // Both lists are reused; only creatures that have a tag take part.
            _placed.Clear();
            _tagged.Clear();
            for (int i = 0; i < Actors.Count; i++)
                if (Actors[i] != null && Actors[i].Tag != null) _tagged.Add(Actors[i]);
            if (_tagged.Count == 0) return;

            _tagged.Sort(ByTagY);
            foreach (var actor in _tagged)
            {
                Vector2 size = actor.Tag.rect.size;
                // The candidate's bottom edge starts at the wanted y, centred on the wanted x.
                var r = new Rect(actor.TagWant.x - size.x / 2f, actor.TagWant.y, size.x, size.y);
                for (int tries = 0; tries < 12; tries++)
                {
                    // Each try pads the candidate by 6 on every side and, at the first overlap,
                    // moves it to 8 above that tag's top; 8 exceeds the padding, so the same tag
                    // can't be hit again. Two tags of height 30 both wanting y 100 end up at 100
                    // and 138. After 12 tries the last position is kept even if it still overlaps.
                    var padded = new Rect(r.x - 6f, r.y - 6f, r.width + 12f, r.height + 12f);
                    int hit = -1;
                    for (int j = 0; j < _placed.Count; j++)
                        if (_placed[j].Overlaps(padded)) { hit = j; break; }
                    if (hit < 0) break;
                    r.y = _placed[hit].yMax + 8f;
                }
                _placed.Add(r);
                // Each frame moves the tag dt×10 of the way to its slot, or all the way if a frame
                // takes over 0.1 s, so reshuffles glide.
                var want = new Vector2(r.x + r.width / 2f, r.y);
                actor.Tag.anchoredPosition = Vector2.Lerp(actor.Tag.anchoredPosition, want,
                                                          Mathf.Min(1f, Time.deltaTime * 10f));
            }
        }

        /// <summary>画面比が変わったら生き物以外を作り直す。</summary>
        void Relayout()
        {
            // Only HalfW changes; HalfH stays 5. Every child without a CreatureActor except FX is
            // destroyed, a running EntranceShow included. Destroy takes effect at frame end, so
            // the new scenery briefly coexists with the old.
            _aspect = Cam.aspect;
            HalfW = 5f * Mathf.Max(1.2f, Cam.aspect);
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                var child = transform.GetChild(i);
                if (child.GetComponent<CreatureActor>() == null && child != _fx)
                    Destroy(child.gameObject);
            }
            BuildEnvironment();
        }

        void HandleTaps()
        {
            bool tapped = false;
            Vector2 screen = default;
            // Only the first touch counts, and only on the frame it begins; the mouse is read only
            // when no finger is down. Presses over UI are ignored, and with no EventSystem every
            // press counts.
            if (Input.touchCount > 0)
            {
                var touch = Input.GetTouch(0);
                if (touch.phase == TouchPhase.Began &&
                    (!EventSystem.current || !EventSystem.current.IsPointerOverGameObject(touch.fingerId)))
                {
                    tapped = true;
                    screen = touch.position;
                }
            }
            else if (Input.GetMouseButtonDown(0))
            {
                if (!EventSystem.current || !EventSystem.current.IsPointerOverGameObject())
                {
                    tapped = true;
                    screen = Input.mousePosition;
                }
            }
            if (!tapped || Cam == null) return;

            Vector2 p = Cam.ScreenToWorldPoint(screen);
            CreatureActor hit = null;
            // Among the creatures containing the point, the highest sorting order wins; on a tie
            // the earlier one in Actors is kept.
            int best = int.MinValue;
            foreach (var actor in Actors)
            {
                if (actor == null || !actor.Contains(p)) continue;
                int order = actor.Mesh.Renderer.sortingOrder;
                if (order > best) { best = order; hit = actor; }
            }
            if (hit != null)
            {
                if (OnDeleteTap != null) { OnDeleteTap(hit); return; }
                hit.Tap();
                return;
            }
            // A tap that hits no creature goes to OnTapEmpty, which does nothing by default.
            OnTapEmpty(p);
        }

        protected virtual void OnTapEmpty(Vector2 p) { }

        // ---------- 生き物 ----------

        public CreatureActor AddCreature(CreatureInfo info, RigData rig, Texture2D tex, bool arriving)
        {
            var go = new GameObject("Creature " + info.species + " " + info.id,
                                    typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(transform, false);
            var actor = go.AddComponent<CreatureActor>();
            // If Init throws, the half-built object is destroyed and null is returned, so callers
            // must check; the creature is then neither listed nor queued.
            try
            {
                actor.Init(this, info, rig, tex, arriving);
            }
            catch (Exception e)
            {
                Debug.LogWarning("creature " + info.id + " could not be built: " + e.Message);
                Destroy(go);
                return null;
            }
            Actors.Add(actor);
            // Arriving creatures wait in the entrance queue; the others appear at once.
            if (arriving) _entrances.Enqueue(actor);
            return actor;
        }

        public void Announce(CreatureActor a) => Announced?.Invoke(a);

        /// <summary>出場は一度に一つずつ、少し間を置いて順に行う。</summary>
        void RunEntrances()
        {
            // _show reads as null through Unity's destroyed check once the show has removed
            // itself.
            if (_show != null) return;
            // On the first frame after a show ends, the next one is held back by EntranceGap, 0.6
            // s.
            if (_showRunning)
            {
                _showRunning = false;
                _nextEntrance = Time.time + EntranceGap;
            }
            while (_entrances.Count > 0 && _entrances.Peek() == null) _entrances.Dequeue();
            // Creatures destroyed while waiting have just been dropped from the head of the queue;
            // while Dying, no new show starts.
            if (_entrances.Count == 0 || Time.time < _nextEntrance || Dying) return;
            _show = EntranceShow.Play(this, _entrances.Dequeue());
            _showRunning = true;
        }

        /// <summary>
        /// Returns the first living creature with that id, or null.
        /// </summary>
        public CreatureActor Find(string id) =>
            Actors.Find(a => a != null && a.Info.id == id);

        public void RemoveCreature(string id, bool animate = true)
        {
            var actor = Find(id);
            if (actor == null) return;
            // It leaves Actors first, so taps and tag layout ignore it at once; without animation
            // it is destroyed, and its queued entrance, if any, is skipped as null.
            Actors.Remove(actor);
            if (animate) { actor.Leave(); return; }
            Destroy(actor.gameObject);
        }

        // ---------- 描画補助 ----------

        protected SpriteRenderer Prop(string art, Vector2 pos, float height, int order,
                                      Transform parent = null, Color? tint = null)
        {
            // Places a sprite at pos, scaled uniformly to height; with no parent it sits under the
            // world, where Relayout clears it.
            var go = new GameObject(art);
            go.transform.SetParent(parent ?? transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = Ui.Art(art);
            sr.sortingOrder = order;
            if (tint != null) sr.color = tint.Value;
            float k = height / sr.sprite.bounds.size.y;
            go.transform.localScale = new Vector3(k, k, 1f);
            go.transform.position = new Vector3(pos.x, pos.y, 0f);
            return sr;
        }

        protected SpriteRenderer Cover(string art, Rect r, int order)
        {
            // Scales each axis separately so the sprite fills r exactly.
            var go = new GameObject(art);
            go.transform.SetParent(transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = Ui.Art(art);
            sr.sortingOrder = order;
            var sz = sr.sprite.bounds.size;
            go.transform.localScale = new Vector3(r.width / sz.x, r.height / sz.y, 1f);
            go.transform.position = new Vector3(r.center.x, r.center.y, 0f);
            return sr;
        }

        /// <summary>1つのメッシュで頂点単位にゆれる飾り</summary>
        protected SwayMesh Sway(string art, Vector2 pos, float height, int order,
                                float amount, float speed, Color? tint = null)
        {
            // Loads the texture straight from Resources under Art/, not through Ui.Art.
            var go = new GameObject("sway " + art, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(transform, false);
            go.transform.position = new Vector3(pos.x, pos.y, 0f);
            var sway = go.AddComponent<SwayMesh>();
            sway.Init(Resources.Load<Texture2D>("Art/" + art), height, amount, speed, order, tint ?? Color.white);
            return sway;
        }

        // ---------- パーティクル（プールして使い回し） ----------

        class Particle
        {
            /// <summary>
            /// life and age are in seconds, size holds the scale factor applied, and fadeIn is the
            /// fade-in time.
            /// </summary>
            public SpriteRenderer sr;
            public Vector2 vel;
            public float life, age, size, spin, wobble, gravity, fadeIn;
        }

        public void Emit(string art, Vector2 pos, Vector2 vel, float size, float life,
                         Color tint, int order,
                         float gravity = 0f, float wobble = 0f, float spin = 0f)
        {
            SpriteRenderer sr = _pool.Count > 0 ? _pool.Pop() : null;
            if (sr == null)
            {
                var go = new GameObject("p");
                go.transform.SetParent(_fx, false);
                sr = go.AddComponent<SpriteRenderer>();
            }
            sr.gameObject.SetActive(true);
            sr.sprite = Ui.Art(art);
            sr.color = tint;
            sr.sortingOrder = order;
            sr.transform.position = new Vector3(pos.x, pos.y, 0f);
            sr.transform.rotation = Quaternion.identity;
            // The scale makes the sprite size world units tall; the 0.01 floor avoids dividing by
            // a zero-height sprite.
            float k = size / Mathf.Max(0.01f, sr.sprite.bounds.size.y);
            sr.transform.localScale = new Vector3(k, k, 1f);
            _particles.Add(new Particle
            {
                sr = sr, vel = vel, life = life, size = k,
                gravity = gravity, wobble = wobble, spin = spin, fadeIn = 0.15f,
            });
        }

        public void Burst(string art, Vector2 pos, int count, float size, Color tint, int order,
                          float speed = 2f, float gravity = 0f, float life = 0.9f)
        {
            for (int i = 0; i < count; i++)
            {
                // Each particle gets a random direction, 40–100% of speed, 60–120% of size,
                // 70–120% of life and a spin within ±4, with no wobble.
                float ang = UnityEngine.Random.value * Mathf.PI * 2f;
                var v = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang))
                        * speed * UnityEngine.Random.Range(0.4f, 1f);
                Emit(art, pos, v, size * UnityEngine.Random.Range(0.6f, 1.2f),
                     life * UnityEngine.Random.Range(0.7f, 1.2f), tint, order, gravity,
                     0f, UnityEngine.Random.Range(-4f, 4f));
            }
        }

        void UpdateParticles(float dt)
        {
            // The loop runs backward so RemoveAt doesn't skip entries.
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.age += dt;
                // Expired particles, and ones whose renderer was destroyed, leave the list; live
                // renderers are hidden and returned to the pool.
                if (p.age >= p.life || p.sr == null)
                {
                    if (p.sr != null) { p.sr.gameObject.SetActive(false); _pool.Push(p.sr); }
                    _particles.RemoveAt(i);
                    continue;
                }
                // Positive gravity pulls down and negative makes a particle rise, as the bubble
                // bursts use; velocity then loses 0.8×dt of itself each frame.
                p.vel.y -= p.gravity * dt;
                p.vel *= (1f - 0.8f * dt);
                var pos = (Vector2)p.sr.transform.position + p.vel * dt;
                // The x sway's phase is offset by the list index so neighbouring particles differ.
                if (p.wobble > 0f) pos.x += Mathf.Sin(p.age * 5f + i) * p.wobble * dt;
                p.sr.transform.position = pos;
                // spin is taken as radians per second; 57 is close to degrees per radian.
                if (p.spin != 0f) p.sr.transform.Rotate(0f, 0f, p.spin * 57f * dt);
                float k = p.age / p.life;
                var c = p.sr.color;
                // Alpha ramps in over fadeIn and then falls as 1 − k², replacing the tint's own
                // alpha: with life 1, age 0.075 gives about 0.5 and age 0.5 gives 0.75.
                c.a = Mathf.Min(1f, p.age / p.fadeIn) * (1f - k * k);
                p.sr.color = c;
            }
        }
    }
}
