/*
 * UI tests for the display screen, which show a room's creatures. Each test builds a room through
 * the service's HTTP API or its room store, starts the display with saved preferences, and drives
 * it with text commands, waiting on the world's creatures, the dumped UI text and the log.
 * Phone-side actions go through the same HTTP routes: scanning a drawing and releasing it.
 * Changing a room's licence or theme on the service, or pointing the client at an address where
 * nothing answers, checks that the screen reacts while it is running.
 */
using System;
using System.Linq;
using System.Net.Http;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace AlsaTor.Tests
{
    using Licence = AlsaTorServer.Licence;

    public class DisplayTests : Scene
    {
        /// <summary>
        /// A licence marked active, for tests that need the screen's full view.
        /// </summary>
        static readonly Licence Active = new Licence { State = "active", Active = true };
        static World W => Find<World>();
        /// <summary>
        /// Counts creatures that still exist: a destroyed Unity object tests false, so removed
        /// actors drop out before the list catches up. With no World it is 0.
        /// </summary>
        static int Live => W == null ? 0 : W.Actors.Count(a => a);

        (string code, string token) NewRoom(string theme, Licence licence = null)
        {
            var r = Http("POST", "/api/rooms", new { theme, name = "kelas 2B" });
            // The room store is changed directly because the HTTP create call takes only a theme
            // and a name.
            if (licence != null) Svc.Rooms.SetLicence((string)r["code"], licence);
            return ((string)r["code"], (string)r["token"]);
        }

        void Show(string code, string token, int creatures = 2)
        {
            // Saving the room code and token as preferences makes the display resume that room
            // instead of opening the picker.
            Start(("mode", "display"), ("room.code", code), ("room.token", token));
            // A fresh room is expected to hold two creatures. Callers that release drawings before
            // showing the room pass a larger count, as with 3 after one release.
            Until(() => Live == creatures, 15, creatures + " creatures");
        }

        /// <summary>A scan of a plain drawing as that species, released by its maker, as a phone would.</summary>
        string Release(string code, string species, string artist)
        {
            // The form fields match what the scan route reads: an image under "photo" and the
            // species name.
            var form = new MultipartFormDataContent { { new ByteArrayContent(Drawing()), "photo", "photo.jpg" }, { new StringContent(species), "species" } };
            var id = (string)Http("POST", "/api/rooms/" + code + "/scan", content: form)["creature"]["id"];
            // Releasing with consent is what lets the creature reach the display; the returned id
            // is used to find its actor.
            Http("POST", "/api/creatures/" + id + "/release", new { name = artist, consent = true });
            return id;
        }

        /// <summary>
        /// Invariant formatting keeps the decimal point a dot, so the command parses under any
        /// culture.
        /// </summary>
        static void Click(Vector2 screen) => Run(FormattableString.Invariant($"click {screen.x} {screen.y}"));

        void ClickOn(CreatureActor a)
        {
            Vector2 p = default;
            // The point is recomputed on each poll because the creature keeps moving. The last
            // value assigned inside the predicate, taken where no UI covers it, is the one
            // clicked.
            Until(() => !EventSystem.IsOverUi(p = W.Cam.WorldToScreenPoint(a.Mesh.Renderer.bounds.center)), 15, "a clear view of " + a.name);
            Click(p);
        }

        /// <summary>
        /// Lists the room's creatures without waiting for new ones and returns the status of the
        /// one with this id. First throws if the id is absent.
        /// </summary>
        string Status(string code, string id) =>
            (string)Http("GET", "/api/rooms/" + code + "/creatures?after=0&wait=0")["creatures"].First(c => (string)c["id"] == id)["status"];

        [Fact]
        public void PickingAWorldMakesARoomAndShowsIt()
        {
            // No saved room, so the display starts at the world picker.
            Start(("mode", "display"));
            Until("Pilih dunia untuk layar ini");
            Run("tap Akuarium");
            Until("Hubungkan layar ini");
            var code = PlayerPrefs.GetString("room.code");
            var room = Http("GET", "/api/rooms/" + code);
            Assert.Equal("aquarium", (string)room["theme"]);
            // A room made from the picker is named after the device.
            Assert.Equal(SystemInfo.deviceName, (string)room["name"]);
            Assert.NotEqual("", PlayerPrefs.GetString("room.token"));
            Assert.IsType<AquariumWorld>(W);
            Assert.NotNull(Find<Transform>("HUD"));
            // The room code is shown split after three characters, so "ABCDEF" appears as "ABC
            // DEF".
            Assert.Contains(code.Substring(0, 3) + " " + code.Substring(3), Dump());
        }

        [Fact]
        public void ALaterStartResumesTheSavedRoom()
        {
            var (code, token) = NewRoom("zoo");
            Show(code, token);
            Assert.IsType<ZooWorld>(W);
            Assert.DoesNotContain("Pilih dunia", Dump());
        }

        [Fact]
        public void AForgottenRoomGoesBackToThePickerAndAMissingServiceIsRetried()
        {
            // A code the service does not know must send the display back to the picker and clear
            // the saved code.
            Start(("mode", "display"), ("room.code", "ZZZZZZ"), ("room.token", "x"));
            Until("Layar lama tidak ditemukan. Pilih tema lagi.");
            Assert.Contains("Pilih dunia untuk layar ini", Dump());
            Assert.Equal("", PlayerPrefs.GetString("room.code"));

            // The engine is reset so the second start does not carry over objects or preferences
            // from the first.
            Engine.Reset();
            var (code, token) = NewRoom("aquarium");
            // No server answers at this address, so the display must keep retrying. Restoring the
            // service URL must then let it connect without a restart.
            Api.Override = "http://127.0.0.1:9";
            Start(("mode", "display"), ("room.code", code), ("room.token", token));
            Until("Menghubungkan ulang… (Tidak bisa terhubung ke server.");
            Api.Override = Svc.Url;
            Until("Hubungkan layar ini", 15);
        }

        [Fact]
        public void LiveCreaturesComeMoveAndLeave()
        {
            var (code, token) = NewRoom("aquarium");
            Show(code, token);
            var actors = W.Actors.ToList();
            // An aquarium room's two starting creatures use the radial and spine rigs. They are
            // sorted so the order they spawned in does not matter.
            Assert.Equal(new[] { "radial", "spine" }, actors.Select(a => a.Mesh.Rig.kind).OrderBy(k => k));
            var at = actors.Select(a => a.transform.position).ToList();
            var skin = actors[0].GetComponent<MeshFilter>().sharedMesh.vertices[0];
            Run("wait 0.5");
            // Every creature has moved, and the first one's mesh vertices have changed, so its
            // skin is being deformed as well as its position.
            Assert.All(actors, a => Assert.NotEqual(at[actors.IndexOf(a)], a.transform.position));
            Assert.NotEqual(skin, actors[0].GetComponent<MeshFilter>().sharedMesh.vertices[0]);

            // Deleting needs the room token. The destroyed actor must test false and leave exactly
            // one live creature.
            Http("DELETE", "/api/creatures/" + actors[0].Info.id, token: token);
            Until(() => Live == 1 && !actors[0]);

            Http("PATCH", "/api/rooms/" + code, new { theme = "zoo" }, token);
            // A theme change on the service swaps the whole world for a new one with its own
            // creatures.
            Until(() => W is ZooWorld && Live == 2);
            Assert.Equal(new[] { "fly", "quad" }, W.Actors.Select(a => a.Mesh.Rig.kind).OrderBy(k => k));

            // While the service cannot be reached, the licence is changed. The disconnect notice
            // must appear, then vanish once the real URL is back.
            Api.Override = "http://127.0.0.1:9";
            Svc.Rooms.SetLicence(code, new Licence());
            Until("Koneksi terputus. Mencoba lagi…");
            Api.Override = Svc.Url;
            Until(() => !Dump().Contains("Koneksi terputus"), 15);
        }

        [Fact]
        public void AReleasedCreatureArrivesWithItsShowAndRibbon()
        {
            var (code, token) = NewRoom("zoo", Active);
            Show(code, token);
            var id = Release(code, "kupu-kupu", "Aisyah");
            Until(() => Find<EntranceShow>() != null);
            var actor = W.Find(id);
            Assert.Equal("wings", actor.Mesh.Rig.kind);
            // The new creature is held while its entrance show plays.
            Assert.True(actor.Held);
            Until("Hore! <color=#7C5CFF>Kupu-kupu</color> baru dari <color=#E5484D>Aisyah</color>!");
            Until(() => Find<EntranceShow>() == null && !actor.Held);
        }

        [Fact]
        public void ArrivalsTakeTheirTurnOneAtATime()
        {
            var (code, token) = NewRoom("zoo", Active);
            Show(code, token);
            // With an empty artist the announcement uses the phrasing without a name.
            var first = Release(code, "siput", "");
            var second = Release(code, "gajah", "Budi");
            Until(() => Live == 4);
            Assert.Equal("blob", W.Find(first).Mesh.Rig.kind);
            bool announced = false;
            Until(() =>
            {
                // At no time may two entrance shows run together; arrivals queue.
                Assert.True(UnityEngine.Object.FindObjectsByType<EntranceShow>(FindObjectsSortMode.None).Length <= 1);
                // The announcement is shown only for a while, so having seen it is remembered
                // across polls.
                announced |= Dump().Contains("Hore! Ada <color=#7C5CFF>Siput</color> baru!");
                return announced && Find<EntranceShow>() == null && !W.Find(first).Held && !W.Find(second).Held;
            }, 20, "both arrivals");
        }

        [Fact]
        public void TheLicenceDecidesWhatTheScreenShows()
        {
            var (code, token) = NewRoom("aquarium");
            Show(code, token);
            Until("Hubungkan layar ini");
            Assert.Contains(code.Substring(0, 3) + " " + code.Substring(3), Dump());
            // Waits until the image in the Pair panel has its texture loaded.
            Until(() => Find<Transform>("Pair").GetComponentInChildren<RawImage>().texture != null);
            // Without an active licence the call to send drawings stays hidden.
            Assert.DoesNotContain("Kirim gambarmu!", Dump());

            Svc.Rooms.SetLicence(code, new Licence { State = "expired" });
            Until("Masa aktif layar sudah habis");
            Svc.Rooms.SetLicence(code, new Licence { State = "suspended" });
            Until("Layar sedang dinonaktifkan");
            // A suspended screen hides the pairing panel as well.
            Assert.DoesNotContain("Hubungkan layar ini", Dump());
            Svc.Rooms.SetLicence(code, new Licence { State = "active", Active = true, Trial = true, DaysLeft = 12 });
            Until("Uji coba gratis · 12 hari lagi");
            Until("Kirim gambarmu!");
        }

        [Fact]
        public void SettingsChangeTheThemeTheQrAndTheSound()
        {
            var (code, token) = NewRoom("aquarium", Active);
            Show(code, token);
            Until(() => Log.Any(l => l.StartsWith("[VISOR] music music-aquarium playing=True")));
            Until("Kirim gambarmu!");
            Run("key Escape", "wait 0.1");
            Assert.Contains("Pengaturan Layar", Dump());
            Run("tap Sembunyikan QR", "wait 0.1");
            Assert.DoesNotContain("Kirim gambarmu!", Dump());
            // Defaulting to 1 proves that a 0 was actually written.
            Assert.Equal(0, PlayerPrefs.GetInt("display.qr", 1));

            // Each setting needs the gear menu reopened first.
            Run("tap ic_gear", "tap Musik: Nyala");
            Until("Musik latar dimatikan");
            Assert.Equal(0, PlayerPrefs.GetInt("music", 1));
            Assert.False(Find<Music>().GetComponent<AudioSource>().isPlaying);
            Run("tap ic_gear", "tap Suara efek: Nyala");
            Until("Suara efek dimatikan");
            Assert.Equal(0, PlayerPrefs.GetInt("sfx", 1));

            Run("tap ic_gear", "tap Ganti ke Kebun Binatang");
            Until("Tema diganti ke Kebun Binatang");
            Until(() => W is ZooWorld && Live == 2);
            // Switching the theme from the settings also changes the room on the service.
            Assert.Equal("zoo", (string)Http("GET", "/api/rooms/" + code)["theme"]);
        }

        [Fact]
        public void SettingsDeleteClearRenewAndLeave()
        {
            var (code, token) = NewRoom("zoo", Active);
            var drawn = Release(code, "gajah", "Budi");
            // Two starting creatures plus the drawing released above.
            Show(code, token, 3);
            Run("key Escape", "tap Mode hapus");
            Until("Ketuk hewan yang ingin dihapus.");
            // The removal check uses a starting creature rather than a drawing made by a student.
            var seed = W.Actors.First(a => a.Info.source == "seed");
            ClickOn(seed);
            Until("Hapus " + seed.Info.speciesName + "?");
            Run("tap Ya");
            // Removal is checked both on the service, as a status, and on screen, as a destroyed
            // actor.
            Until(() => Status(code, seed.Info.id) == "removed" && !seed);

            Run("key Escape", "tap Bersihkan karya", "tap Ya");
            Until("Karya siswa dibersihkan.");
            Until(() => Live == 1);
            // Clearing student work removes only drawings, so the one live creature left is a
            // starting creature.
            Assert.Equal("removed", Status(code, drawn));

            Run("key Escape", "tap Layar baru", "tap Ya");
            Until("Pilih dunia untuk layar ini");
            Run("tap Akuarium");
            // Room codes are six characters; the new room must differ from the old one.
            Until(() => PlayerPrefs.GetString("room.code").Length == 6);
            Assert.NotEqual(code, PlayerPrefs.GetString("room.code"));

            Until("Hubungkan layar ini");
            Run("key Escape", "tap Menu utama");
            Until("Gambar anak-anak jadi hidup!");
            Assert.Equal("home", PlayerPrefs.GetString("mode"));
            Assert.False(Find<Music>().GetComponent<AudioSource>().isPlaying);
        }

        [Fact]
        public void WorldsBuildTheirSceneryAndAnswerTaps()
        {
            var (code, token) = NewRoom("zoo", Active);
            Show(code, token);
            Assert.NotNull(Find<SpriteRenderer>("zoo_fence"));
            Assert.NotNull(Find<Transform>("sway zoo_flower"));
            var fx = Find<Transform>("FX");
            // The first candidate point that is neither under UI nor inside a creature is used.
            // First throws if every point is covered.
            var empty = new[] { new Vector2(300, 700), new Vector2(1500, 650), new Vector2(900, 800), new Vector2(600, 300) }
                .First(p => !EventSystem.IsOverUi(p) && !W.Actors.Any(a => a.Contains(W.Cam.ScreenToWorldPoint(p))));
            int before = fx.GetComponentsInChildren<SpriteRenderer>().Length;
            Click(empty);
            // A tap on empty scenery must spawn at least six effect sprites under FX.
            Assert.True(fx.GetComponentsInChildren<SpriteRenderer>().Length >= before + 6);

            var bird = W.Actors.First(a => a.IsFlyer);
            ClickOn(bird);
            Until(() => bird.Tag != null);
            // Tapping a flyer opens a tag naming its species.
            Assert.Contains(bird.Info.speciesName, bird.Tag.GetComponentInChildren<Text>().text);

            Http("PATCH", "/api/rooms/" + code, new { theme = "aquarium" }, token);
            Until(() => W is AquariumWorld && Live == 2);
            Assert.NotNull(Find<SpriteRenderer>("aq_sand"));
            // Both themes' music must have played: the zoo's before the switch and the aquarium's
            // after it.
            Until(() => Log.Any(l => l.StartsWith("[VISOR] music music-zoo playing=True")) && Log.Any(l => l.StartsWith("[VISOR] music music-aquarium playing=True")));
        }
    }
}
