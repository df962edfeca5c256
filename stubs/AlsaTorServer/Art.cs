// Stand-in for the AlsaTor service, written from the app's calls: rigs over an image, the seeds'
// plain drawings, QR images and QR reading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QRCoder;
using StbImageSharp;
using StbImageWriteSharp;
using ZXing;
using ZXing.Common;

namespace AlsaTorServer
{
    public class RigBounds { public float X { get; set; } public float Y { get; set; } public float W { get; set; } public float H { get; set; } }
    public class RigBone { public string Name { get; set; } public int Parent { get; set; } public float[] Head { get; set; } public float[] Tail { get; set; } }
    public class RigData
    {
        public string Kind { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float Ground { get; set; }
        public RigBounds Bounds { get; set; }
        public int Legs { get; set; }
        public int Facing { get; set; } = 1;
        public List<RigBone> Bones { get; set; } = new List<RigBone>();
        public List<float[]> Weights { get; set; } = new List<float[]>();
        public float[] Vertices { get; set; }
        public int[] Triangles { get; set; }
    }

    public static class Art
    {
        public const int Width = 320, Height = 240, Grid = 6;

        // Bones per rig kind as RigAnimator looks them up: name, parent, head u,v, tail u,v,
        // in the bounds' own 0..1 space (v grows downward). bones[0] is the root; parents come first.
        static readonly Dictionary<string, (string name, int parent, float hx, float hy, float tx, float ty)[]> Skeletons = new()
        {
            ["spine"] = new[] { ("root", -1, .45f, .5f, .6f, .5f), ("head", 0, .6f, .5f, .97f, .5f), ("tail1", 0, .45f, .5f, .34f, .5f),
                                ("tail2", 2, .34f, .5f, .23f, .5f), ("tail3", 3, .23f, .5f, .12f, .5f), ("tail4", 4, .12f, .5f, .02f, .5f) },
            ["radial"] = new[] { ("bell", -1, .5f, .45f, .5f, .05f), ("tent1", 0, .2f, .5f, .2f, .98f), ("tent2", 0, .8f, .5f, .8f, .98f),
                                 ("tent3", 0, .35f, .5f, .35f, .98f), ("tent4", 0, .65f, .5f, .65f, .98f), ("tent5", 0, .45f, .5f, .45f, .98f), ("tent6", 0, .55f, .5f, .55f, .98f) },
            ["quad"] = new[] { ("hip", -1, .3f, .45f, .6f, .45f), ("chest", 0, .6f, .45f, .72f, .4f), ("neck", 1, .72f, .4f, .8f, .28f), ("head", 2, .8f, .28f, .98f, .25f),
                               ("tail1", 0, .3f, .45f, .16f, .35f), ("tail2", 4, .16f, .35f, .02f, .25f),
                               ("legF1a", 1, .7f, .55f, .7f, .78f), ("legF1b", 6, .7f, .78f, .7f, 1f), ("legF2a", 1, .6f, .55f, .6f, .78f), ("legF2b", 8, .6f, .78f, .6f, 1f),
                               ("legB1a", 0, .34f, .55f, .34f, .78f), ("legB1b", 10, .34f, .78f, .34f, 1f), ("legB2a", 0, .24f, .55f, .24f, .78f), ("legB2b", 12, .24f, .78f, .24f, 1f) },
            ["fly"] = new[] { ("body", -1, .3f, .55f, .7f, .55f), ("wing", 0, .5f, .45f, .38f, .05f), ("head", 0, .7f, .5f, .97f, .4f), ("tail", 0, .3f, .58f, .03f, .66f) },
            ["wings"] = new[] { ("body", -1, .5f, .9f, .5f, .1f), ("wingL", 0, .45f, .45f, .05f, .2f), ("wingR", 0, .55f, .45f, .95f, .2f) },
            ["blob"] = new[] { ("root", -1, .5f, .98f, .5f, .5f), ("top", 0, .5f, .5f, .5f, .02f) },
        };

