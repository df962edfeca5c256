/*
 * Drives the scanner mode end to end: joining a room by typed code or by a QR in the camera,
 * licence states gating the shutter, capture into a preview, picking or reading the species,
 * sending to the room, and how camera frames are sized and oriented. Rooms are made over HTTP and
 * their licences written straight into Svc.Rooms. Camera input is an image file in the test's temp
 * folder that Engine.WebcamFile serves as the webcam. Ready puts these together in the order the
 * app needs: room, licence, camera file, then start.
 */
using System.IO;
using System.Threading.Tasks;
using QRCoder;
using UnityEngine;
using Xunit;

namespace AlsaTor.Tests
{
    public class ScannerTests : Scene
    {
        /// <summary>
        /// The download runs on the thread pool and the test blocks until the bytes arrive, so
        /// nothing waits on the engine loop.
        /// </summary>
        byte[] Fetch(string path) => Task.Run(() => Client.GetByteArrayAsync(Svc.Url + path)).GetAwaiter().GetResult();

        /// <summary>
        /// Every room here uses the zoo theme. The returned code is what the scanner joins with.
        /// </summary>
        string NewRoom() => (string)Http("POST", "/api/rooms", new { theme = "zoo", name = "x" })["code"];

        /// <summary>
        /// Writes the licence into the running service directly, with every flag off unless asked.
        /// </summary>
        void Licence(string code, string state, bool active = false, bool consent = false, bool souvenir = false) =>
            Svc.Rooms.SetLicence(code, new AlsaTorServer.Licence { State = state, Active = active, ConsentRequired = consent, SouvenirEnabled = souvenir });

        /// <summary>A camera image: a JPEG, left half red and right half blue, or the given bytes.</summary>
        string Image(string name, int w = 400, int h = 300, byte[] png = null)
        {
            var path = TempFile(name);
            // Pixel index i has column i % w, so with w = 400 columns 0–199 are red and 200–399
            // blue. Given bytes are written as they are, whatever the file name says.
            File.WriteAllBytes(path, png ?? Jpeg(w, h, i => i % w < w / 2 ? new Color32(255, 0, 0, 255) : new Color32(0, 0, 255, 255), 95));
            return path;
        }

        /// <summary>A colouring sheet of `species`: its QR ends with /cetak/&lt;species id&gt;.</summary>
        string Sheet(string species) => Image("sheet.png", png: PngByteQRCodeHelper.GetQRCode("http://kelaslayar.example/cetak/" + species, QRCodeGenerator.ECCLevel.M, 10));

        /// <summary>An active room, the scanner in it, the camera on `photo`.</summary>
        string Ready(string photo, bool consent = false, bool souvenir = false)
        {
            var code = NewRoom();
            // The licence and camera file are set before Start so the scanner finds an active room
            // and a feed on its first check.
            Licence(code, "active", true, consent, souvenir);
            Engine.WebcamFile = photo;
            Start(("mode", "scanner"), ("scan.room", code));
            // Shutter alone is not enough: a shot taken before the feed is ready has no frame to
            // capture.
            Until(() => Find<Transform>("Shutter") != null && Find<CameraFeed>().Ready, 10, "shutter");
            return code;
        }

        [Fact]
        public void JoinByCodeNormalisesRemembersAndBackLeaves()
        {
            var code = NewRoom();
            Start(("mode", "scanner"));
            // Three characters fail the length rule before any lookup is made.
            Run("type AB1", "tap Gabung");
            Until("Kode layar terdiri dari 6 huruf/angka.");
            Run("type ZZZZZZ", "enter");
            Until("Layar tidak ditemukan. Periksa lagi kodenya, ya.");
            // Lower case with a hyphen, e.g. "abc-123" for ABC123, must be accepted. The stored
            // pref equals the plain code, so input is upper-cased and the hyphen dropped.
            Run("type " + code.Substring(0, 3).ToLowerInvariant() + "-" + code.Substring(3).ToLowerInvariant(), "enter");
            Until("Terhubung ke layar Kebun Binatang!");
            Assert.Contains("Layar Kebun Binatang · " + code, Dump());
            Assert.Equal(code, PlayerPrefs.GetString("scan.room"));
            // Start gets no prefs here, so the room showing again means scan.room survived Reset
            // through the prefs file.
            Engine.Reset();
            Start();
            Until("· " + code);
            Run("key Escape", "wait 0.1");
            Assert.Contains("Gabung ke layar besar", Dump());
            Assert.Equal("", PlayerPrefs.GetString("scan.room"));
        }

