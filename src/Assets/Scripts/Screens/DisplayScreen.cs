/*
 * Runs a shared display screen: it gets or creates a room, then mirrors the room's creatures into
 * an animated world. Start resumes a stored room code and token, creates a room from a -theme
 * command-line argument, or shows the theme picker; CreateRoom stores the new room and then calls
 * Resume. Resume waits until the server confirms the room, then builds the world, HUD and licence
 * overlay and starts SyncLoop. SyncLoop fetches creature changes past a cursor, spawns or removes
 * actors, swaps worlds when the theme changes and applies licence updates. The _alive flag,
 * cleared in OnDestroy, stops both loops and pending spawns after their awaits.
 */
namespace AlsaTor {
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using System.Threading.Tasks;

// Layar yang dipajang di sekolah. Punya kode sendiri, memilih dunia sendiri,
// lalu menampilkan karya siswa yang dikirim lewat QR atau kode layar.
public class DisplayScreen : AppScreen {
    /// <summary>
    /// Cleared in OnDestroy; every async method checks it after an await so that no work continues
    /// on a destroyed screen.
    /// </summary>
    bool _alive = true;
    /// <summary>
    /// _code and _token are the room identity read from or saved to PlayerPrefs; _token is sent
    /// with every changing request (theme, clear, delete). _theme is the theme of the world
    /// currently built.
    /// </summary>
    string _code, _token, _theme;
    World _world;
    RectTransform _labels, _hud, _qrCard, _status;
    Text _statusText;
    /// <summary>
    /// While set, every world built by SetWorld has its OnDeleteTap wired to ConfirmDelete, and
    /// BuildHud adds the delete banner.
    /// </summary>
    bool _deleteMode;
    /// <summary>
    /// Highest sync cursor seen so far; it only grows because SyncLoop stores Math.Max of it and
    /// each response's cursor.
    /// </summary>
    long _cursor;
    // Hewan yang sedang dimuat dan yang sudah dihapus dari tampilan.
    readonly HashSet<string> _loading = new HashSet<string>();
    /// <summary>
    /// Ids the server reported as not live; Spawn checks this after its downloads so that a
    /// creature removed while loading is never added.
    /// </summary>
    readonly HashSet<string> _gone = new HashSet<string>();
    /// <summary>
    /// Textures downloaded by LoadInto for the licence overlays; they are destroyed together in
    /// OnDestroy.
    /// </summary>
    readonly List<Texture2D> _ownedTextures = new List<Texture2D>();
    RawImage _qrImage;
    /// <summary>
    /// The room QR texture is cached across HUD rebuilds and downloaded once; OnDestroy releases
    /// it.
    /// </summary>
    Texture2D _qrTex;
    // Uji coba langganan. Dikirim ikut di setiap respons, jadi tidak perlu
    // polling tambahan — status bisa berubah saat layar sedang berjalan.
    Licence _licence;
    /// <summary>
    /// Persisted in PlayerPrefs under "display.qr" (1 = shown, the default).
    /// </summary>
    bool _showQr = true;
    /// <summary>
    /// Fingerprint of the last licence drawn, so that ApplyLicence can skip rebuilding identical
    /// overlays.
    /// </summary>
    string _licenceKey;
    RectTransform _licenceUi;
    /// <summary>
    /// The announcement banner on screen, if any; a new announcement destroys the old one first.
    /// </summary>
    RectTransform _ribbon;

    /// <summary>
    /// Marks the app as running in display mode and keeps the device awake. If no room code is
    /// stored, a "-theme" argument followed by a value creates a room directly. For example, the
    /// args ["app", "-theme", "zoo"] give i = 1 &lt; 2, so CreateRoom("zoo") runs. A trailing
    /// "-theme" with no value falls through to the picker.
    /// </summary>
    void Start() {
        AppRoot.LockLandscape(true);
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        PlayerPrefs.SetString("mode", "display");
        _code = PlayerPrefs.GetString("room.code");
        _token = PlayerPrefs.GetString("room.token");
        _showQr = PlayerPrefs.GetInt("display.qr", 1) == 1;
        if (string.IsNullOrEmpty(_code)) {
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-theme");
            if (i >= 0 && i < args.Length - 1) { _ = CreateRoom(args[i + 1]); return; }
            ShowThemePicker();
        }
        else _ = Resume();
    }

    /// <summary>
    /// Clearing _alive first ends Resume and SyncLoop and makes pending spawns return without
    /// adding. The world, the cached QR texture and the overlay textures are destroyed here, and
    /// the sleep timeout goes back to the system setting.
    /// </summary>
    protected override void OnDestroy() {
        _alive = false;
        base.OnDestroy();
        if (_world) Destroy(_world.gameObject);
        if (_qrTex) Destroy(_qrTex);
        foreach (Texture2D t in _ownedTextures) if (t) Destroy(t);
        Music.Stop();
        Screen.sleepTimeout = SleepTimeout.SystemSetting;
    }

    public override void OnBack() => OpenSettings();

    /// <summary>
    /// Rebuilds only the HUD. The world, labels layer and licence overlay are left as they are.
    /// </summary>
    protected override void Rebuild() {
        if (_world) BuildHud();
    }

    // ---------- memilih dunia