        // The seeds' drawings, in the same 0..1 space: (ellipse?, x, y, rx|x1, ry|y1, dark?).
        static readonly Dictionary<string, (bool oval, float a, float b, float c, float d, bool dark)[]> Shapes = new()
        {
            ["spine"] = new[] { (true, .55f, .5f, .42f, .3f, false), (true, .12f, .5f, .12f, .38f, false), (true, .82f, .42f, .03f, .05f, true) },
            ["radial"] = new[] { (true, .5f, .3f, .42f, .3f, false), (false, .17f, .45f, .23f, 1f, false), (false, .32f, .45f, .38f, 1f, false),
                                 (false, .47f, .45f, .53f, 1f, false), (false, .62f, .45f, .68f, 1f, false), (false, .77f, .45f, .83f, 1f, false) },
            ["quad"] = new[] { (true, .47f, .45f, .32f, .18f, false), (true, .85f, .27f, .14f, .16f, false), (false, 0f, .22f, .25f, .32f, false),
                               (false, .66f, .5f, .74f, 1f, false), (false, .56f, .5f, .64f, 1f, false), (false, .3f, .5f, .38f, 1f, false),
                               (false, .2f, .5f, .28f, 1f, false), (true, .9f, .22f, .025f, .035f, true) },
            ["fly"] = new[] { (true, .5f, .55f, .27f, .16f, false), (true, .82f, .45f, .13f, .15f, false), (true, .42f, .3f, .14f, .28f, false),
                              (true, .14f, .62f, .13f, .07f, false), (true, .87f, .4f, .025f, .035f, true) },
            ["wings"] = new[] { (true, .5f, .5f, .07f, .42f, true), (true, .26f, .4f, .25f, .32f, false), (true, .74f, .4f, .25f, .32f, false) },
            ["blob"] = new[] { (true, .5f, .55f, .48f, .44f, false), (true, .62f, .4f, .04f, .06f, true) },
        };

        static readonly byte[][] Colours = { new byte[] { 255, 140, 60 }, new byte[] { 90, 170, 255 }, new byte[] { 120, 200, 90 }, new byte[] { 240, 90, 120 },
                                            new byte[] { 250, 200, 60 }, new byte[] { 160, 110, 230 }, new byte[] { 60, 200, 190 } };

        static string Kind(string kind) => Skeletons.ContainsKey(kind ?? "") ? kind : "blob";

        /// <summary>A plain drawing of a species: coloured shapes on transparent ground, as PNG.</summary>
        public static (byte[] png, float[] bounds) Seed(Species sp, int index)
        {
            var px = new byte[Width * Height * 4];
            var col = Colours[index % Colours.Length];
            const float m = 16, bw = Width - 2 * m, bh = Height - 2 * m;
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    float u = (x + .5f - m) / bw, v = (y + .5f - m) / bh;
                    foreach (var s in Shapes[Kind(sp.Rig)])
                    {
                        bool inside = s.oval ? Sq((u - s.a) / s.c) + Sq((v - s.b) / s.d) <= 1 : u >= s.a && u <= s.c && v >= s.b && v <= s.d;
                        if (!inside) continue;
                        int o = (y * Width + x) * 4;
                        for (int k = 0; k < 3; k++) px[o + k] = s.dark ? (byte)(col[k] / 4) : col[k];
                        px[o + 3] = 255;
                    }
                }
            using var ms = new MemoryStream();
            new ImageWriter().WritePng(px, Width, Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return (ms.ToArray(), Bounds(px, Width, Height));
        }

        static float Sq(float a) => a * a;

        /// <summary>Decodes an image to RGBA; null when it is no image.</summary>
        public static ImageResult Decode(byte[] data)
        {
            try { return ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); } catch { return null; }
        }

