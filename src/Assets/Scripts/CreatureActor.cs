/*
 * Runs one creature on screen. Init sizes the rig mesh, picks a movement region from the world
 * theme and motion type, and chooses a start point and a first target. Each frame, Update decays
 * excitement and squash, then either keeps the creature held or runs Think, which steers velocity,
 * hops and pushes apart from nearby actors. Apply then turns the logical position into transform,
 * sorting order, facing, tilt and tint, and passes MotionState to RigAnimator. Taps and releases
 * spawn particle bursts and a name tag on the world's label layer; Leave shrinks the creature away
 * and destroys it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace AlsaTor {
  public class CreatureActor : MonoBehaviour {
    World _w; RigAnimator _anim; MotionState _state;
    public CreatureInfo Info { get; private set; }
    public RigMesh Mesh { get; private set; }
    string _motion;
    Vector2 _pos, _vel, _target;
    /// <summary>
    /// _dir is the logical facing (±1) and _visualDir eases toward it; _retarget and _idle are
    /// countdowns in seconds.
    /// </summary>
    float _speed, _height, _dir = 1, _visualDir = 1, _timeOffset, _retarget, _idle;
    /// <summary>
    /// _hopT is hop progress from 0 to 1, or -1 when not hopping; _hopY is the peak lift of the
    /// current hop.
    /// </summary>
    bool _ground; float _hopT = -1, _hopFrom, _hopTo, _hopY, _depthScale = 1;
    float _spawnT; Vector2 _dropFrom;
    float _excite; bool _leaving;
    RectTransform _tag; float _tagUntil; int _orderBias;
    /// <summary>
    /// While _held is set, Apply uses these values in place of the simulated position, scale and
    /// tilt.
    /// </summary>
    bool _held; Vector2 _heldPos; float _heldScale, _heldTilt;
    Canvas _canvas; bool _tagPlaced;

    public void Init(World w, CreatureInfo info, RigData rig, Texture2D tex, bool arriving) {
      _w = w; Info = info; _motion = string.IsNullOrEmpty(info.motion) ? "walk" : info.motion;
      _ground = _motion == "walk" || _motion == "hop" || _motion == "crawl" || _motion == "slither";
      _height = w.BaseHeight(info);
      // Caps the height so the width stays within MaxWidth. For example, rig bounds of 200×100
      // give a ratio of 2, so with MaxWidth 3 the height becomes at most 1.5. Max(1, h) guards
      // against a zero-height rig.
      var ratio = rig.bounds.w / Mathf.Max(1, rig.bounds.h);
      _height = Mathf.Min(_height, w.MaxWidth(info) / ratio);
      Mesh = Ui.GetOrAdd<RigMesh>(gameObject);
      Mesh.Build(rig, tex, _height, _ground);
      _anim = new RigAnimator(Mesh, _motion);
      _timeOffset = UnityEngine.Random.value * 100;
      // Gives a value from 0 to 6 that spreads otherwise equal sorting orders.
      _orderBias = Mathf.Abs(info.id.GetHashCode()) % 7;
      // With speed 1 and size 1 this gives (0.55+0.55)·1 = 1.1; size 4 doubles it to 2.2. Speed is
      // clamped to 0.2–2 and size is floored at 0.5.
      _speed = (0.55f + 0.55f * Mathf.Clamp(info.speed, 0.2f, 2f)) * Mathf.Sqrt(Mathf.Max(0.5f, info.size));
      _pos = StartPoint(); _target = PickTarget();
      _dir = UnityEngine.Random.value < 0.5f ? -1 : 1; _visualDir = _dir;
      _spawnT = 1;
      // An arriving creature starts held at scale 0, so it stays invisible until HoldAt gives it a
      // scale. Apply(0) places it in the same call.
      if (arriving) { _held = true; _heldScale = 0; _heldPos = _pos; }
      Apply(0);
    }

    public bool Held => _held;
    public bool IsGround => _ground;
    public bool IsFlyer => _motion == "fly" || _motion == "flutter";
    public Vector2 Home => _pos;
    public float VisualHeight => _height * _depthScale;
    public void MoveHome(Vector2 home) { _pos = home; }
    public void HoldAt(Vector2 pos, float scale, float tilt = 0) {
      _heldPos = pos; _heldScale = scale; _heldTilt = tilt; _excite = 1;
    }
    public void ReleaseHold(Vector2 home) {
      // Ground creatures pause for 0.6 s before moving again.
      _held = false; _pos = home; _target = PickTarget(); _idle = _ground ? 0.6f : 0;
      OnLanded(); ShowTag(9);
    }

    Vector2 StartPoint() {
      var r = Region();
      return new Vector2(UnityEngine.Random.Range(r.xMin, r.xMax), UnityEngine.Random.Range(r.yMin, r.yMax));
    }
    Rect Region() {
      // Aquarium crawlers use the floor band and other aquarium creatures the swim area; elsewhere
      // flyers use the sky and everything else the ground band.
      if (_w.Theme == "aquarium") return _motion == "crawl" ? _w.FloorBand : _w.SwimRect;
      if (_motion == "fly" || _motion == "flutter") return _w.SkyRect;
      return _w.GroundBand;
    }
    Vector2 PickTarget() {
      var r = Region();
      // Targets keep any x in the region but move y by at most ±0.7 for ground creatures and ±2.5
      // for others, clamped to the region.
      if (_ground) return new Vector2(UnityEngine.Random.Range(r.xMin, r.xMax),
        Mathf.Clamp(_pos.y + UnityEngine.Random.Range(-0.7f, 0.7f), r.yMin, r.yMax));
      return new Vector2(UnityEngine.Random.Range(r.xMin, r.xMax),
        Mathf.Clamp(_pos.y + UnityEngine.Random.Range(-2.5f, 2.5f), r.yMin, r.yMax));
    }

    public bool Contains(Vector2 p) {
      if (Mesh == null || Mesh.Renderer == null) return false;
      // Expand grows the box by 0.2 in total (0.1 per side) and by 10 in z. The point is then
      // tested at the box's own z, so depth never makes a hit fail.
      var b = Mesh.Renderer.bounds; b.Expand(new Vector3(0.2f, 0.2f, 10));
      return b.Contains(new Vector3(p.x, p.y, b.center.z));
    }

    public void Tap() {
      _excite = 1; Sfx.Tap(_w.Theme); ShowTag(4);
      var p = Mesh.Renderer.bounds.center;
      if (_w.Theme == "aquarium") _w.Burst("bubble", p, 8, .35f, Color.white, 3000, 2.5f, -1.5f, 1.4f);
      else _w.Burst("sparkle", p, 10, .35f, Palette.Sun, 3000, 3f, 0, .8f);
      // Only a grounded creature that isn't already hopping does a small 0.3-unit hop forward at
      // 1.6× the usual height.
      if (_ground && _hopT < 0) StartHop(_pos.x + _dir * .3f, 1.6f);
    }

    public void Leave() {
      _leaving = true; HideTag();
      var p = (Vector2)Mesh.Renderer.bounds.center;
      _w.Burst(_w.Theme == "aquarium" ? "bubble" : "poof", p, 10, .5f, Color.white, 3000, 2f, _w.Theme == "aquarium" ? -1 : 0, 1);
      var start = transform.localScale;
      // The creature shrinks to zero over 0.45 s and is then destroyed. The `if (this)` checks
      // skip the work if the object is already gone, and Update stops once _leaving is set.
      Tween.Run(0.45f, k => { if (this) transform.localScale = Vector3.LerpUnclamped(start, Vector3.zero, k); },
        Ease.OutCubic, () => { if (this) Destroy(gameObject); }, this);
    }

    void StartHop(float toX, float heightMul = 1) {
      _hopT = 0; _hopFrom = _pos.x; _hopTo = toX; _hopY = _height * .35f * heightMul;
    }

    void Update() {
      if (_leaving || Mesh == null) return;
      // Capping dt at 0.05 s keeps a long frame from moving creatures in one big jump.
      var dt = Mathf.Min(Time.deltaTime, 0.05f);
      _excite = Mathf.Max(0, _excite - dt * .6f);
      _state.squash = Mathf.Max(0, _state.squash - dt * 4);
      if (_held) { _excite = 1; }
      else if (_spawnT < 1) {
        _spawnT = Mathf.Min(1, _spawnT + dt / (_ground ? 1.1f : 0.9f));
        if (_spawnT >= 1) OnLanded();
      } else Think(dt);
      Apply(dt);
      UpdateTag();
      AmbientSound(dt);
    }
    float _soundTimer = -1;
    void AmbientSound(float dt) {
      // Only non-crawling aquarium creatures make this sound. The first one comes after 2–9 s and
      // later ones every 5–12 s. A sound is skipped when the creature is nearly still and calm,
      // and it is panned by x relative to HalfW.
      if (_held || _w.Theme != "aquarium" || _motion == "crawl") return;
      if (_soundTimer < 0) _soundTimer = UnityEngine.Random.Range(2f, 9f);
      _soundTimer -= dt;
      if (_soundTimer > 0) return;
      _soundTimer = UnityEngine.Random.Range(5f, 12f);
      if (_state.move < 0.25f && _excite < 0.2f) return;
      Sfx.Swim(transform.position.x / Mathf.Max(1, _w.HalfW), _height * _depthScale / 1.5f);
    }

    void OnLanded() {
      _state.squash = 1; _excite = 1;
      var pos = transform.position;
      if (_w.Theme == "aquarium") {
        _w.Burst("bubble", Mesh.Renderer.bounds.center, 14, .4f, Color.white, 3000, 3f, -1.2f, 1.6f);
        _w.Burst("sparkle", Mesh.Renderer.bounds.center, 8, .35f, Palette.Sun, 3001, 3f, 0, .9f);
        return;
      }
      if (_ground) {
        _w.Burst("poof", pos, 9, .6f, new Color(1f, .97f, .9f), 3000, 1.8f, 0, 0.8f);
        _w.Burst("sparkle", Mesh.Renderer.bounds.center, 8, .35f, Palette.Sun, 3001, 3f, 0, .9f);
      } else _w.Burst("sparkle", Mesh.Renderer.bounds.center, 10, .35f, Palette.Sun, 3001, 3f, 0, .9f);
    }

    void Think(float dt) {
      var r = Region();
      var spd = _speed * _depthScale * (1 + _excite * .8f);
      Vector2 desired = Vector2.zero;
      // Hoppers move horizontally only by hopping. When the idle timer ends, a hopper within 0.3
      // of its target picks a new one and rests 0.6–2.5 s; otherwise it hops toward the target, at
      // most 0.9× its height per hop. With height 1 and the target 2 away, the hop covers 0.9.
      if (_motion == "hop") {
        if (_hopT < 0) {
          _idle -= dt;
          if (_idle <= 0) {
            if (Mathf.Abs(_target.x - _pos.x) < 0.3f) { _target = PickTarget(); _idle = UnityEngine.Random.Range(0.6f, 2.5f); }
            else {
              _dir = Mathf.Sign(_target.x - _pos.x);
              StartHop(_pos.x + _dir * Mathf.Min(Mathf.Abs(_target.x - _pos.x), _height * .9f));
              _idle = UnityEngine.Random.Range(0.1f, 0.5f);
            }
          }
        }
        _vel = Vector2.zero;
      } else if (_ground && _idle > 0) {
        _idle -= dt; _vel = Vector2.Lerp(_vel, Vector2.zero, dt * 4);
      } else {
        var to = _target - _pos;
        _retarget -= dt;
        // A new target is picked on arrival (within 0.35) or when the timer runs out after 5–12 s,
        // or 1–2.5 s for flutterers. Ground creatures then idle 1.5–5 s with a 65% chance.
        if (to.magnitude < 0.35f || _retarget <= 0) {
          _target = PickTarget(); _retarget = UnityEngine.Random.Range(5f, 12f);
          if (_ground && UnityEngine.Random.value < 0.65f) _idle = UnityEngine.Random.Range(1.5f, 5f);
          if (_motion == "flutter") _retarget = UnityEngine.Random.Range(1f, 2.5f);
        }
        if (_motion == "jelly") spd *= 0.45f;
        if (_motion == "crawl") spd *= 0.7f;
        desired = to.normalized * spd;
        // Higher values make velocity reach the desired velocity faster; non-flutter flyers turn
        // most slowly.
        float accel = _motion == "flutter" ? 3f : (_ground ? 3.0f : 1.1f);
        _vel = Vector2.Lerp(_vel, desired, dt * accel);
      }
      if (_hopT < 0) {
        var sep = Vector2.zero;
        var my = _height * _depthScale;
        foreach (var o in _w.Actors) {
          if (o == null || o == this || o._spawnT < 1) continue;
          if (o._ground != _ground) continue; // sky and ground keep to their own bands
          // Push-apart starts below 45% of the two scaled heights added together and grows
          // linearly to full strength at contact. With two heights of 1, min is 0.9, and a
          // distance of 0.45 gives a weight of 0.5.
          var d = _pos - o._pos; var min = (my + o._height * o._depthScale) * 0.45f;
          var dist = d.magnitude;
          // Actors at exactly the same spot are skipped, which avoids dividing by zero.
          if (dist < min && dist >= 0.0001f) sep += (d / dist) * (1 - dist / min);
        }
        if (_ground) sep.y *= 0.25f; // keep shuffling side-by-side, not front-to-back
        _vel += sep * spd * 1.6f * dt;
      }
      if (_motion == "jelly") {
        // Only the positive half of the sine pushes upward, so between pulses a jelly sinks at
        // 0.25 per second squared.
        var pulse = Mathf.Max(0, Mathf.Sin((Time.time + _timeOffset) * 2.4f));
        _vel.y += (pulse * 0.9f - 0.25f) * dt;
      }
      if (_motion == "flutter") _vel.y += Mathf.Sin((Time.time + _timeOffset) * 7f) * 1.5f * dt;
      _pos += _vel * dt;
      if (_hopT >= 0) {
        // A hop lasts 0.55 s. Its x is interpolated directly, and landing leaves a 0.8 squash.
        _hopT += dt / 0.55f;
        _pos.x = Mathf.Lerp(_hopFrom, _hopTo, Mathf.Clamp01(_hopT));
        if (_hopT >= 1) { _hopT = -1; _state.squash = 0.8f; }
      }
      // x may go 0.5 beyond the region; y is clamped exactly to it.
      _pos.x = Mathf.Clamp(_pos.x, r.xMin - 0.5f, r.xMax + 0.5f);
      _pos.y = Mathf.Clamp(_pos.y, r.yMin, r.yMax);
      var dx = _hopT >= 0 ? (_hopTo - _hopFrom) : _vel.x;
      // Crawlers, jellies and flutterers keep the facing chosen in Init.
      if (Mathf.Abs(dx) > 0.05f && _motion != "crawl" && _motion != "jelly" && _motion != "flutter") _dir = Mathf.Sign(dx);
      var speedNow = _vel.magnitude;
      // move is current speed as a fraction of base speed, clamped to 0–1. gait advances π for
      // each stride length travelled.
      _state.move = Mathf.Clamp01(speedNow / Mathf.Max(0.01f, _speed * _depthScale));
      var stride = Mathf.Max(0.2f, _height * _depthScale * 0.55f);
      _state.gait += speedNow * dt / stride * Mathf.PI;
    }

    void Apply(float dt) {
      int order;
      if (_ground && _w.Theme == "zoo") {
        var band = _w.GroundBand;
        // Example: a ground creature at mid-band has t = 0.5, giving a depthScale of 0.85 and an
        // order of 1000+400+bias.
        var t = Mathf.InverseLerp(band.yMin, band.yMax, _pos.y); // 1 = far back, 0 = front
        _depthScale = Mathf.Lerp(1.08f, 0.62f, t);
        order = 1000 + Mathf.RoundToInt((1 - t) * 800) + _orderBias;
      } else {
        // Elsewhere the depth scale is set from the id hash to a value in 0.75–1.15, and only
        // while it still equals 1. Crawlers get +900 so they draw above the rest.
        if (_depthScale == 1 && Info != null) _depthScale = 0.75f + Mathf.Abs(Info.id.GetHashCode() % 1000) / 1000f * 0.4f;
        order = 1000 + Mathf.RoundToInt(_depthScale * 600) + _orderBias;
        if (_motion == "crawl") order += 900;
      }
      Mesh.Renderer.sortingOrder = _held ? 2650 : order;

      _visualDir = Mathf.MoveTowards(_visualDir, _dir, dt * 6);
      // Turning happens at 6 units per second. The magnitude is kept at least 0.15 so the x scale
      // never reaches zero mid-turn, and it is multiplied by the rig's facing.
      var dirVal = (Mathf.Abs(_visualDir) < 0.15f ? 0.15f * Mathf.Sign(_visualDir == 0 ? 1 : _visualDir) : _visualDir) * Mesh.Rig.facing;
      float birth = 1, extraUp = 0;
      var logical = _pos;
      if (_spawnT < 1) {
        if (_ground && _w.Theme == "zoo") {
          var k = _spawnT * _spawnT;
          logical = Vector2.Lerp(_dropFrom, _pos, k);
        } else birth = Ease.OutElastic(_spawnT);
      }
      if (_held) { logical = _heldPos; birth = _heldScale; }
      if (_hopT >= 0) {
        // Lift follows sin(π·t), so it peaks halfway through the hop; after landing, air decays at
        // 6 per second.
        _state.air = Mathf.Sin(Mathf.PI * Mathf.Clamp01(_hopT));
        extraUp = _state.air * _hopY * _depthScale;
      } else _state.air = Mathf.Max(0, _state.air - dt * 6);
      var scale = _depthScale * birth;
      transform.position = new Vector3(logical.x, logical.y + extraUp, 0);
      transform.localScale = new Vector3(dirVal * scale, scale, 1);
      float tilt = 0;
      // Pitch comes from velocity. The +0.3 keeps near-vertical motion from reaching a full tilt,
      // and the ±0.5 rad clamp times 0.7 limits it to about 20°.
      if (!_ground && _motion != "jelly" && _motion != "flutter") tilt = Mathf.Clamp(Mathf.Atan2(_vel.y, Mathf.Abs(_vel.x) + 0.3f), -0.5f, 0.5f) * Mathf.Rad2Deg * 0.7f * Mathf.Sign(_dir);
      transform.rotation = Quaternion.Euler(0, 0, _held ? _heldTilt : tilt);
      if (_w.Theme == "aquarium" && _motion != "crawl") {
        // depthScale 0.75 gives the strongest blue (55% mix) and 1.15 gives plain white.
        var depth = Mathf.InverseLerp(1.15f, 0.75f, _depthScale);
        Mesh.SetTint(Color.Lerp(Color.white, new Color(0.72f, 0.88f, 1f), depth * .55f));
      }
      _state.time = Time.time + _timeOffset; _state.excite = _excite;
      _anim.Update(_state);
    }

    void ShowTag(float seconds) {
      // Calling again while a tag is shown only extends its lifetime; a new tag is built only when
      // none exists.
      _tagUntil = Time.time + seconds;
      if (_w.LabelLayer == null || _tag != null || _w.Dying) return;
      var nice = string.IsNullOrWhiteSpace(Info.artist) ? Info.speciesName : Info.artist;
      var panel = Ui.Panel(_w.LabelLayer, "tag", Palette.A(Palette.White, 0.95f), 30);
      _tag = panel.transform as RectTransform;
      _tag.pivot = new Vector2(0.5f, 0f);
      var text = Ui.Label(_tag,
        "<color=#7C5CFF>" + Escape(nice) + "</color>  <size=26><color=#4A3F7A>" +
        Escape(Info.speciesName) + "</color></size>", 34, Palette.Ink, TextAnchor.MiddleCenter);
      text.horizontalOverflow = HorizontalWrapMode.Overflow;
      Ui.Stretch(text.transform as RectTransform, 26, 6, 26, 6);
      var hl = panel.gameObject.AddComponent<HorizontalLayoutGroup>();
      hl.padding = new RectOffset(30, 30, 10, 12);
      hl.childControlWidth = hl.childControlHeight = true;
      var fit = panel.gameObject.AddComponent<ContentSizeFitter>();
      fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
      Ui.PopIn(_tag, 0);
    }
    /// <summary>
    /// Angle brackets are swapped out so names cannot open or close rich-text tags in the label.
    /// </summary>
    static string Escape(string s) => (s ?? "").Replace("<", "‹").Replace(">", "›");
    void HideTag() {
      if (_tag == null) return;
      // _tag is cleared before fading, so a new tag can be created while the old one fades out.
      var t = _tag; _tag = null; _tagPlaced = false;
      var g = Ui.Group(t);
      Tween.Run(0.3f, k => { if (t) g.alpha = 1 - k; }, Ease.OutCubic,
        () => { if (t) Destroy(t.gameObject); }, t);
    }
    void UpdateTag() {
      if (_tag == null) return;
      if (Time.time > _tagUntil) { HideTag(); return; }
      var b = Mesh.Renderer.bounds;
      var world = new Vector3(b.center.x, b.max.y + 0.15f, 0);
      var screen = (Vector2)_w.Cam.WorldToScreenPoint(world);
      if (_canvas == null) _canvas = _w.LabelLayer.GetComponentInParent<Canvas>();
      RectTransformUtility.ScreenPointToLocalPointInRectangle(_w.LabelLayer, screen,
        _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera, out var local);
      _tag.anchorMin = _tag.anchorMax = new Vector2(0.5f, 0.5f);
      // After the first placement, only TagWant is updated each frame, giving the current point
      // above the creature's bounds.
      if (!_tagPlaced) { _tag.anchoredPosition = local; _tagPlaced = true; } // set once, then leave it alone
      TagWant = local;
    }

    public RectTransform Tag => _tag;
    public Vector2 TagWant { get; private set; }

    /// <summary>
    /// The tag lives under the label layer rather than the creature, so it has to be destroyed
    /// separately.
    /// </summary>
    void OnDestroy() { if (_tag != null) Destroy(_tag.gameObject); }
  }
}
