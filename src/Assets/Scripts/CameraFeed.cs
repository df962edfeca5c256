/*
 * Wraps a WebCamTexture to show a live camera picture in the UI and take JPEG snapshots. The
 * expected order is Attach to build the masked view, then await StartCamera. StartCamera asks for
 * permission, prefers a back-facing device, and waits for real frames before assigning the texture
 * to the view. Update keeps the view covering its holder and rotated by the reported video angle,
 * with mirroring applied on the holder. Capture reads the current frame, applies the same
 * rotation, vertical flip and FlipX, and downscales the result to a JPEG.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace AlsaTor
{
    // WebCamTexture + izin runtime platform + snapshot JPEG sisi target.
    // Ini satu-satunya tempat perilaku perangkat-spesifik berada.
    public class CameraFeed : MonoBehaviour
    {
        WebCamTexture _cam;
        RawImage _view;
        RectTransform _holder;
        Color32[] _frame;

        /// <summary>
        /// A width above 32 is taken as the sign of real frames, because WebCamTexture reports a
        /// small placeholder size until the device starts delivering.
        /// </summary>
        public bool Ready => _cam != null && _cam.isPlaying && _cam.width > 32;
        public string Error { get; private set; }

        /// <summary>
        /// Persisted mirror setting. Update reads it every frame and Capture reads it on each call,
        /// and setting it saves to disk immediately.
        /// </summary>
        public static bool FlipX
        {
            get => PlayerPrefs.GetInt("cam.flipx", 0) == 1;
            set { PlayerPrefs.SetInt("cam.flipx", value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// Returns at once if permission is already granted; otherwise it asks and checks again, so
        /// false means permission was not given.
        /// </summary>
        public static async Task<bool> RequestPermission()
        {
            if (Application.HasUserAuthorization(UserAuthorization.WebCam)) return true;
            await Application.RequestUserAuthorization(UserAuthorization.WebCam);
            return Application.HasUserAuthorization(UserAuthorization.WebCam);
        }

        public void Attach(RectTransform parent)
        {
            // Saudara pertama agar ikon/chip yang di-instantiate SESUDAHNYA
            // tetap di atas feed.
            // RectMask2D memangkas bagian feed yang keluar bingkai.
            var holder = Ui.Stretch(Ui.Rect(parent, "CameraView"), 0, 0, 0, 0);
            _holder = holder;
            holder.gameObject.AddComponent<RectMask2D>();
            var feed = Ui.Rect(holder, "Feed");
            feed.anchorMin = feed.anchorMax = new Vector2(0.5f, 0.5f);
            _view = feed.gameObject.AddComponent<RawImage>();
            // The view starts transparent and ignores raycasts, so the empty feed neither shows
            // nor blocks touches until StartCamera assigns the texture.
            _view.color = Color.clear;
            _view.raycastTarget = false;
            holder.SetAsFirstSibling();
        }

        public async Task<bool> StartCamera()
        {
            Error = null;
            if (!await RequestPermission()) { Error = "Izin kamera ditolak. Aktifkan izin kamera di pengaturan."; return false; }
            // This component may be destroyed while awaiting; Unity's overloaded null check
            // catches that before any field is used.
            if (this == null) return false;
            var devices = WebCamTexture.devices;
            if (devices.Length == 0) { Error = "Kamera tidak ditemukan di perangkat ini."; return false; }
            string name = devices[0].name;
            // Falls back to the first device when every camera is front-facing.
            foreach (var d in devices) if (!d.isFrontFacing) { name = d.name; break; }
            // Minta FHD: resolusi kecil tampak buram di layar tinggi.
            if (_cam == null)
                _cam = new WebCamTexture(name, 1920, 1080, 30);
            // The texture is created once and reused, so a restart after StopCamera keeps the
            // originally chosen device and resolution.
            _cam.Play();
            // Polls every 50 ms for up to 100 tries, about 5 seconds, until the texture reports
            // real dimensions.
            for (int i = 0; i < 100 && _cam.width <= 32; i++)
            {
                await Task.Delay(50);
                if (this == null) return false;
            }
            if (!Ready) { Error = "Kamera tidak bisa dibuka."; return false; }
            if (_view != null) { _view.texture = _cam; _view.color = Color.white; }
            return true;
        }

        public void StopCamera() { if (_cam != null && _cam.isPlaying) _cam.Stop(); }

        void Update()
        {
            if (!Ready || _view == null) return;
            // Android tidak memutar WebCamTexture ke orientasi tampilan — sumbernya
            // tetap landscape dan miring. Unity memberi sudut putar aktual yang
            // dilaporkan kamera, jadi feed diputar dengan nilai itu.
            int r = _cam.videoRotationAngle;
            // At 90 or 270 degrees the on-screen width and height swap, so the cover size is
            // computed against the rotated box.
            bool swap = r % 180 != 0;
            float ratio = (float)_cam.width / _cam.height;
            var rt = _view.rectTransform;
            var size = ((RectTransform)rt.parent).rect.size;
            // h is the smallest height that still covers the parent. For example, a 1920x1080 feed
            // (ratio 1.778) in a 1000x1000 holder with no rotation gets h = max(1000, 562.5) =
            // 1000 and width 1778; the RectMask2D crops the excess.
            float h = swap ? Mathf.Max(size.x, size.y / ratio) : Mathf.Max(size.y, size.x / ratio);
            rt.sizeDelta = new Vector2(h * ratio, h);
            rt.localEulerAngles = new Vector3(0, 0, -r);
            // Sebagian perangkat mengirim frame terbalik vertikal.
            _view.uvRect = _cam.videoVerticallyMirrored
                ? new Rect(0, 1, 1, -1)
                : new Rect(0, 0, 1f, 1f);
            // Cermin horizontal lewat localScale holder, bukan _view yang diputar.
            if (_holder != null) _holder.localScale = new Vector3(FlipX ? -1 : 1, 1, 1);
        }

        public byte[] Capture(int maxSide = 1600, int quality = 88)
        {
            if (!Ready) return null;
            // Buffer harus cocok ukuran kamera, bukan target.
            int w = _cam.width, srcH = _cam.height;
            // The pixel buffer is reused across captures and reallocated only when the camera size
            // changes.
            if (_frame == null || _frame.Length != w * srcH) _frame = new Color32[w * srcH];
            var px = _cam.GetPixels32(_frame);
            // Normalises the angle into 0..359, so -90 becomes 270 and matches a switch case.
            int rot = ((_cam.videoRotationAngle % 360) + 360) % 360;
            bool vflip = _cam.videoVerticallyMirrored;
            // dw0 and dh0 are the dimensions after rotation; a 1920x1080 source at 90 degrees
            // gives 1080x1920.
            int dw0 = rot % 180 == 0 ? w : srcH, dh0 = rot % 180 == 0 ? srcH : w;
            // Sisi terpanjang hasil rotasi dibatasi maxSide; tidak pernah diperbesar.
            float scale = Mathf.Min(1f, (float)maxSide / Mathf.Max(dw0, dh0));
            // Neither output side goes below 8 pixels. With maxSide 1600 and a rotated size of
            // 1080x1920, scale = 1600/1920 ≈ 0.833, giving 900x1600.
            int dw = Mathf.Max(8, Mathf.RoundToInt(dw0 * scale));
            int dh = Mathf.Max(8, Mathf.RoundToInt(dh0 * scale));
            var outpx = new Color32[dw * dh];
            bool flip = FlipX;
            for (int y = 0; y < dh; y++)
            {
                // Nearest-neighbour sampling: each output pixel maps back to rotated-space
                // (x/scale, y/scale), clamped to the last column or row.
                int srcY = Mathf.Min(dh0 - 1, (int)(y / scale));
                for (int x = 0; x < dw; x++)
                {
                    int srcX = Mathf.Min(dw0 - 1, (int)(x / scale));
                    // Mirroring is applied in rotated space, so it flips the picture as it appears
                    // upright.
                    if (flip) srcX = dw0 - 1 - srcX;
                    int u, v;
                    // Each case maps the rotated-space coordinate back to a source index u,v in
                    // the camera buffer. At 90 degrees, for example, u = w-1-srcY and v = srcX.
                    switch (rot)
                    {
                        case 90: u = w - 1 - srcY; v = srcX; break;
                        case 180: u = w - 1 - srcX; v = srcH - 1 - srcY; break;
                        case 270: u = srcY; v = srcH - 1 - srcX; break;
                        default: u = srcX; v = srcY; break;
                    }
                    if (vflip) v = srcH - 1 - v;
                    outpx[y * dw + x] = px[v * w + u];
                }
            }
            // RGB24 drops alpha, which JPEG cannot store anyway. The temporary texture is
            // destroyed right after encoding, so only the byte array outlives the call.
            var outTex = new Texture2D(dw, dh, TextureFormat.RGB24, false);
            outTex.SetPixels32(outpx);
            outTex.Apply();
            byte[] bytes = outTex.EncodeToJPG(quality);
            Object.Destroy(outTex);
            return bytes;
        }

        void OnDestroy()
        {
            // The texture is stopped and destroyed together with the component, which releases the
            // camera device.
            if (_cam != null) { _cam.Stop(); Destroy(_cam); }
        }
    }
}
