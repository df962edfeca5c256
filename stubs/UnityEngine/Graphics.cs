// Stand-in for the Unity engine (not Unity's code): camera, renderers, meshes, textures,
// audio and the camera device. Nothing is drawn and nothing sounds; the values are kept.
using System;
using System.IO;
using System.Linq;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public float aspect => (float)Screen.width / Screen.height;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        /// <summary>
        /// Enabled state is not checked here; Unity's main is the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.tag == "MainCamera");

        /// <summary>
        /// Both conversions always assume an orthographic camera with no rotation, whatever
        /// orthographic says; Unity handles perspective and rotated cameras.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            var c = transform.position;
            return new Vector3(c.x + (s.x / Screen.width - 0.5f) * 2 * orthographicSize * aspect,
                               c.y + (s.y / Screen.height - 0.5f) * 2 * orthographicSize, s.z + c.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 w)
        {
            var c = transform.position;
            return new Vector3(((w.x - c.x) / (2 * orthographicSize * aspect) + 0.5f) * Screen.width,
                               ((w.y - c.y) / (2 * orthographicSize) + 0.5f) * Screen.height, w.z - c.z);
        }
    }

    public class AudioListener : Behaviour { public static float volume { get; set; } = 1; }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here; Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader { get; }
        public Texture mainTexture { get; set; }
        public Color color { get; set; } = Color.white;
        public Material(Shader s) { shader = s; }
        public Material(Material m) { shader = m.shader; mainTexture = m.mainTexture; color = m.color; }
    }

    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        /// <summary>
        /// The getter hands back the stored array, so writing into it changes the mesh without
        /// updating bounds; Unity returns a copy.
        /// </summary>
        public Vector3[] vertices { get => _vertices; set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; private set; }
        public void MarkDynamic() { }
        public void RecalculateBounds() =>
            bounds = _vertices.Length == 0 ? new Bounds() : Bounds.FromMinMax(_vertices.Aggregate(Vector3.Min), _vertices.Aggregate(Vector3.Max));
    }

    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public abstract class Renderer : Behaviour
    {
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get; set; }
        protected abstract Bounds LocalBounds { get; }

        /// <summary>The world box of the local bounds through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                var b = LocalBounds;
                Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
                // Only the four corners at the centre depth are transformed, so depth extent is
                // dropped; Unity's box covers all eight corners.
                for (int i = 0; i < 4; i++)
                {
                    var p = transform.TransformPoint(new Vector3(i % 2 == 0 ? b.min.x : b.max.x, i < 2 ? b.min.y : b.max.y, b.center.z));
                    lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
                }
                return Bounds.FromMinMax(lo, hi);
            }
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        protected override Bounds LocalBounds => sprite != null ? sprite.bounds : new Bounds();
    }

    public class MeshRenderer : Renderer
    {
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        protected override Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds();
    }

    public class Sprite : Object
    {
        public Bounds bounds { get; private set; }

        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot, float ppu = 100, uint extrude = 0,
                                    SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            var size = new Vector3(rect.width / ppu, rect.height / ppu, 0);
            var center = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0);
            return new Sprite { bounds = new Bounds(center, size) };
        }
    }

    public class Font : Object { }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>Pixels kept as Color32, rows bottom-up as in Unity.</summary>
    public class Texture2D : Texture
    {
        Color32[] _pixels;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width; this.height = height; _pixels = new Color32[width * height];
        }
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void Apply() { }

        /// <summary>Decodes PNG or JPEG bytes (StbImageSharp) into this texture.</summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                var img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                width = img.Width; height = img.Height; _pixels = FromRows(img.Data, width, height);
                return true;
            }
            catch (Exception) { return false; }
        }

        internal static Color32[] FromRows(byte[] rgba, int w, int h)
        {
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(rgba[s], rgba[s + 1], rgba[s + 2], rgba[s + 3]);
                }
            return px;
        }

        public byte[] EncodeToJPG(int quality = 75)
        {
            var rgba = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var c = _pixels[(height - 1 - y) * width + x]; int d = (y * width + x) * 4;
                    rgba[d] = c.r; rgba[d + 1] = c.g; rgba[d + 2] = c.b; rgba[d + 3] = 255;
                }
            using var ms = new MemoryStream();
            new ImageWriter().WriteJpg(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
            return ms.ToArray();
        }
    }

    public struct WebCamDevice
    {
        public string name { get; internal set; }
        public bool isFrontFacing { get; internal set; }
    }

    /// <summary>No device unless the player was given -webcam FILE: then one whose frames are that image.</summary>
    public class WebCamTexture : Texture
    {
        Color32[] _frame;
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS) { name = deviceName; }
        public static WebCamDevice[] devices => Engine.WebcamFile == null ? new WebCamDevice[0]
            : new[] { new WebCamDevice { name = "Stand-in camera", isFrontFacing = false } };
        public bool isPlaying { get; private set; }
        public override int width => isPlaying ? base.width : 16;
        public override int height => isPlaying ? base.height : 16;
        public int videoRotationAngle => Engine.WebcamRotation;
        public bool videoVerticallyMirrored => false;

        public void Play()
        {
            var tex = new Texture2D(2, 2);
            if (Engine.WebcamFile == null || !tex.LoadImage(File.ReadAllBytes(Engine.WebcamFile))) return;
            base.width = tex.width; base.height = tex.height; _frame = tex.GetPixels32();
            isPlaying = true;
        }
        public void Stop() => isPlaying = false;
        public Color32[] GetPixels32(Color32[] colors = null)
        {
            if (colors == null || colors.Length != _frame.Length) return (Color32[])_frame.Clone();
            Array.Copy(_frame, colors, _frame.Length);
            return colors;
        }
    }

    public class AudioClip : Object
    {
        float[] _data;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offset) { Array.Copy(data, 0, _data, offset, Math.Min(data.Length, _data.Length - offset)); return true; }
    }

    /// <summary>Keeps its state; nothing sounds.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop; in Unity it turns false when a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip c, float volumeScale = 1) { }
    }

    /// <summary>
    /// Fixed here; Unity reports the output device's actual rate.
    /// </summary>
    public static class AudioSettings { public static int outputSampleRate => 48000; }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor => GetComponent<UI.CanvasScaler>()?.Factor ?? 1;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
