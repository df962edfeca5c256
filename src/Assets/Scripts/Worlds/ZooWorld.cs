/*
 * Draws a calm zoo scene from layered sprites and adds two kinds of motion to it. SwayMesh turns a
 * texture into a thin vertical strip mesh and bends its vertices sideways every frame, with the
 * base held still and the top moving most. ZooWorld builds its backdrop once in BuildEnvironment
 * and keeps the cloud renderers in a list. Its Update then drifts those clouds and wraps them
 * across the view, and releases a sparkle on a timer. OnTapEmpty plays a sound and a sparkle
 * burst.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlsaTor
{
public class SwayMesh : MonoBehaviour
{
    /// <summary>
    /// _rest keeps the unbent positions set in Init, and _cur is rebuilt from it each frame, so
    /// offsets never build up.
    /// </summary>
    Mesh _mesh; Vector3[] _rest, _cur;
    float _amount, _speed, _phase, _h;
    Material _mat;

    public void Init(Texture2D tex, float height, float amount, float speed, int order, Color tint)
    {
        // Width keeps the texture's aspect ratio: a 200x400 texture at height 2 gives width 1.
        float w = height * tex.width / tex.height;
        _h = height; _amount = amount; _speed = speed;
        // A random phase keeps sway meshes from moving in step.
        _phase = UnityEngine.Random.value * 10f;
        // 13 rows of two edge vertices give 26 vertices and 12 quads of two triangles each, hence
        // 72 indices.
        _rest = new Vector3[26];
        Vector2[] uv = new Vector2[_rest.Length];
        int[] tris = new int[72];
        for (int i = 0; i <= 12; i++)
        {
            float t = i / 12f;
            _rest[i * 2] = new Vector3(-w / 2, t * height, 0);
            _rest[i * 2 + 1] = new Vector3(w / 2, t * height, 0);
            uv[i * 2] = new Vector2(0, t);
            uv[i * 2 + 1] = new Vector2(1, t);
            if (i < 12)
            {
                int k = i * 6, b = i * 2;
                // Row i owns vertices b and b+1, and row i+1 owns b+2 and b+3. These two triangles
                // fill the quad between the two rows.
                tris[k] = b; tris[k + 1] = b + 2; tris[k + 2] = b + 1;
                tris[k + 3] = b + 1; tris[k + 4] = b + 2; tris[k + 5] = b + 3;
            }
        }
        _cur = (Vector3[])_rest.Clone();
        _mesh = new Mesh { vertices = _cur, uv = uv, triangles = tris };
        _mesh.MarkDynamic();
        GetComponent<MeshFilter>().sharedMesh = _mesh;
        // Falls back to Sprites/Default when the CreatureMat resource isn't found. Each instance
        // gets its own material, so texture and tint are per object.
        _mat = new Material(Resources.Load<Material>("CreatureMat") ?? new Material(Shader.Find("Sprites/Default")))
        { mainTexture = tex, color = tint };
        var mr = GetComponent<MeshRenderer>();
        mr.sharedMaterial = _mat;
        mr.sortingOrder = order;
    }

    void Update()
    {
        // Until Init has run there is no mesh, so nothing is bent.
        if (_mesh == null) return;
        float tt = Time.time * _speed + _phase;
        for (int i = 0; i < _rest.Length; i++)
        {
            // v goes from 0 at the base to 1 at the top, and squaring it pins the base. With
            // amount 0.08 at v = 0.5, the offset is at most 0.08 × 0.25 × 1.35 = 0.027.
            float v = _rest[i].y / _h;
            float off = _amount * v * v * (Mathf.Sin(tt) + 0.35f * Mathf.Sin(tt * 2.3f + v * 3));
            _cur[i] = new Vector3(_rest[i].x + off, _rest[i].y, 0);
        }
        _mesh.vertices = _cur;
    }

    void OnDestroy()
    {
        // Init created the mesh and material at runtime, so they are destroyed together with the
        // component.
        if (_mesh != null) Destroy(_mesh);
        if (_mat != null) Destroy(_mat);
    }
}

// ZOO — safe little zoo: neat paths, tame animals, rainbow flowers. Calm.
public class ZooWorld : World
{
    public override string Theme => "zoo";

    public override float BaseHeight(CreatureInfo info)
    {
        // Size 1 gives 1.1, while size 4 gives 2.2, which is clamped to 1.8.
        if (info.motion == "fly") return Mathf.Clamp(1.1f * Mathf.Sqrt(info.size), 0.7f, 1.8f);
        if (info.motion == "flutter") return 0.9f;
        // Size below 0.3 counts as 0.3. Size 1 gives 1.7, and the result stays within 0.8 to 3.4.
        return Mathf.Clamp(1.7f * Mathf.Sqrt(Mathf.Max(0.3f, info.size)), 0.8f, 3.4f);
    }

    /// <summary>
    /// Each cloud renderer is paired with its sideways drift in units per second.
    /// </summary>
    readonly List<(SpriteRenderer r, float speed)> _clouds = new();

    protected override void BuildEnvironment()
    {
        // Clearing first stops the list from keeping clouds from an earlier build.
        _clouds.Clear();
        Cam.backgroundColor = Palette.Hex("#9FE0FF");
        Cover("zoo_sky", new Rect(-HalfW - 0.2f, -HalfH - 0.2f, HalfW * 2 + 0.4f, HalfH * 2 + 0.4f), -100);
        for (int i = 0; i < 5; i++)
        {
            var c = Prop("zoo_cloud", new Vector2(UnityEngine.Random.Range(-HalfW, HalfW), UnityEngine.Random.Range(1.8f, HalfH - 0.6f)),
                UnityEngine.Random.Range(0.9f, 1.6f), -95);
            c.color = Palette.A(Color.white, UnityEngine.Random.Range(0.75f, 1f));
            _clouds.Add((c, UnityEngine.Random.Range(0.08f, 0.25f)));
        }
        Cover("zoo_hills_far", new Rect(-HalfW - 0.2f, -1.1f, HalfW * 2 + 0.4f, 2.9f), -90);
        Cover("zoo_ground", new Rect(-HalfW - 0.2f, -HalfH - 0.2f, HalfW * 2 + 0.4f, 5f), -80);

        // There are at least three trees. HalfW 8 gives round(5.6) = 6.
        int trees = Mathf.Max(3, Mathf.RoundToInt(HalfW * 0.7f));
        for (int i = 0; i < trees; i++)
        {
            // Trees are spaced evenly between the inset edges, each jittered by up to a quarter of
            // a gap.
            float x = Mathf.Lerp(-HalfW + 0.8f, HalfW - 0.8f, (i + UnityEngine.Random.Range(-0.25f, 0.25f)) / Mathf.Max(1, trees - 1));
            Sway("zoo_tree", new Vector2(x, -0.2f + UnityEngine.Random.Range(-0.1f, 0.25f)), UnityEngine.Random.Range(2.6f, 3.6f), -70, 0.08f, 0.6f);
        }
        // picket fence across the middle, pole bottoms at the split line
        float w = 0f;
        // The step is the width of the piece just placed, read from its bounds, so the fence tiles
        // edge to edge past both sides.
        for (float x = -HalfW - 0.5f; x < HalfW + 0.5f; x += w)
        {
            var fc = Prop("zoo_fence", new Vector2(0, -0.75f), 0.7f, -65);
            w = fc.bounds.size.x;
            fc.transform.position = new Vector3(x + w / 2, -0.75f, 0);
        }
        for (int i = 0; i < trees + 1; i++)
        {
            // Bushes sit at the centres of trees + 1 equal slots across the width.
            float x = Mathf.Lerp(-HalfW, HalfW, (i + 0.5f) / (trees + 1));
            Prop("zoo_bush", new Vector2(x, -0.85f), UnityEngine.Random.Range(0.7f, 1f), -60);
        }
        Prop("zoo_rock", new Vector2(-HalfW * 0.55f, -HalfH + 3f), 0.6f, 900);
        // flowers scattered everywhere
        int nF = Mathf.RoundToInt(HalfW * 2.2f);
        for (int i = 0; i < nF; i++)
        {
            float y = UnityEngine.Random.Range(-HalfH + 0.1f, -1.4f);
            // Flowers within 0.5 of the bottom edge get sorting order 2600 instead of 950.
            bool near = y < -HalfH + 0.5f;
            var tint = Color.HSVToRGB(UnityEngine.Random.value, 0.45f, 1f);
            // The tint is a random hue mixed 60% toward white.
            Sway("zoo_flower", new Vector2(UnityEngine.Random.Range(-HalfW, HalfW), y),
                UnityEngine.Random.Range(0.35f, 0.55f), near ? 2600 : 950, 0.06f, UnityEngine.Random.Range(1.2f, 2f),
                Color.Lerp(Color.white, tint, 0.6f));
        }
    }

    float _sparkTimer;

    protected override void Update()
    {
        base.Update();
        foreach (var (r, speed) in _clouds)
        {
            // Skips clouds whose renderer has been destroyed.
            if (r == null) continue;
            var p = r.transform.position;
            p.x += speed * Time.deltaTime;
            // Once its left edge passes the right side, the cloud jumps to just beyond the left
            // side.
            if (p.x - r.bounds.extents.x > HalfW) p.x = -HalfW - r.bounds.extents.x;
            r.transform.position = p;
        }
        _sparkTimer -= Time.deltaTime;
        if (_sparkTimer <= 0)
        {
            _sparkTimer = 0.7f;
            // One sparkle every 0.7 s, somewhere in the lower half of the view.
            var at = new Vector2(UnityEngine.Random.Range(-HalfW, HalfW), UnityEngine.Random.Range(-HalfH, 0f));
            Emit("sparkle", at, new Vector2(0, 0.2f), UnityEngine.Random.Range(0.06f, 0.14f), 2.5f, Palette.A(Color.white, 0.7f), 2700, 0f, 0f, 0f);
        }
    }

    protected override void OnTapEmpty(Vector2 p)
    {
        Sfx.TapEmpty(Theme);
        Burst("sparkle", p, 6, 0.3f, Palette.Sun, 3000, 2f, 0f, 0.7f);
    }
}
}