        [Fact]
        public void JoinByQrOnTheCamera()
        {
            var code = NewRoom();
            // The service's own QR for the room is the camera image, so the scanner joins from it
            // without typing.
            Engine.WebcamFile = Image("qr.png", png: Fetch("/api/rooms/" + code + "/qr.png"));
            Start(("mode", "scanner"));
            Until("Terhubung ke layar Kebun Binatang!");
            Assert.Contains("· " + code, Dump());
            Assert.Equal(code, PlayerPrefs.GetString("scan.room"));
        }

        [Fact]
        public void InactiveLicenceBlocksTheShutterUntilCobaLagi()
        {
            var code = NewRoom();
            Engine.WebcamFile = Image("page.jpg");
            // With no licence set, the room is joined but stays unconnected and offers no shutter.
            Start(("mode", "scanner"), ("scan.room", code));
            Until("Layar belum terhubung");
            Assert.Null(Find<Transform>("Shutter"));
            Licence(code, "suspended");
            Run("tap Coba lagi");
            Until("Layar sedang dinonaktifkan");
            Licence(code, "active", true);
            Run("tap Coba lagi");
            Until(() => Find<Transform>("Shutter") != null && Find<CameraFeed>().Ready, 10, "shutter");
            // The licence expires after the shutter is already up, so the check must run again
            // when the photo is sent, not only on joining.
            Licence(code, "expired");
            Run("tap Shutter");
            Until("Layar ini belum aktif. Minta guru mengaktifkannya dulu, ya.");
            Until("Masa aktif layar habis");
            Assert.Null(Find<Transform>("Shutter"));
        }

        [Fact]
        public void ShutterScansTheFrameIntoAPreviewInTheRoomsWorld()
        {
            Ready(Image("page.jpg"));
            Run("tap Shutter");
            // Checked without Until: the progress text must show in the same command as the tap.
            Assert.Contains("Menghidupkan gambarmu…", Dump());
            Until("Ini hewanmu!");
            Until(() => Find<CreatureActorPreview>() != null, 10, "preview");
            Assert.NotNull(Find<ZooWorld>());
            // The preview is staged in the room's zoo world under its own name, not the live room
            // scene.
            Assert.Equal("PreviewStage", Find<ZooWorld>().name);
        }

        [Fact]
        public void PreviewAsksTheSpeciesFlipsRetakesAndKnowsTemplates()
        {
            // A plain red/blue frame carries no QR, so the species has to be asked. The list holds
            // one animal and leaves out another.
            Ready(Image("page.jpg"));
            Run("tap Shutter");
            Until("Hewan apa yang kamu gambar?");
            Assert.Contains("Harimau", Dump());
            Assert.DoesNotContain("Ubur-ubur", Dump());
            // Escape closes the picker. Sending without a species brings back a prompt and then
            // the picker.
            Run("key Escape", "wait 0.1", "tap Kirim ke layar!");
            Until("Pilih dulu hewan apa yang kamu gambar, ya!");
            Until("Hewan apa yang kamu gambar?");
            Run("tap Harimau");
            Until("<b>Harimau</b>");
            // The sign of localScale.x shows the facing: above 0.1 once grown, below −0.1 after
            // Balik mirrors it.
            Until(() => Find<CreatureActorPreview>()?.transform.localScale.x > 0.1f, 5, "preview grown");
            Run("tap Balik");
            Until(() => Find<CreatureActorPreview>()?.transform.localScale.x < -0.1f, 5, "flipped");
            // The camera file changes before Ulangi so the retake sees the sheet. Its QR names
            // gajah, so the name appears with no picker.
            Engine.WebcamFile = Sheet("gajah");
            Run("tap Ulangi");
            Until(() => Find<Transform>("Shutter") != null && Find<CameraFeed>().Ready, 10, "shutter");
            Run("tap Shutter");
            Until("<b>Gajah</b>");
            // A second of frames, then neither the change-species button nor the picker may appear
            // for a species read from a QR.
            Run("wait 1");
            Assert.DoesNotContain("Ganti hewan", Dump());
            Assert.DoesNotContain("Hewan apa yang kamu gambar?", Dump());
        }

