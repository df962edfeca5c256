/*
 * Builds the home menu over a live aquarium backdrop: two cards that open other screens, a quit
 * confirmation on back, and a hidden dialog for the server address. Start calls
 * LockLandscape(false), saves the mode, creates the backdrop world and then calls Rebuild. Rebuild
 * clears Root and lays everything out, choosing sizes from App.Portrait. The backdrop's GameObject
 * belongs to this screen and is destroyed in OnDestroy. Five quick taps on the logo open
 * ServerDialog, and saving there writes the typed text to Api.Server.
 */
namespace AlsaTor
{
    using UnityEngine;
    using UnityEngine.UI;

    public class HomeScreen : AppScreen
    {
        /// <summary>
        /// Created in Start on a new root GameObject outside Root, so clearing Root never removes
        /// it and OnDestroy must destroy it explicitly.
        /// </summary>
        private World _backdrop;
        /// <summary>
        /// Counts consecutive logo taps for the hidden gesture; _lastTap holds the unscaled time of
        /// the previous tap.
        /// </summary>
        private int _logoTaps;
        private float _lastTap;

        void Start()
        {
            AppRoot.LockLandscape(false);
            PlayerPrefs.SetString("mode", "home");
            var bg = new GameObject("Backdrop");
            _backdrop = bg.AddComponent<AquariumWorld>();
            _backdrop.Build(App.Cam);
            Rebuild();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // _backdrop is still null if the screen is destroyed before Start has run.
            if (_backdrop != null) Destroy(_backdrop.gameObject);
        }

        public override void OnBack()
        {
            // A ModalGuard anywhere under Root means a quit box or server dialog is already open,
            // so repeated back presses don't stack more dialogs.
            if (Root.GetComponentInChildren<ModalGuard>() != null) return;
            var scrim = Ui.Panel(Root, "Quit", Palette.Scrim, 0);
            scrim.gameObject.AddComponent<ModalGuard>();
            Ui.Stretch((RectTransform)scrim.transform, 0, 0, 0, 0);
            var box = Ui.Panel(scrim.transform, "Box", Palette.Paper, 48);
            Ui.Place((RectTransform)box.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(820, 380));
            Ui.VStack((RectTransform)box.transform, 28, TextAnchor.MiddleCenter, 48);
            Ui.Size(Ui.Label(box.transform, "Tutup Virtual Anak?", 48, Palette.Ink), -1, 70);
            var row = Ui.Rect(box.transform, "Row"); Ui.Size(row, -1, 104);
            Ui.HStack(row, 24, TextAnchor.MiddleCenter);
            // Destroying the scrim removes the box, its buttons and the ModalGuard together, so
            // back works again afterwards.
            Ui.Size(Ui.Button(row, "Batal", Palette.White, Palette.Ink, () => Destroy(scrim.gameObject)), 300, 104);
            Ui.Size(Ui.Button(row, "Tutup", Palette.Coral, Palette.White, Application.Quit), 300, 104);
            Ui.PopIn(box.transform);
        }

        protected override void Rebuild()
        {
            // Clearing Root first lets Rebuild run again without duplicating the layout; p is read
            // once so every size below uses the same orientation.
            Ui.Clear(Root);
            bool p = App.Portrait;
            var scrim = Ui.Panel(Root, "Scrim", Palette.A(Palette.Ink, 0.35f), 0);
            // The tint only darkens the backdrop; with raycastTarget off it never takes pointer
            // events.
            Ui.Stretch((RectTransform)scrim.transform, 0, 0, 0, 0); scrim.raycastTarget = false;

            var col = Ui.Rect(Root, "Column");
            Ui.Place(col, new Vector2(0.5f, 0.5f), Vector2.zero, p ? new Vector2(940, 1700) : new Vector2(1500, 900));
            Ui.VStack(col, p ? 40 : 36, TextAnchor.MiddleCenter);

            var logoRow = Ui.Rect(col, "Logo"); Ui.Size(logoRow, -1, p ? 260 : 200);
            Ui.HStack(logoRow, 28, TextAnchor.MiddleCenter);
            var iconImg = Ui.Picture(logoRow, "icon");
            // The icon must be a raycast target, or the Button added below would never receive
            // taps.
            iconImg.raycastTarget = true;
            Ui.Size(iconImg, p ? 200 : 170, p ? 200 : 170);
            iconImg.gameObject.AddComponent<Button>().onClick.AddListener(OnLogoTap);

            var title = Ui.Rect(logoRow, "Title"); Ui.Size(title, p ? 600 : 760, p ? 200 : 170);
            Ui.VStack(title, 4, TextAnchor.MiddleLeft);
            Ui.Size(Ui.Label(title, "Virtual <color=#FFD23F>Anak</color>", p ? 92 : 104, Palette.White, TextAnchor.MiddleLeft), -1, p ? 110 : 120);
            Ui.Size(Ui.Label(title, "Gambar anak-anak jadi hidup!", p ? 40 : 42, Palette.A(Palette.White, 0.85f), TextAnchor.MiddleLeft), -1, 50);
            Ui.PopIn(logoRow);

            var cards = Ui.Rect(col, "Cards"); Ui.Size(cards, -1, p ? 1100 : 520);
            // Portrait stacks the cards vertically in a 1100-high area; landscape puts them side
            // by side in a 520-high row, with the layout group controlling and expanding child
            // widths.
            if (p)
            {
                Ui.VStack(cards, 36, TextAnchor.MiddleCenter);
            }
            else
            {
                var h = Ui.HStack(cards, 48, TextAnchor.MiddleCenter);
                h.childForceExpandWidth = true; h.childControlWidth = true;
            }

            // The last argument delays each card's pop-in, 0.1 s then 0.2 s, so the cards appear
            // one after the other.
            Card(cards, "ic_screen", "Layar Besar", "Tampilkan akuarium atau kebun binatang di TV / layar sentuh.", Palette.Sky, () => App.Show<DisplayScreen>(), 0.1f);
            Card(cards, "ic_camera", "Scanner", "Foto gambar siswa lalu kirim hewannya ke layar besar.", Palette.Sun, () => App.Show<ScannerScreen>(), 0.2f);

            Ui.Size(Ui.Label(col, "Cetak lembar mewarnai di <b>colorsheets.example/cetak</b>   ·   v" + Application.version, 30, Palette.A(Palette.White, 0.8f)), -1, 60);
        }

