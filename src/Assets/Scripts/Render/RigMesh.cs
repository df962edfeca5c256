using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlsaTor
{
    /// <summary>A 2x3 affine, row-column:  x' = a*x + c*y + tx,  y' = b*x + d*y + ty.</summary>
    public struct Affine
    {
        public float a, b, c, d, tx, ty;

        /// <summary>
        /// Only a and d need setting, since the rest default to zero.
        /// </summary>
        public static Affine Identity => new Affine { a = 1, d = 1 };

        /// <summary>
        /// m * n applies n first, then m. A child's matrix is its parent's times its own local one.
        /// </summary>
        public static Affine operator*(Affine m, Affine n) => new Affine
        {
            a  = m.a * n.a + m.c * n.b,
            b  = m.b * n.a + m.d * n.b,
            c  = m.a * n.c + m.c * n.d,
            d  = m.b * n.c + m.d * n.d,
            tx = m.a * n.tx + m.c * n.ty + m.tx,
            ty = m.b * n.tx + m.d * n.ty + m.ty,
        };

        /// <summary>A rotation+scale about a pivot, then slid by an offset.</summary>
        public static Affine Around(Vector2 pivot, float angle, Vector2 scale, Vector2 offset)
        {
            float cs = Mathf.Cos(angle), sn = Mathf.Sin(angle);
            var m = new Affine { a = cs * scale.x, b = sn * scale.x, c = -sn * scale.y, d = cs * scale.y };
            // The translation is chosen so the pivot maps to pivot + offset. With angle 0 and
            // scale 1 this reduces to tx = offset.x.
            m.tx = pivot.x + offset.x - (m.a * pivot.x + m.c * pivot.y);
            m.ty = pivot.y + offset.y - (m.b * pivot.x + m.d * pivot.y);
            return m;
        }

        public Vector2 Apply(float x, float y) => new Vector2(a * x + c * y + tx, b * x + d * y + ty);
    }

    /// <summary>One pose: a rotation per bone (radians, about the bone's own head) plus a
    /// whole-body offset. Depth is deliberately left out of this — for a mesh seen
    /// head-on it can only be faked, and faking it wrong wraps opaque surfaces around.</summary>
    public class RigPose
    {
        public float[] angles;
        public Vector2 rootOffset;     // px
        public float rootAngle;        // radians
        public Vector2 rootScale = Vector2.one;

        /// <summary>
        /// One angle per rig bone, in the same order as rig.bones.
        /// </summary>
        public RigPose(int bones) { angles = new float[bones]; }

        public void Reset()
        {
            System.Array.Clear(angles, 0, angles.Length);
            rootOffset = Vector2.zero;
            rootScale = Vector2.one;
            rootAngle = 0f;
        }
    }

    /// <summary>Skins a hand-weighted mesh (see rigs/*.json) with bone transforms.
    ///
    /// This is the bit Spine does for a living: the image is one textured mesh, its
    /// triangles carry weights to a small bone tree, and a pose is just a set of bone
    /// rotations the skinning blends. Vertices live in the image's own pixel space with
    /// the pivot at the middle of the *feet*, so the body stays planted and the rest of
    /// the rig — wings, fins, tentacles, ears — moves about it.</summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class RigMesh : MonoBehaviour
    {
        Mesh _mesh;
        RigData _rig;

        Vector2[] _rest;           // rest positions, px
        Vector3[] _out;
        int[] _wb;                 // bone for each of 4 influences per vertex
        float[] _ww;               // matching weights
        Affine[] _m;               // current world transform per bone
        Vector2 _pivot;
        float _ppu;
        Dictionary<string, int> _boneIndex;
        RigPose _pose;
        Material _material;

        public RigData Rig => _rig;
        public RigPose Pose => _pose;
        public float HeightUnits { get; private set; }
        /// <summary>How wide the figure stands at unit height, for the camera's fit math.</summary>
        public float WidthUnits => _rig.bounds.w / _ppu;
        public Vector2 PivotPx => _pivot;
        public MeshRenderer Renderer { get; private set; }

        static Material _template;
        static Material Template
        {
            get
            {
                if (_template == null)
                    _template = Resources.Load<Material>("CreatureMat") ?? new Material(Shader.Find("Sprites/Default"));
                return _template;
            }
        }

        public int Bone(string name) => _boneIndex != null && _boneIndex.TryGetValue(name, out int i) ? i : -1;
        public IEnumerable<string> BoneNames => _boneIndex.Keys;

        /// <summary>Builds the skin. Pixel size comes from `heightUnits` world units for the
        /// whole image height, so every picture passed in is the same size on screen.
        ///
        /// Pivoting on the feet keeps the figure planted and the rest of the skeleton moving
        /// around it; pivoting on the middle of the whole image makes the *feet* swing.</summary>
        public void Build(RigData rig, Texture2D texture, float heightUnits, bool groundPivot)
        {
            _rig = rig;
            HeightUnits = heightUnits;
            // Pixels per world unit. With a bounds height of 800 and heightUnits = 2, that is 400,
            // and the figure is 2 units tall.
            _ppu = Mathf.Max(1f, rig.bounds.h) / heightUnits;
            _pivot = groundPivot
                ? new Vector2(rig.bounds.x + rig.bounds.w * 0.5f, rig.ground)
                : new Vector2(rig.bounds.x + rig.bounds.w * 0.5f, rig.bounds.y + rig.bounds.h * 0.5f);

            // Vertices are flat x, y pairs. A trailing odd value is ignored.
            int n = rig.vertices.Length / 2;
            _rest = new Vector2[n];
            _out = new Vector3[n];
            var uvs = new Vector2[n];
            _wb = new int[n * 4];
            _ww = new float[n * 4];

            for (int i = 0; i < n; i++)
            {
                float px = rig.vertices[i * 2], py = rig.vertices[i * 2 + 1];
                _rest[i] = new Vector2(px, py);
                // Pixel rows count downward while UV v counts upward, hence the flip.
                uvs[i] = new Vector2(px / rig.width, 1f - py / rig.height);

                // A vertex without a weight entry binds fully to bone 0.
                var inf = i < rig.weights.Count ? rig.weights[i] : new float[] { 0, 1 };
                float sum = 0f;
                for (int k = 0; k < 4; k++)
                {
                    // Up to four (bone, weight) pairs are read. Extra pairs are dropped, and
                    // missing ones keep weight 0.
                    if (k * 2 + 1 < inf.Length)
                    {
                        _wb[i * 4 + k] = (int)inf[k * 2];
                        _ww[i * 4 + k] = inf[k * 2 + 1];
                        sum += inf[k * 2 + 1];
                    }
                }
                // All-zero or negative totals fall back to bone 0, which also avoids dividing by
                // zero below.
                if (sum <= 0f) { _wb[i * 4] = 0; _ww[i * 4] = 1f; sum = 1f; }
                // Weights are normalised to sum to 1, so 2 and 2 become 0.5 each.
                for (int k = 0; k < 4; k++) _ww[i * 4 + k] /= sum;
            }

            _boneIndex = new Dictionary<string, int>();
            // If two bones share a name, the later one wins lookups.
            for (int i = 0; i < rig.bones.Count; i++) _boneIndex[rig.bones[i].name] = i;
            _m = new Affine[rig.bones.Count];
            _pose = new RigPose(rig.bones.Count);

            _mesh = new Mesh { name = "creature" };
            // Vertices are rewritten on every Apply.
            _mesh.MarkDynamic();
            // Skinned once with the freshly reset pose, so the first frame already has
            // pivot-relative positions.
            Skin();
            _mesh.vertices = _out;
            _mesh.uv = uvs;
            _mesh.triangles = rig.triangles;
            _mesh.RecalculateBounds();

            GetComponent<MeshFilter>().sharedMesh = _mesh;
            Renderer = GetComponent<MeshRenderer>();
            // Each instance gets its own material, so SetTint never changes Template. It is
            // destroyed in OnDestroy.
            _material = new Material(Template) { mainTexture = texture };
            Renderer.sharedMaterial = _material;
            Renderer.shadowCastingMode = ShadowCastingMode.Off;
            Renderer.receiveShadows = false;
        }

        public void SetTint(Color c) { if (_material != null) _material.color = c; }

        void Skin()
        {
            var bones = _rig.bones;
            for (int b = 0; b < bones.Count; b++)
            {
                var bone = bones[b];
                var head = new Vector2(bone.head[0], bone.head[1]);
                if (bone.parent < 0)
                {
                    _m[b] = Affine.Around(head, _pose.rootAngle + _pose.angles[b],
                                          _pose.rootScale, _pose.rootOffset);
                }
                else
                {
                    var local = Affine.Around(head, _pose.angles[b],
                                              Vector2.one, Vector2.zero);
                    // Valid only if every parent comes before its children in rig.bones, since
                    // _m[parent] must already be filled.
                    _m[b] = _m[bone.parent] * local;
                }
            }

            float inv = 1f / _ppu;
            for (int i = 0; i < _rest.Length; i++)
            {
                float x = _rest[i].x, y = _rest[i].y;
                float wx = 0f, wy = 0f;
                int o = i * 4;
                for (int k = 0; k < 4; k++)
                {
                    float w = _ww[o + k];
                    // Skips unused influence slots.
                    if (w <= 0f) continue;
                    Vector2 p = _m[_wb[o + k]].Apply(x, y);
                    wx += p.x * w; wy += p.y * w;
                }
                // Positions become relative to the pivot and are scaled to units. y is negated
                // because image y runs down. A vertex at the pivot lands at the origin.
                _out[i] = new Vector3((wx - _pivot.x) * inv, -(wy - _pivot.y) * inv, 0f);
            }
        }

        public void Apply()
        {
            // Does nothing before Build.
            if (_mesh == null) return;
            Skin();
            _mesh.vertices = _out;
            _mesh.RecalculateBounds();
        }

        public float PixelsPerUnit => _ppu;

        void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
            if (_material != null) Destroy(_material);
        }
    }
}