        [Fact]
        public void ReleaseSendsTheMakerAndShowsTheSouvenir()
        {
            // Consent and souvenir are both switched on for the room, so the send needs the
            // consent tap and ends on the souvenir screen.
            var code = Ready(Sheet("kucing"), consent: true, souvenir: true);
            Run("tap Shutter");
            Until("<b>Kucing</b>");
            Run("type Aisyah 2B", "tap Consent", "tap Kirim ke layar!");
            Until("Terkirim!");
            Assert.Contains("Rp 15.000", Dump());
            Until(() => Find<UnityEngine.UI.RawImage>("Img")?.texture != null, 5, "souvenir QR");
            // The listing is read with after=0 and wait=0 so it returns at once. The creature must
            // already be live with the typed artist and the QR's species.
            Assert.Contains(Http("GET", "/api/rooms/" + code + "/creatures?after=0&wait=0")["creatures"],
                c => (string)c["artist"] == "Aisyah 2B" && (string)c["status"] == "live" && (string)c["species"] == "kucing");
            Run("tap Foto gambar lain");
            Until(() => Find<Transform>("Shutter") != null, 5, "shutter");
        }

        [Fact]
        public void CaptureKeepsOrientationAndLimitsTheLongestSide()
        {
            // 2400×1200 has its longest side horizontal, with the left half red.
            Engine.WebcamFile = Image("wide.jpg", 2400, 1200);
            Start(("mode", "scanner"));
            Until(() => Find<CameraFeed>()?.Ready == true, 5, "camera");
            var feed = Find<CameraFeed>();
            Texture2D Shot(int maxSide) { var t = new Texture2D(2, 2); Assert.True(t.LoadImage(feed.Capture(maxSide))); return t; }
            // Rows run bottom-up, so row height − 1 is the top. Index (h − 1) * w + 5 is the pixel
            // five columns in from the top-left corner.
            Color32 TopLeft(Texture2D t) => t.GetPixels32()[(t.height - 1) * t.width + 5];
            var small = Shot(720);
            // The longest side 2400 is scaled to 720 and the other side keeps the ratio: 1200 ×
            // 720 / 2400 = 360.
            Assert.Equal((720, 360), (small.width, small.height));
            Assert.True(TopLeft(small).r > 200 && TopLeft(small).b < 60);
            var full = Shot(4000);
            // A limit above the image size leaves it at its own size, not enlarged.
            Assert.Equal((2400, 1200), (full.width, full.height));
            // FlipX is static, so it is set back to false right away or every later shot would be
            // mirrored.
            CameraFeed.FlipX = true;
            Assert.True(TopLeft(Shot(720)).b > 200);
            CameraFeed.FlipX = false;
            Engine.WebcamRotation = 90;
            var turned = Shot(720);
            Assert.Equal((360, 720), (turned.width, turned.height));
            // After a 90° turn the frame is 360×720, with red at the top-left and blue at index 5
            // in the bottom row. The left half ends up on top.
            Assert.True(TopLeft(turned).r > 200 && turned.GetPixels32()[5].b > 200);
        }
    }
}