        void Card(Transform parent, string icon, string title, string body, Color accent, System.Action onClick, float delay)
        {
            // The whole white panel is the click target; the "Go" strip below has no Button of its
            // own, and PressBounce sits on the same object as the card's Button.
            var card = Ui.Panel(parent, "Card " + title, Palette.White, 56);
            var rt = (RectTransform)card.transform;
            Ui.Size(card, App.Portrait ? 920 : 680, App.Portrait ? 500 : 520);
            var sh = card.gameObject.AddComponent<Shadow>(); sh.effectColor = new Color(0, 0, 0, 0.25f); sh.effectDistance = new Vector2(0, -12);
            card.gameObject.AddComponent<Button>().onClick.AddListener(() => onClick());
            card.gameObject.AddComponent<PressBounce>();

            // Content is inset 56 on the left and right and 48 on the top and bottom, then stacked
            // as badge, title, body and the Go strip.
            var inner = Ui.Stretch(Ui.Rect(rt, "Inner"), 56, 48, 56, 48);
            Ui.VStack(inner, 22, TextAnchor.MiddleCenter);
            var iconRow = Ui.Rect(inner, "BadgeRow"); Ui.Size(iconRow, -1, 160);
            Ui.HStack(iconRow, 0, TextAnchor.MiddleCenter);
            var badge = Ui.Panel(iconRow, "Badge", accent, 70);
            Ui.Size(badge, 160, 160);
            var ic = Ui.Picture(badge.transform, icon, Palette.Ink);
            Ui.Stretch((RectTransform)ic.transform, 36, 36, 36, 36);
            Ui.Size(Ui.Label(inner, title, 64, Palette.Ink), -1, 80);
            Ui.Size(Ui.Label(inner, body, 36, Palette.InkSoft), -1, 110);

            var go = Ui.Panel(inner, "Go", accent, 40); Ui.Size(go, -1, 86);
            Ui.Stretch(Ui.Label(go.transform, "Mulai", 42, Palette.Ink).GetComponent<RectTransform>(), 0, 0, 0, 0);
            Ui.PopIn(rt, delay);
        }

        void OnLogoTap()
        {
            // Tapping at 0.0, 0.5, 1.0, 1.6 and 2.0 s opens the dialog on the fifth tap; any gap
            // over 1.2 s resets the count, and that tap counts as the first. Unscaled time keeps
            // the window independent of Time.timeScale.
            if (Time.unscaledTime - _lastTap > 1.2f) _logoTaps = 0;
            _lastTap = Time.unscaledTime;
            if (++_logoTaps < 5) return;
            // Resetting means opening the dialog again takes five fresh taps.
            _logoTaps = 0;
            ServerDialog.Open(Root);
        }
    }

    public static class ServerDialog
    {
        public static void Open(Transform parent)
        {
            // The scrim carries a ModalGuard, so HomeScreen.OnBack does nothing while this dialog
            // is open.
            var scrim = Ui.Panel(parent, "ServerDialog", Palette.Scrim, 0);
            scrim.gameObject.AddComponent<ModalGuard>();
            Ui.Stretch((RectTransform)scrim.transform, 0, 0, 0, 0);
            var box = Ui.Panel(scrim.transform, "Box", Palette.Paper, 48);
            Ui.Place((RectTransform)box.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900, 520));
            Ui.VStack((RectTransform)box.transform, 24, TextAnchor.MiddleCenter, 48);
            Ui.Size(Ui.Label(box.transform, "Alamat server", 48, Palette.Ink), -1, 70);
            var input = Ui.Input(box.transform, "https://app-server.example");
            // The field starts with the current Api.Server value, so Batal leaves it unchanged.
            input.text = Api.Server;
            Ui.Size(input, -1, 100);
            var row = Ui.Rect(box.transform, "Row"); Ui.Size(row, -1, 100);
            Ui.HStack(row, 24, TextAnchor.MiddleCenter);
            Ui.Size(Ui.Button(row, "Batal", Palette.White, Palette.Ink, () => Object.Destroy(scrim.gameObject)), 300, 100);
            Ui.Size(Ui.Button(row, "Simpan", Palette.Grape, Palette.White, () =>
            {
                // The text is stored exactly as typed, the toast echoes the value read back from
                // Api.Server, and then the scrim and box are destroyed.
                Api.Server = input.text;
                AppRoot.I.Toast("Server: " + Api.Server, false, 3.5f);
                Object.Destroy(scrim.gameObject);
            }), 300, 100);
            Ui.PopIn(box.transform);
        }
    }
}