    void ShowThemePicker() {
        // Reached from Start, from Resume on a 404, and through a fresh DisplayScreen. Choosing a
        // card calls CreateRoom, and the background world is replaced later by SetWorld.
        Ui.Clear(Root);
        // Layar belum jadi; kebun binatang sudah berjalan di belakang sebagai latar.
        if (!_world) { _world = new GameObject("World").AddComponent<ZooWorld>(); _world.Build(App.Cam); }
        Ui.Stretch(Ui.Panel(Root, "Scrim", Palette.A(Palette.Ink, 0.55f)).transform as RectTransform, 0, 0, 0, 0);
        RectTransform col = Ui.Rect(Root, "Col");
        Ui.Place(col, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1600, 960));
        Ui.VStack(col, 28, TextAnchor.MiddleCenter);
        Ui.Size(Ui.Label(col, "Pilih dunia untuk layar ini", 76, Palette.White), -1, 110);
        Ui.Size(Ui.Label(col, "Siswa akan mengirim gambar hewan sesuai tema. Tema bisa diganti kapan saja.", 38, Palette.A(Palette.White, 0.85f)), -1, 60);

        RectTransform row = Ui.Rect(col, "Row");
        Ui.Size(row, -1, 540);
        Ui.HStack(row, 56, TextAnchor.MiddleCenter).childForceExpandWidth = true;
        ThemeCard(row, "aquarium", "Akuarium", "Ikan, hiu, ubur-ubur, penyu, gurita…", "aq_bg", Palette.Sky, 0.05f);
        ThemeCard(row, "zoo", "Kebun Binatang", "Gajah, harimau, jerapah, burung…", "zoo_sky", Palette.Leaf, 0.15f);

        RectTransform back = Ui.Rect(col, "BackRow");
        Ui.Size(back, -1, 96);
        Ui.HStack(back, 0, TextAnchor.MiddleCenter);
        // Leaves without creating a room; the stored code stays empty, so the next display start
        // shows this picker again.
        Ui.Size(Ui.Button(back, "Kembali", Palette.A(Palette.White, 0.2f), Palette.White, () => App.Show<HomeScreen>(), "ic_back", 36, 40), 340, 96);
    }

    /// <summary>
    /// One selectable card per theme. The click creates a room for the given theme id, and delay
    /// staggers the pop-in animations of the two cards (0.05 s and 0.15 s).
    /// </summary>
    void ThemeCard(Transform parent, string theme, string title, string body, string art, Color accent, float delay) {
        Image card = Ui.Panel(parent, "Theme " + theme, Palette.White, 56);
        Ui.Size(card, 640, 540);
        Button b = card.gameObject.AddComponent<Button>();
        card.gameObject.AddComponent<PressBounce>();
        b.onClick.AddListener(() => _ = CreateRoom(theme));

        // Pratinjau: bukan umpan — cuma nuansa dunianya biar paham bedanya.
        Image preview = Ui.Panel(card.transform, "Preview", Color.white, 40);
        Ui.Place(preview.transform as RectTransform, new Vector2(0.5f, 1f), new Vector2(0, -26), new Vector2(588, 262));
        Image p = Ui.Picture(preview.transform, art);
        p.preserveAspect = false;
        Ui.Stretch(p.transform as RectTransform, 0, 0, 0, 0);
        // The mask clips the stretched art to the rounded preview panel while still drawing the
        // panel itself.
        preview.gameObject.AddComponent<Mask>().showMaskGraphic = true;

        Ui.Place(Ui.Label(card.transform, title, 60, Palette.Ink).transform as RectTransform, new Vector2(0.5f, 0), new Vector2(0, 178), new Vector2(600, 76));
        Ui.Place(Ui.Label(card.transform, body, 32, Palette.InkSoft).transform as RectTransform, new Vector2(0.5f, 0), new Vector2(0, 112), new Vector2(600, 50));

        Image pill = Ui.Panel(card.transform, "Pill", accent, 34);
        Ui.Place(pill.transform as RectTransform, new Vector2(0.5f, 0), new Vector2(0, 26), new Vector2(300, 68));
        Ui.Stretch(Ui.Label(pill.transform, "Pilih", 36, Palette.Ink).GetComponent<RectTransform>(), 0, 0, 0, 0);

        Ui.PopIn(card.transform, delay);
    }

    /// <summary>
    /// Saves code and token before resuming, so that a later Start finds them and goes straight to
    /// Resume. On an ApiException only a toast appears and the picker stays up for another try.
    /// </summary>
    async Task CreateRoom(string theme) {
        try {
            RoomInfo r = await Api.CreateRoom(theme, SystemInfo.deviceName);
            PlayerPrefs.SetString("room.code", r.code);
            PlayerPrefs.SetString("room.token", r.token);
            PlayerPrefs.Save();
            _code = r.code; _token = r.token;
            await Resume();
        } catch (ApiException e) { App.Toast(e.Message, true, 3.5f); }
    }

    // ---------- layar berjalan

    async Task Resume() {
        // The root is cleared, so the cached references are dropped; this lets ShowStatus,
        // SetWorld and BuildHud recreate them instead of touching destroyed objects.
        Ui.Clear(Root);
        _status = null; _labels = null; _hud = null;
        ShowStatus("Menghubungkan…");
        // Retries every 4 s until the room loads or the screen is destroyed. Only a 404 gives up:
        // it forgets the stored room and returns to the picker.
        while (_alive) {
            try { RoomInfo r = await Api.Room(_code); _theme = r.theme; _licence = r.licence; break; }
            catch (ApiException e) {
                if (e.Status == 404) {
                    PlayerPrefs.DeleteKey("room.code"); PlayerPrefs.DeleteKey("room.token");
                    App.Toast("Layar lama tidak ditemukan. Pilih tema lagi.", true, 3.5f);
                    ShowThemePicker();
                    return;
                }
                ShowStatus("Menghubungkan ulang… (" + e.Message + ")");
                await Task.Delay(4000);
            }
        }
        if (!_alive) return;
        // The order matters. SetWorld creates the labels layer, BuildHud reads _licence to decide
        // on the QR card, and ApplyLicence is forced because _licenceKey may still hold an older
        // value.
        SetWorld(_theme);
        BuildHud();
        ApplyLicence(_licence, true);
        _ = SyncLoop();
    }

