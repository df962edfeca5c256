/*
 * A single Unity screen drives a child from linking to a shared display, through photographing a
 * drawn page, to sending the resulting creature to that display. All of its views are built in
 * code, and `Go` is the one place that switches the `Step` value, wipes `Root` and calls the
 * matching builder. Server calls (`Api.Room`, `Api.Scan`, adjust, release) feed shared fields such
 * as `_room`, `_scan`, `_species` and `_souvenir`, which later builders read. The `_busy` flag is
 * shared by `Shoot`, `Adjust` and `Release`, so only one of those requests runs at a time. A
 * preview scene object (`_stage`) outlives the Preview and Sent views and is torn down whenever
 * any other step is entered.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace AlsaTor
{
    /// <summary>
    /// Scan-and-release flow: join a screen by QR or code -> one tap to capture
    /// a whole page -> preview the creature -> release it onto the big screen.
    /// </summary>
    public class ScannerScreen : AppScreen
    {
        /// <summary>
        /// Join leads to Camera, which leads to Working; Working ends in Preview on success or
        /// falls back to Camera or Join on error; Preview leads to Sent, and Sent returns to
        /// Camera.
        /// </summary>
        enum Step { Join, Camera, Working, Preview, Sent }

        /// <summary>
        /// The step currently on screen. `ClearStage` also reads it to decide which server
        /// resources may be released.
        /// </summary>
        Step _step;
        /// <summary>
        /// The joined room, or null when no screen is linked. The Camera, Preview and Sent builders
        /// read it without a null check, so they must run only after a room is set.
        /// </summary>
        RoomInfo _room;
        /// <summary>
        /// Added in `Start` and attached anew to each Join or Camera layer.
        /// </summary>
        CameraFeed _feed;
        /// <summary>
        /// The root of the current view. `Go` replaces it on every step change, so builders hang
        /// their widgets here and not on `Root`.
        /// </summary>
        RectTransform _layer;
        /// <summary>
        /// Cleared in `OnDestroy`. `Go` then refuses to build, which turns late async continuations
        /// into no-ops.
        /// </summary>
        bool _alive = true;
        // A headless run passes the capture on the command line (-scanfile) and
        // has no camera device, so `_feed.Ready` never becomes true. Interactive
        // devices stay false.
        bool _autoShoot =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-scanfile") >= 0;

        /// <summary>
        /// `_qrBusy` stops `Update` from starting a second QR decode while one is in flight.
        /// `_qrNext` is the earliest unscaled time for the next poll.
        /// </summary>
        bool _qrBusy;
        float _qrNext;

        /// <summary>
        /// The latest scan or adjust result. The preview, `Adjust` and `Release` all use its
        /// creature id.
        /// </summary>
        ScanResult _scan;
        SpeciesInfo _species;
        /// <summary>
        /// `_stage` is the preview scene root and `_preview` is the creature actor on it. Both are
        /// nulled together in `ClearStage`.
        /// </summary>
        GameObject _stage;
        CreatureActorPreview _preview;
        InputField _nameField;
        /// <summary>
        /// Kept apart from `_nameField` so the typed name survives the field being rebuilt on
        /// relayout. It is reset after a successful release.
        /// </summary>
        string _typedName = "";
        /// <summary>
        /// A one-shot request to pop the species picker when the preview first appears.
        /// </summary>
        bool _askSpecies;
        bool _speciesChosen;
        /// <summary>
        /// Set by `Shoot`, `Adjust` and `Release` while their server call runs. Each one returns
        /// early if the flag is already set.
        /// </summary>
        bool _busy;
        Souvenir _souvenir;
        /// <summary>
        /// The consent checkbox state. It is sent with the release and then reset to false for the
        /// next child.
        /// </summary>
        bool _consent;

        /// <summary>
        /// `Boot` is not awaited, so the screen is empty until the saved room has been checked.
        /// </summary>
        void Start()
        {
            AppRoot.LockLandscape(false);
            // Records the scanner mode in PlayerPrefs under the key `mode`.
            PlayerPrefs.SetString("mode", "scanner");
            _feed = gameObject.AddComponent<CameraFeed>();
            Boot();
        }

        /// <summary>
        /// `_alive` is cleared before `ClearStage` so that any pending async work finishing
        /// afterwards cannot rebuild UI on a destroyed screen.
        /// </summary>
        protected override void OnDestroy()
        {
            _alive = false;
            ClearStage();
            base.OnDestroy();
        }

        /// <summary>
        /// Rebuilding re-enters the current step. For Preview and Sent, `Go` keeps the stage, so
        /// only the 2D widgets are laid out again.
        /// </summary>
        protected override void Rebuild() => Go(_step);

        public override void OnBack()
        {
            // Back from Camera unlinks the room and forgets the saved code. Preview and Sent
            // return to the camera. Join, Working and any other step leave for the home screen.
            switch (_step)
            {
                case Step.Join: App.Show<HomeScreen>(); break;
                case Step.Camera:
                    if (_room != null) { _room = null; PlayerPrefs.DeleteKey("scan.room"); Go(Step.Join); }
                    break;
                case Step.Preview:
                case Step.Sent:
                    Go(Step.Camera); break;
                default: App.Show<HomeScreen>(); break;
            }
        }

        // ---------------- navigation ----------------

        async Task Boot()
        {
            // A room code saved by an earlier `Join` lets the app skip straight to the camera.
            var code = PlayerPrefs.GetString("scan.room");
            if (!string.IsNullOrEmpty(code))
            {
                try { _room = await Api.Room(code); }
                catch (ApiException e)
                {
                    // A 404 means the room no longer exists, so the saved code is dropped
                    // silently. Other errors are shown, and the code is kept for the next launch.
                    if (e.Status == 404) PlayerPrefs.DeleteKey("scan.room");
                    else App.Toast(e.Message, true, 3.5f);
                }
            }

            Go(_room == null ? Step.Join : Step.Camera);
        }

        void Go(Step step)
        {
            // Async callers such as `Boot`, `Join` and `Shoot` may finish after the screen is
            // destroyed. This check keeps them from building into it.
            if (!_alive) return;
            // `_step` is set before `ClearStage` runs, so `ClearStage` judges by the step being
            // entered, not the one being left.
            _step = step;
            Ui.Clear(Root);
            // Every step gets a fresh full-screen layer named after the step. Builders add only to
            // this layer.
            _layer = Ui.Stretch(Ui.Rect(Root, step.ToString()), 0, 0, 0, 0);

            // Keep the stage alive for the dramatic beat, else tear it down.
            if (step != Step.Preview && step != Step.Sent) ClearStage();

            switch (step)
            {
                case Step.Join: BuildJoin(); break;
                case Step.Camera: BuildCamera(); break;
                case Step.Working: BuildWorking(); break;
                case Step.Preview: BuildPreview(); break;
                case Step.Sent: BuildSent(); break;
            }
        }

        // ---------------- join: find your screen ----------------

        RectTransform TopBar(string title, Action back)
        {
            // The bar is anchored across the top edge. A width delta of -48 leaves a 24-unit
            // margin on each side, and the bar hangs 32 units below the top.
            var bar = Ui.Rect(_layer, "TopBar");
            bar.anchorMin = new Vector2(0, 1); bar.anchorMax = new Vector2(1, 1);
            bar.pivot = new Vector2(0.5f, 1); bar.sizeDelta = new Vector2(-48, 120);
            bar.anchoredPosition = new Vector2(0, -32);

            Ui.Place((RectTransform)Ui.IconButton(bar, "ic_back", Palette.A(Palette.Ink, 0.55f), Palette.White, back, 110).transform,
                new Vector2(0, 0.5f), Vector2.zero, new Vector2(110, 110));

            var mid = Ui.Panel(bar, "Title", Palette.A(Palette.Ink, 0.55f), 50);
            // The title pill sits 130 units right of the bar's left edge, past the 110-wide back
            // button, and is narrower in portrait (760) than in landscape (900).
            Ui.Place((RectTransform)mid.transform, new Vector2(0, 0.5f), new Vector2(130, 0),
                new Vector2(App.Portrait ? 760 : 900, 100));
            Ui.Stretch((RectTransform)Ui.Label(mid.transform, title, 36, Palette.White).transform, 36, 0, 36, 0);
            return bar;
        }

        void BuildJoin()
        {
            // The camera runs on the Join step too, so `Update` can poll frames for the screen's
            // QR code.
            _feed.Attach(_layer);
            // The continuation is posted back to the captured synchronization context so the toast
            // is raised on Unity's main thread. It is skipped if the screen died or already left
            // Join.
            _feed.StartCamera().ContinueWith(t =>
            {
                if (!t.Result && _alive && _step == Step.Join)
                    App.Toast(_feed.Error + " Ketik kode layar di bawah.", true, 6);
            }, TaskScheduler.FromCurrentSynchronizationContext());
            TopBar("Gabung ke layar besar", () => App.Show<HomeScreen>());

            // Centre target to line the QR up with.
            var target = Ui.Panel(_layer, "Target", Color.clear);
            Ui.Place((RectTransform)target.transform, new Vector2(0.5f, 0.58f), Vector2.zero, new Vector2(560, 560));
            Corners((RectTransform)target.transform, Palette.Sun);

            // Fallback entry for when the QR cannot be decoded.
            var sheet = (RectTransform)Ui.Panel(_layer, "Sheet", Palette.Paper, 56).transform;
            sheet.anchorMin = sheet.anchorMax = new Vector2(0.5f, 0);
            sheet.pivot = new Vector2(0.5f, 0);
            sheet.sizeDelta = new Vector2(App.Portrait ? 1000 : 1100, 470);
            sheet.anchoredPosition = new Vector2(0, 32);
            Ui.VStack(sheet, 20, TextAnchor.UpperCenter, 44);

            Ui.Size(Ui.Label(sheet, "Arahkan kamera ke <b>QR di layar besar</b>", 42, Palette.Ink, TextAnchor.MiddleCenter), -1, 60);
            Ui.Size(Ui.Label(sheet, "atau ketik kode 6 huruf yang tampil di layar:", 32, Palette.InkSoft, TextAnchor.MiddleCenter), -1, 44);

            var row = Ui.Rect(sheet, "Row");
            Ui.Size(row, -1, 120);
            Ui.HStack(row, 20, TextAnchor.MiddleCenter);
            var input = Ui.Input(row, "ABC123", 52);
            input.characterLimit = 7;                       // ABC-123 tolerated.
            input.contentType = InputField.ContentType.Alphanumeric;
            // Forcing upper case re-enters this listener once with the changed text. Then `up`
            // equals `v` and the loop stops.
            input.onValueChanged.AddListener(v =>
            {
                var up = v.ToUpperInvariant();
                if (up != v) input.text = up;
            });
            Ui.Size(input, App.Portrait ? 520 : 600, 120);
            // `onEndEdit` also fires when the field simply loses focus. Checking for Return or
            // keypad Enter makes only an explicit submit join.
            input.onEndEdit.AddListener(v =>
            {
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) Join(v);
            });
            Ui.Size(Ui.Button(row, "Gabung", Palette.Grape, Palette.White,
                () => Join(input.text), "ic_check", 42, 40), 330, 120);
        }

        /// <summary>
        /// On a headless run, the first Camera step reached after 3 seconds of unscaled time fires
        /// one automatic capture, and the flag is then cleared so it cannot repeat.
        /// </summary>
        void Update()
        {
            if (_step == Step.Camera && _autoShoot && Time.unscaledTime > 3f)
            {
                _autoShoot = false;
                Shoot();
            }

            // QR polling runs only on the Join step, with a live camera and no decode in flight,
            // at most once every 0.9 seconds. For example, a poll at 10.0 seconds sets the next
            // one for 10.9 or later.
            if (_step != Step.Join || _qrBusy || !_feed.Ready) return;
            if (Time.unscaledTime < _qrNext) return;
            _qrNext = Time.unscaledTime + 0.9f;
            ScanQr();
        }

        async Task ScanQr()
        {
            _qrBusy = true;
            try
            {
                // The capture passed to `Capture` is smaller (720, 75) than the page shot taken in
                // `Shoot` (1600, 88).
                var jpg = _feed.Capture(720, 75);
                if (jpg == null) return;
                var result = await Api.DecodeQr(jpg);
                // The step is checked again after the decode because the child may have typed a
                // code and joined while the request was out.
                if (result.found && _step == Step.Join) await Join(result.code);
            }
            catch (ApiException) { /* best effort; manual code still works */ }
            finally { _qrBusy = false; }
        }

        async Task Join(string code)
        {
            // The code is normalised before the length check. For example, " abc 123" becomes
            // "ABC123", which has 6 characters and passes.
            code = (code ?? "").Replace(" ", "").ToUpperInvariant();
            if (code.Length != 6) { App.Toast("Kode layar terdiri dari 6 huruf/angka.", true, 3.5f); return; }
            try
            {
                _room = await Api.Room(code);
                // The room's own code is stored, not the typed text, and `PlayerPrefs.Save` writes
                // it out at once so a relaunch lands back on this room.
                PlayerPrefs.SetString("scan.room", _room.code);
                PlayerPrefs.Save();
                App.Toast("Terhubung ke layar " + _room.themeName + "!");
                Go(Step.Camera);
            }
            catch (ApiException e) { App.Toast(e.Message, true, 3.5f); }
        }

        // ---------------- camera: one-tap whole-page capture ----------------

        void BuildCamera()
        {
            _feed.Attach(_layer);
            _feed.StartCamera().ContinueWith(t =>
            {
                if (!t.Result && _alive) App.Toast(_feed.Error, true, 6);
            }, TaskScheduler.FromCurrentSynchronizationContext());

            // The back arrow here unlinks the room, the same as the system back on this step.
            TopBar("Layar " + _room.themeName + " · " + _room.code,
                () => { _room = null; PlayerPrefs.DeleteKey("scan.room"); Go(Step.Join); });

            bool portrait = App.Portrait;
            var guide = Ui.Rect(_layer, "Guide");
            Ui.Place(guide, new Vector2(0.5f, 0.55f), Vector2.zero,
                portrait ? new Vector2(940, 665) : new Vector2(1240, 877));
            Corners(guide, Palette.White);

            // A short hint between the guide and the capture button.
            var hint = (RectTransform)Ui.Panel(_layer, "Hint", Palette.A(Palette.Ink, 0.6f), 40).transform;
            // The hint shares the guide's anchor and sits 70 units below the guide's half height.
            // In portrait that gives -665 / 2 - 70 = -402.5.
            Ui.Place(hint, new Vector2(0.5f, 0.55f), new Vector2(0, (portrait ? -665 : -877) / 2f - 70), new Vector2(portrait ? 960 : 1240, 96));
            Ui.Stretch(Ui.Label(hint, "Foto seluruh kertas, tegak lurus, cahaya terang", 34, Palette.White, TextAnchor.MiddleCenter).GetComponent<RectTransform>(), 20, 0, 20, 0);

            // An inactive licence blocks scanning and says why.
            var lic = _room.licence;
            // A null licence does not block anything. Only a licence present with `active` false
            // replaces the shutter with this notice.
            if (lic != null && !lic.active)
            {
                var notice = (RectTransform)Ui.Panel(_layer, "Blocked", Palette.Paper, 48).transform;
                Ui.Place(notice, new Vector2(0.5f, 0), new Vector2(0, 40),
                    new Vector2(portrait ? 1000 : 1100, 300), new Vector2(0.5f, 0));
                Ui.VStack(notice, 12, TextAnchor.MiddleCenter, 40);
                // The headline depends on `lic.state`: "unclaimed" and "suspended" each get their
                // own line, and any other state gets the expired message.
                Ui.Size(Ui.Label(notice, lic.state == "unclaimed" ? "Layar belum terhubung" :
                        lic.state == "suspended" ? "Layar sedang dinonaktifkan" : "Masa aktif layar habis",
                    48, Palette.Coral, TextAnchor.MiddleCenter), -1, 64);
                Ui.Size(Ui.Label(notice, lic.state == "unclaimed"
                        ? "Minta guru menghubungkan layar di kelaslayar.example/dasbor, lalu coba lagi."
                        : "Minta guru memperpanjang di kelaslayar.example/dasbor, lalu coba lagi.",
                    32, Palette.InkSoft, TextAnchor.MiddleCenter), -1, 90);
                Ui.Size(Ui.Button(notice, "Coba lagi", Palette.Sun, Palette.Ink,
                    () => Boot(), "ic_retake", 36, 40), -1, 96);
                // Returning here means no shutter is built while the licence is inactive.
                return;
            }

            // Shutter: one tap, the whole page.
            var shutter = Ui.Panel(_layer, "Shutter", Palette.White, 90);
            var sRect = (RectTransform)shutter.transform;
            Ui.Place(sRect, new Vector2(0.5f, 0), new Vector2(0, 50), new Vector2(180, 180));
            var ring = Ui.Panel(sRect, "Ring", Palette.Sun, 72);
            Ui.Stretch((RectTransform)ring.transform, 18, 18, 18, 18);
            Ui.Stretch((RectTransform)Ui.Picture(ring.transform, "ic_camera", Palette.Ink).transform, 34, 34, 34, 34);
            shutter.gameObject.AddComponent<Button>().onClick.AddListener(() => Shoot());
            shutter.gameObject.AddComponent<PressBounce>();

            // Reminds crayoners that the drawable page exists.
            var tip = Ui.Label(_layer, "Lembar mewarnai: <b>kelaslayar.example/cetak</b>", 28, Palette.A(Palette.White, 0.9f), TextAnchor.MiddleCenter);
            Ui.Place((RectTransform)tip.transform, new Vector2(0.5f, 0), new Vector2(0, 250), new Vector2(900, 40));
            var shadow = tip.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0, 0, 0, 0.6f);
        }

        void Corners(RectTransform r, Color c)
        {
            // Each call adds one thin bar anchored at the given corner. `raycastTarget` is false
            // so the bars never swallow taps meant for the camera view.
            void Bar(Vector2 anchor, Vector2 size)
            {
                var img = Ui.Panel(r, "corner", c, 6);
                Ui.Place((RectTransform)img.transform, anchor, Vector2.zero, size);
                img.raycastTarget = false;
            }
            // Each of the four corners gets a 90x12 bar and a 12x90 bar, eight bars in all, which
            // draw an L-shaped bracket.
            foreach (var a in new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) })
            {
                Bar(a, new Vector2(90, 12));
                Bar(a, new Vector2(12, 90));
            }
        }

        async Task Shoot()
        {
            // A headless run reads the capture from the file after -scanfile.
            var args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, "-scanfile");
            // The path is read only when `-scanfile` has an argument after it. For `[app,
            // -scanfile, page.jpg]`, `at` is 1, which is less than 2, so `page.jpg` is read. If
            // `-scanfile` is the last argument, the result is null.
            byte[] jpg = at >= 0 && at < args.Length - 1 ? System.IO.File.ReadAllBytes(args[at + 1]) : null;
            if (_busy) return;
            if (jpg == null && !_feed.Ready)
            {
                App.Toast(_feed.Error ?? "Kamera belum siap.", true, 3.5f);
                return;
            }
            // `_busy` is set before capturing, and every exit below clears it, either directly or
            // in the `finally` block.
            _busy = true;
            jpg = jpg ?? _feed.Capture(1600, 88);
            if (jpg == null)
            {
                _busy = false;
                App.Toast(_feed.Error ?? "Kamera belum siap.", true, 3.5f);
                return;
            }
            Sfx.Shutter();
            // The camera is stopped before the Working view. Any later return to Camera restarts
            // it through `BuildCamera`.
            _feed.StopCamera();
            Go(Step.Working);

            Debug.Log($"[SCANNER] scanning {jpg.Length} bytes for room {_room?.code}");
            try
            {
                // Re-check the licence right before the reading is used, so a
                // subscription that lapsed since joining is caught here too.
                _room = await Api.Room(_room.code);
                // A non-template result leaves `_speciesChosen` false. `BuildPreview` will then
                // open the picker and `Release` will insist on a choice first.
                _scan = await Api.Scan(_room.code, jpg);
                // The static `FlipX` is toggled, not set, so the change carries over to later
                // captures until another mirrored result flips it back.
                if (_scan.mirrored) CameraFeed.FlipX = !CameraFeed.FlipX;
                _species = await Api.Species(_scan.creature.species);
                _askSpecies = _scan.creature.source != "template";
                _speciesChosen = !_askSpecies;
                Go(Step.Preview);
            }
            catch (ApiException e) when (e.Status == 404)
            {
                // A 404 from any call here is treated as the room having gone, so the saved code
                // is dropped and the child is sent back to Join.
                App.Toast("Layar besar sudah diganti. Pindai QR yang baru, ya.", true, 6);
                _room = null; PlayerPrefs.DeleteKey("scan.room"); Go(Step.Join);
            }
            catch (ApiException e)
            {
                App.Toast(e.Message, true, 6);
                Go(Step.Camera);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                App.Toast("Terjadi kesalahan. Coba lagi.", true, 3.5f);
                Go(Step.Camera);
            }
            finally { _busy = false; }
        }

        // ---------------- the reveal ----------------

        void BuildWorking()
        {
            // A full-screen backdrop with a spinning sparkle and two captions fills the wait while
            // `Shoot` awaits the server.
            Ui.Stretch((RectTransform)Ui.Panel(_layer, "BG", Palette.Ink).transform, 0, 0, 0, 0);
            var spark = Ui.Picture(_layer, "sparkle", Palette.Sun);
            Ui.Place((RectTransform)spark.transform, new Vector2(0.5f, 0.55f), Vector2.zero, new Vector2(220, 220));
            spark.gameObject.AddComponent<Spinner>();

            Ui.Place((RectTransform)Ui.Label(_layer, "Menghidupkan gambarmu…", 56, Palette.White, TextAnchor.MiddleCenter).transform,
                new Vector2(0.5f, 0.55f), new Vector2(0, -210), new Vector2(1000, 80));
            Ui.Place((RectTransform)Ui.Label(_layer, "Menghapus latar, membuat kerangka, menyiapkan gerakan", 32,
                Palette.A(Palette.White, 0.7f), TextAnchor.MiddleCenter).transform,
                new Vector2(0.5f, 0.55f), new Vector2(0, -280), new Vector2(1000, 50));
        }

        void ClearStage()
        {
            // `Api.Forget` is called for the creature texture only when the step is neither
            // Preview nor Sent. Inside `Go` that means the step being entered, so a rebuild in
            // Preview or Sent keeps the texture.
            if (_scan?.creature != null && _step != Step.Preview && _step != Step.Sent)
                Api.Forget(_scan.creature.texture);
            // The souvenir QR is forgotten on any step except Sent.
            if (_souvenir?.qr != null && _step != Step.Sent) Api.Forget(_souvenir.qr);
            if (_stage != null) Destroy(_stage);
            _stage = null; _preview = null;
        }

        // The preview is a second copy of the same scene, not a new screen.
        async void BuildStage()
        {
            ClearStage();
            // The local `stage` remembers which stage this call built. It is compared after the
            // texture await to detect a stage that was cleared or replaced in between.
            var stage = _stage = new GameObject("PreviewStage");
            // The theme picks the world: "zoo" builds a zoo, and any other theme builds an
            // aquarium.
            var world = (_room.theme == "zoo" ? (World)_stage.AddComponent<ZooWorld>()
                                              : _stage.AddComponent<AquariumWorld>());
            world.Build(App.Cam);

            var info = _scan.creature;
            try
            {
                var tex = await Api.Texture(info.texture);
                // `_stage` is compared by identity, so a call that lost the race adds nothing to
                // the newer stage.
                if (_stage == null || _stage != stage) return;   // a newer stage took over
                var go = new GameObject("Preview", typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(_stage.transform, false);
                _preview = go.AddComponent<CreatureActorPreview>();
                _preview.Init(_scan.rigData, tex, info, _species, App.Portrait);
            }
            catch (ApiException e) { App.Toast(e.Message, true, 3.5f); }
        }

        void BuildPreview()
        {
            // Reuse the stage while it is still alive; only re-lay it out.
            if (_preview == null || _stage == null) BuildStage();
            else _preview.Relayout(App.Portrait);

            bool portrait = App.Portrait;
            TopBar("Ini hewanmu!", () => Go(Step.Camera));

            // Card holding the species, the tools, the maker's name and the send button.
            var panel = (RectTransform)Ui.Panel(_layer, "Panel", Palette.Paper, 56).transform;
            // In portrait the card is a 1020x740 sheet pinned to the bottom centre. In landscape
            // it is a 720x980 card on the right edge, leaving room for the stage.
            if (portrait)
            {
                panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0);
                panel.pivot = new Vector2(0.5f, 0);
                panel.sizeDelta = new Vector2(1020, 740);
                panel.anchoredPosition = new Vector2(0, 30);
            }
            else
            {
                Ui.Place(panel, new Vector2(1, 0.5f), new Vector2(-36, -40), new Vector2(720, 980));
            }
            Ui.VStack(panel, 22, TextAnchor.UpperCenter, 40);

            // Shows the species once chosen, otherwise asks for it.
            Ui.Size(Ui.Label(panel, _speciesChosen
                    ? $"<b>{_species?.name ?? _scan.creature.speciesName}</b>"
                    : "<b>Hewan apa ini?</b>",
                54, Palette.Ink, TextAnchor.MiddleCenter), -1, 70);

            var tools = Ui.Rect(panel, "Tools");
            Ui.Size(tools, -1, 104);
            Ui.HStack(tools, 18, TextAnchor.MiddleCenter);
            // Flip passes a null species, so `Adjust` keeps the species and leaves
            // `_speciesChosen` unchanged.
            Ui.Size(Ui.Button(tools, "Balik", Palette.Sky, Palette.Ink, () => Adjust(null, true), "ic_flip", 32, 40), 200, 100);
            // Template captures never offer a species change.
            if (_scan.creature.source != "template")
                Ui.Size(Ui.Button(tools, "Ganti hewan", Palette.Sun, Palette.Ink, OpenSpeciesPicker, "ic_paw", 32, 40), 300, 100);
            Ui.Size(Ui.Button(tools, "Ulangi", Palette.White, Palette.Ink, () => Go(Step.Camera), "ic_retake", 32, 40), 220, 100);

            Ui.Size(Ui.Label(panel, "Nama pembuat (opsional)", 30, Palette.InkSoft), -1, 40);
            _nameField = Ui.Input(panel, "contoh: Aisyah 2B", 42);
            _nameField.characterLimit = 30;
            _nameField.text = _typedName;
            // Every keystroke is copied into `_typedName` so the name survives a relayout or an
            // `Adjust` rebuild.
            _nameField.onValueChanged.AddListener(v => _typedName = v);
            Ui.Size(_nameField, -1, 110);

            // Shown when the licence asks for consent before a name is shown.
            if (_room.licence != null && _room.licence.consentRequired) ConsentToggle(panel);

            Ui.Size(Ui.Button(panel, "Kirim ke layar!", Palette.Grape, Palette.White,
                () => Release(), "ic_send", 48, 40), -1, 130);
            Ui.PopIn(panel);

            // When the server could not place it, ask the child rather than guess.
            if (_askSpecies)
            {
                // The flag is cleared first so a later rebuild, such as a rotation, does not pop
                // the picker again. The 0.6-second delay lets the card's pop-in play first.
                _askSpecies = false;
                Tween.Delay(0.6f, OpenSpeciesPicker, this);
            }
        }

        void ConsentToggle(Transform parent)
        {
            // The initial colours come from `_consent`, so a rebuilt row shows the current choice.
            var row = Ui.Panel(parent, "Consent", _consent ? Palette.A(Palette.Mint, 0.25f) : Palette.White, 24);
            Ui.Size(row, -1, 84);
            var button = row.gameObject.AddComponent<Button>();
            var box = Ui.Panel(row.transform, "Box", _consent ? Palette.Mint : Palette.White, 14);
            Ui.Place((RectTransform)box.transform, new Vector2(0, 0.5f), new Vector2(18, 0), new Vector2(52, 52));
            box.gameObject.AddComponent<Outline>().effectColor = Palette.A(Palette.InkSoft, 0.4f);
            var tick = Ui.Picture(box.transform, "ic_check", Palette.White);
            Ui.Stretch((RectTransform)tick.transform, 8, 8, 8, 8);
            tick.enabled = _consent;
            Ui.Stretch((RectTransform)Ui.Label(row.transform, "Nama boleh ditampilkan (izin guru / orang tua)", 30, Palette.Ink).transform, 88, 0, 16, 0);
            // A click flips `_consent` and updates the tick, box and row in place without
            // rebuilding the card.
            button.onClick.AddListener(() =>
            {
                _consent = !_consent;
                tick.enabled = _consent;
                box.color = _consent ? Palette.Mint : Palette.White;
                row.color = _consent ? Palette.A(Palette.Mint, 0.25f) : Palette.White;
                Sfx.Tick();
            });
        }

        /// <summary>
        /// The discard lets a plain `Action` start the async picker without awaiting it.
        /// </summary>
        void OpenSpeciesPicker() { _ = PickerAsync(); }

        async Task PickerAsync()
        {
            AppConfig cfg;
            // The species list comes from the server config. On failure only a toast is shown and
            // no picker opens.
            try { cfg = await Api.Config(); }
            catch (ApiException e) { App.Toast(e.Message, true, 3.5f); return; }
            var scrim = Ui.Panel(_layer, "Picker", Palette.Scrim);
            // A full-screen scrim covers the preview while the picker is open. The close button
            // and every species button destroy it.
            scrim.gameObject.AddComponent<ModalGuard>();
            Ui.Stretch((RectTransform)scrim.transform, 0, 0, 0, 0);
            var box = (RectTransform)Ui.Panel(scrim.transform, "Box", Palette.Paper, 56).transform;
            if (App.Portrait) Ui.Stretch(box, 36, 120, 36, 60);
            else Ui.Place(box, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1500, 920));

            Ui.Place((RectTransform)Ui.Label(box, "Hewan apa yang kamu gambar?", App.Portrait ? 46 : 52, Palette.Ink, TextAnchor.MiddleCenter).transform,
                new Vector2(0.5f, 1), new Vector2(0, -40), new Vector2(App.Portrait ? 760 : 1200, 80));
            Ui.Place((RectTransform)Ui.IconButton(box, "ic_close", Palette.A(Palette.Ink, 0.12f), Palette.Ink, () => Destroy(scrim.gameObject), 90).transform,
                new Vector2(1, 1), new Vector2(-24, -24), new Vector2(90, 90));

            // Scrollable grid of the species for this theme.
            var view = Ui.Stretch(Ui.Rect(box, "View"), 40, 140, 40, 40);
            view.gameObject.AddComponent<RectMask2D>();
            var grid = Ui.Rect(view, "Grid");
            grid.anchorMin = new Vector2(0, 1); grid.anchorMax = new Vector2(1, 1);
            grid.pivot = new Vector2(0.5f, 1);
            grid.offsetMin = grid.offsetMax = Vector2.zero;
            // The content grid is anchored to the top and grows to its preferred height, which
            // gives the vertical-only `ScrollRect` a content height to clamp against.
            grid.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = grid;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40;
            var gl = grid.gameObject.AddComponent<GridLayoutGroup>();
            gl.cellSize = new Vector2(App.Portrait ? 290 : 330, 110);
            gl.spacing = new Vector2(20, 20);
            gl.childAlignment = TextAnchor.UpperCenter;

            foreach (var sp in cfg.species)
            {
                // Only species whose theme matches the room's theme are listed.
                if (sp.theme != _room.theme) continue;     // a zoo animal can't swim
                // The current species is highlighted only once it has been confirmed, either by
                // the child's pick or by a template result.
                bool selected = _speciesChosen && _species != null && sp.id == _species.id;
                Ui.Button(grid, sp.name, selected ? Palette.Grape : Palette.White,
                    selected ? Palette.White : Palette.Ink,
                    () =>
                    {
                        // The scrim is removed before `Adjust` starts. If `Adjust` returns early
                        // because `_busy` is set, the pick has no effect.
                        Destroy(scrim.gameObject);
                        Adjust(sp.id, false);
                    }, null, 36, 34);
            }
            Ui.PopIn(box);
        }

        // Adjust asks the server to redo the capture with another species or
        // flipped, then rebuilds the preview from the new result.
        async Task Adjust(string species, bool flip)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                // The body sends `species` (null keeps the current one) and `flip`. The reply
                // replaces the whole scan result, including rig data and texture.
                var next = await Api.Post<ScanResult>("/api/creatures/" + _scan.creature.id + "/adjust",
                    new { species, flip });
                _scan = next;
                if (species != null) _speciesChosen = true;
                _species = await Api.Species(next.creature.species);
                // `ClearStage` runs while the step is still Preview, so the creature texture is
                // not forgotten here. `Go(Step.Preview)` then finds no preview and builds a new
                // stage from the new result.
                ClearStage();            // drops the old stage
                Go(Step.Preview);
            }
            catch (ApiException e) { App.Toast(e.Message, true, 3.5f); }
            finally { _busy = false; }
        }

        async Task Release()
        {
            // An in-flight `Adjust` or `Shoot` blocks the release, so the server never gets a
            // release alongside an unfinished adjust.
            if (_busy) return;
            // Settle the species BEFORE the release, not after.
            if (!_speciesChosen && _scan.creature.source != "template")
            {
                App.Toast("Pilih dulu hewan apa yang kamu gambar, ya!");
                OpenSpeciesPicker();
                return;
            }
            _busy = true;
            // A null or blank name becomes an empty string after trimming, and the release is
            // still sent.
            var who = (_typedName ?? "").Trim();
            try
            {
                var result = await Api.Post<ReleaseResult>("/api/creatures/" + _scan.creature.id + "/release",
                    new { name = who, consent = _consent });
                _souvenir = result.souvenir;
                // Consent and name are reset only on success, so a failed release keeps the
                // child's entries for a retry.
                _consent = false;
                _typedName = "";
                Go(Step.Sent);
            }
            catch (ApiException e) { App.Toast(e.Message, true, 3.5f); }
            finally { _busy = false; }
        }

        void Confetti()
        {
            var world = _stage != null ? _stage.GetComponent<World>() : null;
            if (world == null) return;
            var colours = new[] { Palette.Sun, Palette.Coral, Palette.Sky, Palette.Mint, Palette.Grape };
            // Six bursts are staggered 0.12 seconds apart, from 0 to 0.6 seconds. The colours
            // cycle through five entries, so burst 5 reuses index 0.
            for (int i = 0; i < 6; i++)
            {
                // `n` copies `i` because a `for` loop variable is shared by all closures. Without
                // the copy, every delayed burst would see the final value.
                int n = i;
                Tween.Delay(n * 0.12f, () =>
                {
                    // The world may have been destroyed by the time the delay fires. Unity's
                    // overloaded null check catches that case.
                    if (world == null) return;
                    // Bursts land within 80% of the half width either side of centre, and between
                    // the centre and 80% of the half height above it.
                    var p = new Vector2(UnityEngine.Random.Range(-world.HalfW * 0.8f, world.HalfW * 0.8f),
                                        UnityEngine.Random.Range(0, world.HalfH * 0.8f));
                    world.Burst("sparkle", p, 12, 0.45f, colours[n % colours.Length], 3500, 4f, 2f, 1.3f);
                }, this);
            }
        }

        void SouvenirCard(Transform parent)
        {
            var row = Ui.Rect(parent, "Souvenir");
            Ui.Size(row, -1, 380);
            Ui.HStack(row, 28, TextAnchor.MiddleCenter).childAlignment = TextAnchor.MiddleCenter;

            var qrBox = Ui.Panel(row, "QR", Palette.White, 24);
            Ui.Size(qrBox, 340, 340);
            var qr = Ui.Stretch(Ui.Rect(qrBox.transform, "Img"), 14, 14, 14, 14).gameObject.AddComponent<RawImage>();
            // The QR image starts fully transparent, and `LoadQr` makes it visible once the
            // texture arrives, so no blank white frame shows before then.
            qr.color = new Color(1, 1, 1, 0);
            _ = LoadQr(qr, _souvenir.qr);

            var text = Ui.Rect(row, "Text");
            Ui.Size(text, App.Portrait ? 520 : 620, 340);
            Ui.VStack(text, 8, TextAnchor.MiddleLeft);
            Ui.Size(Ui.Label(text, "Untuk orang tua", 40, Palette.Grape), -1, 54);
            Ui.Size(Ui.Label(text, "Scan untuk menyimpan video kedatangan & gambar HD hewan ini.", 32, Palette.Ink), -1, 130);
            // The price line appears only for a positive price. It is formatted with Indonesian
            // grouping, so 15000 shows as "Rp 15.000".
            if (_souvenir.price > 0)
                Ui.Size(Ui.Label(text, "Rp " + _souvenir.price.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("id-ID")),
                    36, Palette.InkSoft), -1, 50);
        }

        async Task LoadQr(RawImage target, string url)
        {
            try
            {
                var tex = await Api.Texture(url);
                // After the await, the image may have been destroyed by a step change, which
                // Unity's null check reports.
                if (target == null) return;
                // Point filtering keeps the QR modules' edges hard when the small texture is
                // scaled up.
                tex.filterMode = FilterMode.Point;
                target.texture = tex;
                target.color = Color.white;
            }
            catch (Exception e) { Debug.LogWarning(e.Message); }
        }

        void BuildSent()
        {
            // `_preview` may still be null if its texture has not loaded, in which case the
            // celebration is skipped.
            if (_preview != null) _preview.Celebrate();
            Sfx.Success();
            Confetti();

            var panel = (RectTransform)Ui.Panel(_layer, "Card", Palette.Paper, 56).transform;
            // The card is 820 units tall when a souvenir QR has to fit, and 420 otherwise.
            Ui.Place(panel, new Vector2(0.5f, 0), new Vector2(0, 40),
                new Vector2(App.Portrait ? 1000 : 1100, _souvenir != null ? 820 : 420), new Vector2(0.5f, 0));
            Ui.VStack(panel, 24, TextAnchor.MiddleCenter, 44);

            Ui.Size(Ui.Label(panel, "Terkirim!", 80, Palette.Grape, TextAnchor.MiddleCenter), -1, 100);
            Ui.Size(Ui.Label(panel, "Lihat hewanmu muncul di layar " + _room.themeName + ".",
                38, Palette.Ink, TextAnchor.MiddleCenter), -1, 60);

            if (_souvenir != null) SouvenirCard(panel);

            Ui.Size(Ui.Button(panel, "Foto gambar lain", Palette.Sun, Palette.Ink,
                () => Go(Step.Camera), "ic_camera", 44, 40), -1, 120);
            Ui.PopIn(panel);

            // Let the child see their creature leave before loading another.
            Tween.Delay(1.2f, () => { if (_preview != null) _preview.RunAway(); }, this);
        }
    }
}