        /// <summary>The box of the opaque pixels; an image with no transparency gets itself less a 4% margin.</summary>
        public static float[] Bounds(byte[] rgba, int w, int h)
        {
            int x0 = w, y0 = h, x1 = -1, y1 = -1;
            bool clear = false;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (rgba[(y * w + x) * 4 + 3] < 128) { clear = true; continue; }
                    x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                }
            if (!clear || x1 < 0) { float mx = w * .04f, my = h * .04f; return new[] { mx, my, w - 2 * mx, h - 2 * my }; }
            return new float[] { x0, y0, x1 - x0 + 1, y1 - y0 + 1 };
        }

        /// <summary>A rig of the given kind over the bounds (x, y, w, h): grid mesh, named bones, nearest-bone weights.</summary>
        public static RigData Rig(string kind, int w, int h, float[] b, int facing)
        {
            string k = Kind(kind);
            var rig = new RigData { Kind = kind, Width = w, Height = h, Facing = facing, Ground = b[1] + b[3],
                Bounds = new RigBounds { X = b[0], Y = b[1], W = b[2], H = b[3] } };
            foreach (var s in Skeletons[k])
                rig.Bones.Add(new RigBone { Name = s.name, Parent = s.parent, Head = new[] { b[0] + s.hx * b[2], b[1] + s.hy * b[3] }, Tail = new[] { b[0] + s.tx * b[2], b[1] + s.ty * b[3] } });
            rig.Legs = rig.Bones.Count(x => x.Name.StartsWith("leg") && x.Name.EndsWith("a"));
            var verts = new List<float>();
            var tris = new List<int>();
            for (int j = 0; j <= Grid; j++)
                for (int i = 0; i <= Grid; i++)
                {
                    float x = b[0] + b[2] * i / Grid, y = b[1] + b[3] * j / Grid;
                    verts.Add(x); verts.Add(y);
                    int best = 0; float bestD = float.MaxValue;
                    for (int n = 0; n < rig.Bones.Count; n++)
                    {
                        float d = Distance(x, y, rig.Bones[n]);
                        if (d < bestD) { bestD = d; best = n; }
                    }
                    rig.Weights.Add(new float[] { best, 1 });
                    if (i < Grid && j < Grid)
                    {
                        int v = j * (Grid + 1) + i;
                        tris.AddRange(new[] { v, v + 1, v + Grid + 1, v + 1, v + Grid + 2, v + Grid + 1 });
                    }
                }
            rig.Vertices = verts.ToArray();
            rig.Triangles = tris.ToArray();
            return rig;
        }

        static float Distance(float x, float y, RigBone bone)
        {
            float ax = bone.Head[0], ay = bone.Head[1], dx = bone.Tail[0] - ax, dy = bone.Tail[1] - ay;
            float len = dx * dx + dy * dy;
            float t = len > 0 ? Math.Clamp(((x - ax) * dx + (y - ay) * dy) / len, 0, 1) : 0;
            return MathF.Sqrt(Sq(x - ax - t * dx) + Sq(y - ay - t * dy));
        }

        public static byte[] Qr(string text)
        {
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
            return new PngByteQRCode(data).GetGraphic(10);
        }

        /// <summary>The text of a QR code in the image, or null.</summary>
        public static string ReadQr(ImageResult img)
        {
            if (img == null) return null;
            var reader = new BarcodeReaderGeneric { Options = new DecodingOptions { TryHarder = true, PossibleFormats = new[] { BarcodeFormat.QR_CODE } } };
            var rgb = new byte[img.Width * img.Height * 3]; // transparent ground reads as white paper
            for (int i = 0, o = 0; o < rgb.Length; i += 4)
                for (int k = 0; k < 3; k++) rgb[o++] = (byte)(255 - (255 - img.Data[i + k]) * img.Data[i + 3] / 255);
            var source = new RGBLuminanceSource(rgb, img.Width, img.Height, RGBLuminanceSource.BitmapFormat.RGB24);
            return reader.Decode(source)?.Text;
        }
    }
}