    // Tekstur karya siswa di dunia lama dilepas; hewan bawaan tetap.
    void SetWorld(string theme) {
        // The old world is marked Dying before its student textures are released. Seed creatures
        // keep their textures, and open dialogs are closed because they may refer to actors of the
        // old world.
        _theme = theme;
        if (_world) {
            _world.Dying = true;
            foreach (CreatureActor c in _world.Actors)
                if (c && c.Info.source != "seed") Api.Forget(c.Info.texture);
            Destroy(_world.gameObject);
        }
        if (_labels) Ui.Clear(_labels);
        CloseDialogs();
        GameObject go = new GameObject("World");
        _world = theme == "zoo" ? go.AddComponent<ZooWorld>()
                                : go.AddComponent<AquariumWorld>();
        _world.Build(App.Cam);
        // The new world inherits the current delete mode and announces arrivals through
        // ShowRibbon.
        _world.OnDeleteTap = _deleteMode ? ConfirmDelete : null;
        _world.Announced += ShowRibbon;
        Music.Play(theme);
        // Created once and placed as the first sibling, so creature labels draw behind the HUD,
        // overlays and dialogs.
        if (!_labels) { _labels = Ui.Stretch(Ui.Rect(Root, "Labels"), 0, 0, 0, 0); _labels.SetAsFirstSibling(); }
        _world.LabelLayer = _labels;
    }

    /// <summary>
    /// Polling loop. The first request, and the first after any ApiException, passes cursor 0 when
    /// first is set and 0 as the third argument; normal requests pass 25. Failed requests wait
    /// backoff seconds, which doubles and is capped at 20: 2, 4, 8, 16, 20, 20 s. A success resets
    /// it to 2.
    /// </summary>
    async Task SyncLoop() {
        int backoff = 2;
        bool first = true;
        bool recovering = false;
        while (_alive) {
            try {
                CreatureSync s = await Api.Creatures(_code, first ? 0 : _cursor, first | recovering ? 0 : 25);
                recovering = false;
                if (!_alive) break;
                HideStatus();
                backoff = 2;
                if (s.licence != null) ApplyLicence(s.licence);
                // A server-side theme change rebuilds the world and HUD, then sets first so that
                // the next request starts from cursor 0 and spawns every live creature into the
                // new world.
                if (s.theme != _theme) { SetWorld(s.theme); BuildHud(); first = true; continue; }
                // Karya yang tidak lagi "live" dihapus dari dunia; teksturnya
                // dilepas setelah hewannya sempat pergi.
                foreach (CreatureInfo c in s.creatures) {
                    if (c.status == "live") {
                        _gone.Remove(c.id);
                        // Creatures already present or still loading are skipped (Spawn also
                        // dedups through _loading). The arriving flag is false on a full resync,
                        // so existing creatures aren't announced as new.
                        if (_world.Find(c.id) == null) _ = Spawn(c, !first);
                    } else {
                        _gone.Add(c.id);
                        CreatureActor actor = _world.Find(c.id);
                        // The id goes into _gone even if no actor exists yet, so a spawn still
                        // downloading will discard itself. The texture is released 1 s later only
                        // if an actor was actually shown and isn't a seed.
                        _world.RemoveCreature(c.id, true);
                        if (actor != null && c.source != "seed")
                            Tween.Delay(1f, () => Api.Forget(c.texture));
                    }
                }
                _cursor = Math.Max(_cursor, s.cursor);
                first = false;
            } catch (ApiException e) {
                if (!_alive) break;
                // Layar ini sudah tidak ada di server. Ulang alur pemilih.
                if (e.Status == 404) {
                    PlayerPrefs.DeleteKey("room.code"); PlayerPrefs.DeleteKey("room.token");
                    App.Toast("Layar ini sudah tidak terdaftar. Pilih tema untuk membuat layar baru.", true, 3.5f);
                    // Opening a new DisplayScreen with the stored room removed makes its Start
                    // show the theme picker.
                    App.Show<DisplayScreen>();
                    return;
                }
                recovering = true;
                ShowStatus(e.IsNetwork ? "Koneksi terputus. Mencoba lagi…" : e.Message);
                await Task.Delay(backoff * 1000);
                backoff = Math.Min(20, backoff * 2);
            } catch (Exception ex) {
                Debug.LogException(ex);
                await Task.Delay(3000);
            }
        }
    }

    // Hewan muncul setelah karyanya dimuat. Tidak boleh masuk ke dunia yang
    // sudah diganti.
    async Task Spawn(CreatureInfo c, bool arriving) {
        // Only one load per id at a time; the finally block frees the id whatever the outcome.
        if (!_loading.Add(c.id)) return;
        // The world is captured before awaiting, so that a world swapped in meanwhile can be
        // detected.
        World world = _world;  // kalau dunianya berganti, hewan ini mungkin tidak diperlukan lagi
        try {
            // Rig dan gambar dimuat bersamaan; kalau gagal dicoba lagi hingga empat kali.
            for (int attempt = 0; attempt < 4; attempt++) {
                try {
                    Task<RigData> r = Api.Rig(c.rig);
                    Task<Texture2D> t = Api.Texture(c.texture);
                    RigData rig = await r;
                    Texture2D tex = await t;

                    // After the downloads, the creature is dropped if the screen died, the world
                    // changed, the id was removed, or another path already added it.
                    if (!_alive || _world != world || world == null ||
                        _gone.Contains(c.id) || world.Find(c.id) != null) {
                        // The texture is released only when no current world will use it. If the
                        // actor already exists, the shared texture is kept.
                        if (c.source != "seed" && (_gone.Contains(c.id) || _world != world))
                            Api.Forget(c.texture);  // hewan ini tidak masuk world yang ada
                        return;
                    }
                    world.AddCreature(c, rig, tex, arriving);
                    return;
                } catch (ApiException e) {
                    Debug.LogWarning($"spawn {c.id} attempt {attempt + 1}: {e.Message}");
                }
                await Task.Delay(1500 * (attempt + 1));
            }
        } catch (Exception ex) { Debug.LogWarning($"spawn {c.id}: {ex.Message}"); }
        finally { _loading.Remove(c.id); }
    }

    /// <summary>
    /// Moves every open dialog to the end of the root's children, so that UI built later (status
    /// bar, ribbon, HUD, licence overlay) doesn't cover it.
    /// </summary>
    void KeepDialogsOnTop() {
        foreach (ModalGuard m in Root.GetComponentsInChildren<ModalGuard>())
            m.transform.SetAsLastSibling();
    }

    // Menutup dialog yang masih terbuka saat dunia diganti.
    void CloseDialogs() {
        // Destroys every ModalGuard object under the root, including the settings and confirmation
        // dialogs.
        foreach (ModalGuard m in Root.GetComponentsInChildren<ModalGuard>())
            Destroy(m.gameObject);
    }

    // `force` membangun ulang tampilan lisensi walau statusnya tidak berubah.
    void ApplyLicence(Licence l, bool force = false) {
        // A missing licence keeps the current overlay.
        if (l == null) return;
        // For example, state "active", trial true, 5 days left and active gives
        // "active|True|5|True". When the day count drops to 4, the key differs and the trial badge
        // is redrawn.
        string key = $"{l.state}|{l.trial}|{l.daysLeft}|{l.active}";
        // This must be computed before _licence is overwritten. Only a flip of active needs a HUD
        // rebuild, because BuildHud shows the QR card only for active or missing licences.
        bool changed = _licence != null && _licence.active != l.active;
        _licence = l;
        if (!force && key == _licenceKey) return;   // jangan bangun ulang UI
        _licenceKey = key;
        if (changed) BuildHud();     // kartu QR muncul/lenyap
        if (_licenceUi) Destroy(_licenceUi.gameObject);
        _licenceUi = Ui.Stretch(Ui.Rect(Root, "Licence"), 0, 0, 0, 0);
        // Exactly one overlay is shown: pairing for an unclaimed screen, the blocked notice when
        // inactive, or the trial badge. A paid active licence gets none.
        if (l.state == "unclaimed") PairOverlay(l);
        else if (!l.active) BlockedOverlay(l);
        else if (l.trial) TrialBadge(l);
        // Bilah status tetap di atas.
        if (_status) _status.SetAsLastSibling();
        KeepDialogsOnTop();
    }

    /// <summary>
    /// Centered pairing card. The QR starts transparent, and LoadInto makes it visible once
    /// downloaded.
    /// </summary>
    void PairOverlay(Licence l) {
        Image dim = Ui.Panel(_licenceUi, "Dim", Palette.A(Palette.Ink, 0.35f));
        Ui.Stretch(dim.transform as RectTransform, 0, 0, 0, 0);
        // Taps pass through the dim layer, so the HUD and world behind it stay usable.
        dim.raycastTarget = false;       // dunia tetap hidup di belakang

        Image card = Ui.Panel(_licenceUi, "Pair", Palette.White, 56);
        RectTransform r = card.transform as RectTransform;
        Ui.Place(r, new Vector2(0.5f, 0.5f), new Vector2(0, -20), new Vector2(1280, 620));
        card.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.3f);

        RectTransform qr = Ui.Rect(r, "QR");
        Ui.Place(qr, new Vector2(0, 0.5f), new Vector2(60, 0), new Vector2(420, 420));
        RawImage qrImg = qr.gameObject.AddComponent<RawImage>();
        qrImg.color = new Color(1, 1, 1, 0);
        _ = LoadInto(qrImg, Api.Server + "/api/rooms/" + _code + "/pair-qr.png");

        RectTransform col = Ui.Rect(r, "Text");
        col.anchorMin = new Vector2(0, 0); col.anchorMax = new Vector2(1, 1);
        // The 530 px left offset clears the 420 px QR placed 60 px in from the card's edge.
        col.offsetMin = new Vector2(530, 50); col.offsetMax = new Vector2(-60, -50);
        Ui.VStack(col, 14, TextAnchor.MiddleLeft);
        Ui.Size(Ui.Label(col, "Hubungkan layar ini", 64, Palette.Ink, TextAnchor.MiddleLeft), -1, 84);
        Ui.Size(Ui.Label(col, "1. Scan QR ini dengan HP guru, atau buka <b>layar-sekolah.example/dasbor</b>", 34, Palette.InkSoft, TextAnchor.MiddleLeft), -1, 90);
        Ui.Size(Ui.Label(col, "2. Masuk atau daftar — <b>uji coba gratis</b>", 34, Palette.InkSoft, TextAnchor.MiddleLeft), -1, 50);
        Ui.Size(Ui.Label(col, "3. Masukkan kode layar:", 34, Palette.InkSoft, TextAnchor.MiddleLeft), -1, 50);
        Image chip = Ui.Panel(col, "Code", Palette.Sun, 40);
        Ui.Size(chip, 420, 110);
        Ui.GetOrAdd<LayoutElement>(chip.gameObject).flexibleWidth = 0;
        // Shows the room code so that it can be entered while pairing.
        Ui.Stretch(Ui.Label(chip.transform, SpacedCode(_code), 72, Palette.Ink).GetComponent<RectTransform>(), 0, 0, 0, 0);

        Ui.PopIn(r, 0);
    }

    // Layar yang habis masa aktifnya atau dinonaktifkan tetap berjalan,
    // dengan penjelasan di bagian bawah.
    void BlockedOverlay(Licence l) {
        // A suspended screen gets no QR and a narrower left margin (50 instead of 260, which
        // leaves room for the 200 px QR at 30 px). Its message says to contact the operator rather
        // than to renew.
        bool susp = l.state == "suspended";
        Image card = Ui.Panel(_licenceUi, "Expired", Palette.A(Palette.White, 0.97f), 48);
        RectTransform r = card.transform as RectTransform;
        Ui.Place(r, new Vector2(0.5f, 0), new Vector2(0, 40), new Vector2(1240, 260), new Vector2(0.5f, 0));
        card.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.3f);

        RectTransform qr = Ui.Rect(r, "QR");
        Ui.Place(qr, new Vector2(0, 0.5f), new Vector2(30, 0), new Vector2(200, 200));
        RawImage qrImg = qr.gameObject.AddComponent<RawImage>();
        qrImg.color = new Color(1, 1, 1, 0);
        if (!susp) _ = LoadInto(qrImg, Api.Server + "/api/rooms/" + _code + "/pair-qr.png");

        RectTransform col = Ui.Rect(r, "Text");
        col.anchorMin = Vector2.zero; col.anchorMax = Vector2.one;
        col.offsetMin = new Vector2(susp ? 50 : 260, 30); col.offsetMax = new Vector2(-40, -30);
        Ui.VStack(col, 8, TextAnchor.MiddleLeft);
        Ui.Size(Ui.Label(col, susp ? "Layar sedang dinonaktifkan" : "Masa aktif layar sudah habis", 50, Palette.Coral, TextAnchor.MiddleLeft), -1, 66);
        Ui.Size(Ui.Label(col, susp ? "Hewan-hewan tetap bermain, tapi gambar baru belum bisa dikirim. Hubungi pengelola Virtual Anak."
                                   : "Hewan-hewan tetap bermain, tapi gambar baru belum bisa dikirim. Perpanjang paket di <b>layar-sekolah.example/dasbor</b> (scan QR).", 32, Palette.InkSoft, TextAnchor.MiddleLeft), -1, 110);
        Ui.PopIn(r, 0);
    }

    /// <summary>
    /// The badge sits just under the brand panel and shows the remaining trial days from the
    /// licence.
    /// </summary>
    void TrialBadge(Licence l) {
        Image b = Ui.Panel(_licenceUi, "Trial", Palette.A(Palette.Hex("#FFF4D9"), 0.95f), 30);
        RectTransform r = b.transform as RectTransform;
        Ui.Place(r, new Vector2(0, 1), new Vector2(32, -132), new Vector2(460, 60));
        Ui.Stretch(Ui.Label(r, $"Uji coba gratis · {l.daysLeft} hari lagi", 30, Palette.Hex("#B7791F")).GetComponent<RectTransform>(), 16, 0, 16, 0);
    }

    // Memuat gambar dari server ke RawImage; teksturnya dibuang saat layar ditutup.
    async Task LoadInto(RawImage target, string url) {
        // The target image may be destroyed before the download ends, for example when the licence
        // overlay is rebuilt; then nothing is created. Every texture kept is tracked for
        // OnDestroy. Failures only log.
        try {
            using UnityWebRequest w = UnityWebRequestTexture.GetTexture(url, true);
            await w.SendWebRequest();
            if (w.result != UnityWebRequest.Result.Success || !target) return;
            Texture2D t = DownloadHandlerTexture.GetContent(w);
            t.filterMode = FilterMode.Point;
            _ownedTextures.Add(t);
            target.texture = t;
            target.color = Color.white;
        } catch (Exception ex) { Debug.LogWarning(ex.Message); }
    }

    /// <summary>
    /// Downloads the QR once and reuses it for every rebuilt QR card. A failed download leaves the
    /// image transparent until the next BuildHud retries it.
    /// </summary>
    async Task LoadQr() {
        try {
            if (!_qrTex) {
                using UnityWebRequest w = UnityWebRequestTexture.GetTexture(Api.Server + "/api/rooms/" + _code + "/qr.png", true);
                await w.SendWebRequest();
                if (w.result != UnityWebRequest.Result.Success) return;
                _qrTex = DownloadHandlerTexture.GetContent(w);
                _qrTex.filterMode = FilterMode.Point;
            }
            if (_qrImage) { _qrImage.texture = _qrTex; _qrImage.color = Color.white; }
        } catch (Exception ex) { Debug.LogWarning(ex.Message); }
    }

    // Enam karakter tanpa pemisah sulit dibaca dari jauh.
    static string SpacedCode(string c) =>
        c != null && c.Length == 6 ? c.Substring(0, 3) + " " + c.Substring(3) : c;

    // ---------- pengumuman hewan baru

    // Tanda kurung sudut diganti agar nama tidak merusak rich text.
    static string Esc(string s) => (s ?? "").Replace("<", "‹").Replace(">", "›");

    /// <summary>
    /// Expects a non-null string and max of at least 1. With max 18, a 25-character name keeps its
    /// first 17 characters, trimmed, plus "…".
    /// </summary>
    static string Shorten(string s, int max) =>
        s.Length > max ? s.Substring(0, max - 1).TrimEnd() + "…" : s;

    /// <summary>
    /// Called through World.Announced for each announced arrival. The artist part is dropped when
    /// the trimmed artist is empty, and both names are escaped before going into rich text.
    /// </summary>
    void ShowRibbon(CreatureActor c) {
        if (_ribbon) Destroy(_ribbon.gameObject);
        string name = Esc(c.Info.speciesName);
        string by = Esc(Shorten((c.Info.artist ?? "").Trim(), 18));
        string text = by.Length > 0
            ? $"Hore! <color=#7C5CFF>{name}</color> baru dari <color=#E5484D>{by}</color>!"
            : $"Hore! Ada <color=#7C5CFF>{name}</color> baru!";

        Image bar = Ui.Panel(Root, "Ribbon", Palette.Sun, 56);
        RectTransform r = bar.transform as RectTransform;
        r.anchorMin = r.anchorMax = new Vector2(0.5f, 1); r.pivot = new Vector2(0.5f, 1);
        // The layout and size fitter size the bar to its stars and single-line text, centered at
        // the top edge.
        HorizontalLayoutGroup lay = bar.gameObject.AddComponent<HorizontalLayoutGroup>();
        lay.padding = new RectOffset(44, 44, 22, 26);
        lay.spacing = 22;
        lay.childAlignment = TextAnchor.MiddleCenter;
        lay.childControlWidth = lay.childControlHeight = true;
        lay.childForceExpandWidth = lay.childForceExpandHeight = false;
        ContentSizeFitter fit = bar.gameObject.AddComponent<ContentSizeFitter>();
        fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        Shadow sh = bar.gameObject.AddComponent<Shadow>();
        sh.effectColor = new Color(0, 0, 0, 0.30f);
        sh.effectDistance = new Vector2(0, -10);

        Image star1 = Ui.Picture(r, "star", Palette.Coral);
        Ui.Size(star1, 70, 70);

        Text head = Ui.Label(r, text, 60, Palette.Ink);
        head.horizontalOverflow = HorizontalWrapMode.Overflow;

        Image star2 = Ui.Picture(r, "star", Palette.Grape);
        Ui.Size(star2, 70, 70);
        _ribbon = r;
        KeepDialogsOnTop();

        // Enters from y = 260, above the screen because the pivot is at the top, to y = -150.
        // OutBack overshoots slightly before settling.
        Tween.Run(0.6f, k => { if (r) r.anchoredPosition = new Vector2(0, Mathf.LerpUnclamped(260, -150, k)); }, Ease.OutBack, null, r);
        // Masuk 0.6 dtk, bintang berputar & bar bergoyang 3.4 dtk, turun setelah 3.6 dtk selama 0.4 dtk.
        Tween.Run(3.4f, k => {
            if (!r) return;
            float t = k * 3.4f;
            r.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(t * 6f) * 2.2f * (1f - k));
            star1.transform.localRotation = Quaternion.Euler(0, 0, t * 180f);
            star2.transform.localRotation = Quaternion.Euler(0, 0, -t * 180f);
            float pulse = 1f + 0.06f * Mathf.Sin(t * 9f);
            star1.transform.localScale = star2.transform.localScale = new Vector3(pulse, pulse, 1);
        }, t => t, null, r);

        // Each callback checks r, because a newer ribbon may already have destroyed this one.
        Tween.Delay(3.6f, () => {
            if (!r) return;
            Tween.Run(0.4f, k => { if (r) r.anchoredPosition = new Vector2(0, Mathf.Lerp(-150, 260, k)); }, Ease.OutCubic,
                      () => { if (r) Destroy(r.gameObject); }, r);
        }, r);
    }

    /// <summary>
    /// Replaces the whole HUD. The brand panel is wider for the zoo because its theme name is
    /// longer.
    /// </summary>
    void BuildHud() {
        if (_hud) Destroy(_hud.gameObject);
        _hud = Ui.Stretch(Ui.Rect(Root, "HUD"), 0, 0, 0, 0);

        Image brand = Ui.Panel(_hud, "Brand", Palette.A(Palette.White, 0.9f), 40);
        Ui.Place(brand.transform as RectTransform, new Vector2(0, 1), new Vector2(32, -28), new Vector2(_theme == "zoo" ? 680 : 580, 92));
        Ui.Place(Ui.Picture(brand.transform, "icon").transform as RectTransform, new Vector2(0, 0.5f), new Vector2(14, 0), new Vector2(68, 68));
        Text t = Ui.Label(brand.transform, "Virtual <color=#7C5CFF>Anak</color>  <size=30><color=#4A3F7A>" + Themes.Name(_theme) + "</color></size>", 40, Palette.Ink, TextAnchor.MiddleLeft);
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        Ui.Stretch(t.transform as RectTransform, 98, 0, 16, 0);

        Button gear = Ui.IconButton(_hud, "ic_gear", Palette.A(Palette.Ink, 0.35f), Palette.White, OpenSettings, 96);
        Ui.Place(gear.transform as RectTransform, new Vector2(1, 1), new Vector2(-32, -28), new Vector2(96, 96));

        // The old card went with the old HUD, so the reference is cleared before it may be
        // rebuilt.
        _qrCard = null;
        // The QR card appears only when enabled in settings and the licence is missing or active.
        if (_showQr && (_licence == null || _licence.active)) BuildQrCard();
        if (_deleteMode) DeleteBanner();
        KeepDialogsOnTop();
    }

    /// <summary>
    /// Bottom-right card with the room QR and spaced code. LoadQr fills the image from the cache or
    /// a download.
    /// </summary>
    void BuildQrCard() {
        Image card = Ui.Panel(_hud, "QR", Palette.White, 44);
        _qrCard = card.transform as RectTransform;
        Ui.Place(_qrCard, new Vector2(1, 0), new Vector2(-32, 32), new Vector2(330, 440));
        Shadow sh = card.gameObject.AddComponent<Shadow>();
        sh.effectColor = new Color(0, 0, 0, 0.25f);
        sh.effectDistance = new Vector2(0, -10);

        RectTransform img = Ui.Rect(_qrCard, "Image");
        Ui.Place(img, new Vector2(0.5f, 1), new Vector2(0, -24), new Vector2(270, 270));
        _qrImage = img.gameObject.AddComponent<RawImage>();
        _qrImage.color = new Color(1, 1, 1, 0);
        _ = LoadQr();

        Ui.Place(Ui.Label(_qrCard, "Kirim gambarmu!", 34, Palette.Ink, TextAnchor.MiddleCenter).transform as RectTransform, new Vector2(0.5f, 0), new Vector2(0, 92), new Vector2(320, 46));

        Image codeBox = Ui.Panel(_qrCard, "Code", Palette.Sun, 30);
        Ui.Place(codeBox.transform as RectTransform, new Vector2(0.5f, 0), new Vector2(0, 20), new Vector2(270, 64));
        Ui.Stretch(Ui.Label(codeBox.transform, SpacedCode(_code), 42, Palette.Ink).GetComponent<RectTransform>(), 0, 0, 0, 0);

        Ui.PopIn(_qrCard, 0.4f);
    }

    /// <summary>
    /// The bar is created lazily and then only retitled. It is raised above the other UI on each
    /// call, but open dialogs stay above it.
    /// </summary>
    void ShowStatus(string text) {
        if (!_status) {
            Image bar = Ui.Panel(Root, "Status", Palette.A(Palette.Ink, 0.85f), 36);
            _status = bar.transform as RectTransform;
            Ui.Place(_status, new Vector2(0.5f, 0), new Vector2(0, 40), new Vector2(900, 80));
            _statusText = Ui.Label(_status, text, 34, Palette.White);
            Ui.Stretch(_statusText.transform as RectTransform, 20, 0, 20, 0);
        }
        _statusText.text = text;
        _status.SetAsLastSibling();
        KeepDialogsOnTop();
    }

    /// <summary>
    /// Called after every successful sync.
    /// </summary>
    void HideStatus() { if (_status) { Destroy(_status.gameObject); _status = null; } }

    // ---------- pengaturan

    void OpenSettings() {
        // Before the room is running there is no HUD, so back or settings goes to the home screen
        // instead.
        if (!_hud) { App.Show<HomeScreen>(); return; }
        Image scrim = Ui.Panel(Root, "Settings", Palette.Scrim);
        scrim.gameObject.AddComponent<ModalGuard>();
        Ui.Stretch(scrim.transform as RectTransform, 0, 0, 0, 0);
        Image paper = Ui.Panel(scrim.transform, "Box", Palette.Paper, 56);
        RectTransform r = paper.transform as RectTransform;
        Ui.Place(r, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1100, 1040));
        Ui.VStack(r, 22, TextAnchor.UpperCenter, 56);

        Ui.Size(Ui.Label(r, "Pengaturan Layar", 60, Palette.Ink), -1, 80);
        Ui.Size(Ui.Label(r, "Kode layar <b>" + SpacedCode(_code) + "</b>  ·  Cetak lembar di <b>layar-sekolah.example/cetak</b>", 32, Palette.InkSoft), -1, 50);

        // The first button switches to the other theme; its colour matches the theme being left.
        string other = _theme == "zoo" ? "aquarium" : "zoo";
        void row(string a, Color ca, Action fa, string ia, string b, Color cb, Action fb, string ib) {
            RectTransform h = Ui.Rect(r, "Row");
            Ui.Size(h, -1, 120);
            Ui.HStack(h, 24, TextAnchor.MiddleCenter).childForceExpandWidth = true;
            Ui.Size(Ui.Button(h, a, ca, Palette.Ink, fa, ia, 36, 40), 480, 120);
            Ui.Size(Ui.Button(h, b, cb, Palette.Ink, fb, ib, 36, 40), 480, 120);
        }
        void close() => Destroy(scrim.gameObject);
        row("Ganti ke " + Themes.Name(other), _theme == "zoo" ? Palette.Sky : Palette.Leaf,
            () => { close(); _ = ChangeTheme(other); }, "ic_flip",
             _showQr ? "Sembunyikan QR" : "Tampilkan QR", Palette.White, () => { close(); _showQr = !_showQr; PlayerPrefs.SetInt("display.qr", _showQr ? 1 : 0); BuildHud(); }, "ic_qr");
        row(_deleteMode ? "Selesai menghapus" : "Mode hapus", Palette.Coral,
            () => { close(); SetDeleteMode(!_deleteMode); }, "ic_trash",
             "Bersihkan karya", Palette.Sun, () => { close(); Confirm("Hapus semua karya siswa dari layar ini?", () => _ = ClearAll()); }, "ic_retake");
        // Forgetting the stored room and reopening the screen shows the theme picker, which
        // creates a room with a new code.
        row("Layar baru", Palette.White, () => { close(); Confirm("Buat layar baru? Kode layar akan berganti.", () => { PlayerPrefs.DeleteKey("room.code"); PlayerPrefs.DeleteKey("room.token"); App.Show<DisplayScreen>(); }); }, "ic_screen",
             "Menu utama", Palette.White, () => { PlayerPrefs.SetString("mode", "home"); App.Show<HomeScreen>(); }, "ic_back");
        row(Music.Enabled ? "Musik: Nyala" : "Musik: Mati", Palette.Mint,
            () => { close(); Music.Enabled = !Music.Enabled; App.Toast(Music.Enabled ? "Musik latar dinyalakan" : "Musik latar dimatikan"); }, Music.Enabled ? "ic_check" : "ic_close",
             Sfx.Enabled ? "Suara efek: Nyala" : "Suara efek: Mati", Palette.Mint, () => { close(); Sfx.Enabled = !Sfx.Enabled; App.Toast(Sfx.Enabled ? "Suara efek dinyalakan" : "Suara efek dimatikan"); if (Sfx.Enabled) Sfx.Arrive(_theme); }, Sfx.Enabled ? "ic_check" : "ic_close");
        Ui.Size(Ui.Button(r, "Tutup", Palette.Grape, Palette.White, close, "ic_close", 40, 40), -1, 110);
        Ui.PopIn(r, 0);
    }

    /// <summary>
    /// Generic yes/no dialog marked with ModalGuard, so it stays on top and closes on a world swap.
    /// "Ya" closes it before running the action.
    /// </summary>
    void Confirm(string question, Action yes) {
        Image scrim = Ui.Panel(Root, "Confirm", Palette.Scrim);
        scrim.gameObject.AddComponent<ModalGuard>();
        Ui.Stretch(scrim.transform as RectTransform, 0, 0, 0, 0);
        Image paper = Ui.Panel(scrim.transform, "Box", Palette.Paper, 48);
        RectTransform r = paper.transform as RectTransform;
        Ui.Place(r, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900, 420));
        Ui.VStack(r, 30, TextAnchor.MiddleCenter, 56);
        Ui.Size(Ui.Label(r, question, 44, Palette.Ink), -1, 140);
        RectTransform row = Ui.Rect(r, "Row");
        Ui.Size(row, -1, 110);
        Ui.HStack(row, 24, TextAnchor.MiddleCenter);
        Ui.Size(Ui.Button(row, "Batal", Palette.White, Palette.Ink, () => Destroy(scrim.gameObject)), 320, 110);
        Ui.Size(Ui.Button(row, "Ya", Palette.Coral, Palette.White, () => { Destroy(scrim.gameObject); yes(); }), 320, 110);
        Ui.PopIn(r, 0);
    }

    /// <summary>
    /// A 403 gets a dedicated message; other API errors show their own message.
    /// </summary>
    async Task ChangeTheme(string theme) {
        try { await Api.Patch<object>("/api/rooms/" + _code, new { theme }, _token); App.Toast("Tema diganti ke " + Themes.Name(theme)); }
        catch (ApiException e) { App.Toast(e.Status == 403 ? "Layar ini tidak punya izin mengubah tema." : e.Message, true, 3.5f); }
    }

    /// <summary>
    /// Only asks the server. Actors disappear when SyncLoop receives them with a non-live status.
    /// </summary>
    async Task ClearAll() {
        try { await Api.Post<object>("/api/rooms/" + _code + "/clear", null, _token); App.Toast("Karya siswa dibersihkan."); }
        catch (ApiException e) { App.Toast(e.Message, true, 3.5f); }
    }

    // ---------- hapus karya

    void SetDeleteMode(bool on) {
        // Rewires the current world's tap handler and rebuilds the HUD to add or remove the
        // banner.
        _deleteMode = on;
        if (_world) _world.OnDeleteTap = on ? ConfirmDelete : null;
        BuildHud();
        if (on) App.Toast("Ketuk hewan yang ingin dihapus.");
    }

    /// <summary>
    /// The banner doubles as the exit button for delete mode.
    /// </summary>
    void DeleteBanner() {
        Ui.Place(Ui.Button(_hud, "Mode hapus aktif — ketuk untuk selesai", Palette.Coral, Palette.White,
            () => SetDeleteMode(false), "ic_trash", 34, 40).transform as RectTransform,
            new Vector2(0.5f, 0), new Vector2(0, 40), new Vector2(820, 92));
    }

    /// <summary>
    /// Names the species, and the artist shortened to 24 characters when present, both escaped
    /// because Confirm shows them as rich text. Confirming only sends the delete; SyncLoop removes
    /// the actor.
    /// </summary>
    void ConfirmDelete(CreatureActor a) {
        string q = string.IsNullOrWhiteSpace(a.Info.artist)
            ? Esc(a.Info.speciesName)
            : Esc(a.Info.speciesName) + " karya " + Esc(Shorten(a.Info.artist, 24));
        Confirm("Hapus " + q + "?", async () => {
            try { await Api.Delete("/api/creatures/" + a.Info.id, _token); }
            catch (ApiException e) { App.Toast(e.Message, true, 3.5f); }
        });
    }
}
}
