/*
 * Bootstraps a single persistent app host before any scene loads. It builds or reuses the camera,
 * audio listener and event system, then creates one overlay Canvas with a screen layer and a toast
 * layer above it. Start reads command-line switches and the saved mode preference to pick the
 * first screen, and Show<T> swaps screens by destroying the current one and clearing the screen
 * layer. Each frame, Update re-applies the canvas scaler when orientation flips and raises
 * OrientationChanged, which AppScreen subclasses hook in Awake to call Rebuild. Escape closes the
 * highest-Order ModalGuard, or else forwards to the active screen's OnBack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AlsaTor
{
    // Host untuk seluruh UI. Satu Canvas tunggal; layar berganti via Show<T>().
    // Ukuran sebenarnya di-set dari reference aspect (1920x1080 / 1080x1920);
    // font & jarak baru terasa benar setelah ini, jangan diubah.
    public class AppRoot : MonoBehaviour
    {
        /// <summary>
        /// Singleton set in Awake. Boot checks it so only one host is created, and AppScreen
        /// reaches the host through it.
        /// </summary>
        public static AppRoot I { get; private set; }
        public Camera Cam { get; private set; }
        public Canvas Canvas { get; private set; }
        public RectTransform UiRoot { get; private set; }
        /// <summary>
        /// Computed live from the screen on each read; Update compares it with _lastPortrait to
        /// detect a rotation.
        /// </summary>
        public bool Portrait => Screen.height > Screen.width;
        public event Action OrientationChanged;

        CanvasScaler _scaler;
        /// <summary>
        /// Set from the -mode switch in Start; when non-null it takes precedence over the saved
        /// mode preference.
        /// </summary>
        string _modeOverride;
        RectTransform _toastLayer;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Runs before the first scene loads, so the host exists before any scene object's
            // Awake; the null check prevents a second host.
            if (I == null) new GameObject("Virtual Anak").AddComponent<AppRoot>();
        }

        void Awake()
        {
            I = this;
            DontDestroyOnLoad(gameObject);

            Application.targetFrameRate = 60;
            // vSync is turned off so that the targetFrameRate of 60 is what governs frame pacing.
            QualitySettings.vSyncCount = 0;
            Input.multiTouchEnabled = true;

            // Reuses a scene camera tagged MainCamera if one exists; otherwise creates one that
            // persists across scene loads.
            Cam = Camera.main;
            if (Cam == null)
            {
                var go = new GameObject("Main Camera");
                go.tag = "MainCamera";
                Cam = go.AddComponent<Camera>();
                DontDestroyOnLoad(go);
            }
            // An AudioListener is added to the camera only when none exists, so there is never a
            // duplicate listener.
            if (FindAnyObjectByType<AudioListener>() == null) Cam.gameObject.AddComponent<AudioListener>();
            AudioListener.volume = 1f;
            Cam.clearFlags = CameraClearFlags.SolidColor;
            Cam.backgroundColor = Palette.Ink;
            Cam.orthographic = true;
            Cam.orthographicSize = 5f;
            Cam.transform.position = new Vector3(0, 0, -10);

            // uGUI needs an EventSystem to deliver clicks and touches; one is created only when
            // none is present.
            if (FindAnyObjectByType<UnityEngine.EventSystems.EventSystem>() == null)
                DontDestroyOnLoad(new GameObject("EventSystem",
                    typeof(UnityEngine.EventSystems.EventSystem), typeof(UnityEngine.EventSystems.StandaloneInputModule)));

            var canvasGo = new GameObject("Canvas", typeof(RectTransform));
            DontDestroyOnLoad(canvasGo);
            Canvas = canvasGo.AddComponent<Canvas>();
            Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            Canvas.sortingOrder = 10;
            _scaler = canvasGo.AddComponent<CanvasScaler>();
            _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            _scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            canvasGo.AddComponent<GraphicRaycaster>();

            // Toasts is created after Screens, so as the later sibling it renders above every
            // screen.
            UiRoot = Ui.Stretch(Ui.Rect(canvasGo.transform, "Screens"), 0, 0, 0, 0);
            _toastLayer = Ui.Stretch(Ui.Rect(canvasGo.transform, "Toasts"), 0, 0, 0, 0);
            // ApplyScaler also records the starting orientation in _lastPortrait, so Update does
            // not raise OrientationChanged on the first frame.
            ApplyScaler();
        }

        void Start()
        {
            var args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end because every switch reads its value from the
            // next argument; a switch given as the very last argument is ignored.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-server") Api.Override = args[i + 1];
                if (args[i] == "-mode") _modeOverride = args[i + 1];
                if (args[i] == "-shot")
                {
                    // -shotint is searched across the whole argument list, so it may appear before
                    // or after -shot. A missing or unparsable value falls back to 6 seconds, and
                    // the invariant culture makes 2.5 parse the same on any locale.
                    int j = Array.IndexOf(args, "-shotint");
                    float every = j >= 0 && j < args.Length - 1 && float.TryParse(args[j + 1],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var iv) ? iv : 6f;
                    StartCoroutine(Shots(args[i + 1], every));
                }
            }
            Sfx.Prewarm();

            // Any value other than scanner or display, including no saved mode at all, opens
            // HomeScreen.
            string mode = _modeOverride ?? PlayerPrefs.GetString("mode");
            if (mode == "scanner") Show<ScannerScreen>();
            else if (mode == "display") Show<DisplayScreen>();
            else Show<HomeScreen>();
        }

        /// <summary>
        /// Takes up to 200 screenshots, one every `every` seconds of unscaled time, so it keeps
        /// running even when timeScale is 0. For the path out/s.png the files are out/s_1.png,
        /// out/s_2.png and so on.
        /// </summary>
        System.Collections.IEnumerator Shots(string path, float every)
        {
            for (int n = 1; n <= 200; n++)
            {
                yield return new WaitForSecondsRealtime(every);
                ScreenCapture.CaptureScreenshot(path.Replace(".png", "") + "_" + n + ".png");
            }
        }

        void ApplyScaler()
        {
            _lastPortrait = Portrait;
            // Portrait uses a 1080x1920 reference matched on width, and landscape uses 1920x1080
            // matched on height. For example, a 720x1280 phone scales the UI by 720/1080 ≈ 0.667.
            _scaler.referenceResolution = Portrait ? new Vector2(1080, 1920) : new Vector2(1920, 1080);
            _scaler.matchWidthOrHeight = Portrait ? 0f : 1f;
        }

        bool _lastPortrait;

        void Update()
        {
            // Rotation is detected by polling. The scaler is updated before listeners run, so
            // rebuilt layouts use the new scale.
            if (Portrait != _lastPortrait)
            {
                ApplyScaler();
                OrientationChanged?.Invoke();
            }
            // Tombol back Android. Satu kali tekan = tutup modal paling atas
            // kalau ada; kalau tidak, diteruskan ke OnBack layar aktif.
            if (Input.GetKeyDown(KeyCode.Escape) && _screen != null)
            {
                // Finds all live ModalGuard objects and destroys the one with the highest Order,
                // so each key press closes one modal.
                var modals = FindObjectsByType<ModalGuard>(FindObjectsSortMode.None);
                if (modals.Length > 0)
                    Destroy(modals.OrderByDescending(m => m.Order).First().gameObject);
                else
                    _screen.OnBack();
            }
            Focus.Tick();
        }

        AppScreen _screen;

        public T Show<T>() where T : AppScreen
        {
            // Only one screen exists at a time. The old screen is destroyed and UiRoot is cleared
            // before the new component is added, and the new component's Awake runs inside
            // AddComponent and builds its own Root under UiRoot.
            if (_screen) Destroy(_screen.gameObject);
            Ui.Clear(UiRoot);
            var go = new GameObject(typeof(T).Name);
            // The screen object is parented to the persistent host, while its visuals live under
            // UiRoot.
            go.transform.SetParent(transform, false);
            var scr = go.AddComponent<T>();
            _screen = scr;
            return scr;
        }

        /// <summary>
        /// Tracks live toasts so each new one stacks above the others. Destroyed entries compare
        /// equal to null and are pruned before the new one is positioned.
        /// </summary>
        readonly List<RectTransform> _toasts = new List<RectTransform>();

        public void Toast(string message, bool error = false, float seconds = 3.5f)
        {
            var p = Ui.Panel(_toastLayer, "Toast", error ? Palette.Coral : Palette.A(Palette.Ink, 0.92f), 36);
            var rt = (RectTransform)p.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            // Tumpuk ke atas, masing-masing punya timer sendiri.
            _toasts.RemoveAll(x => x == null);
            // Each toast sits 120 units above the previous one. With two still alive, the third
            // goes to y = 60 + 2*120 = 300 above the bottom centre.
            rt.anchoredPosition = new Vector2(0, 60 + _toasts.Count * 120);
            _toasts.Add(rt);
            var t = Ui.Label(rt, message, 38, Palette.White, TextAnchor.MiddleCenter);
            var h = p.gameObject.AddComponent<HorizontalLayoutGroup>();
            h.padding = new RectOffset(48, 48, 26, 26); h.childControlWidth = h.childControlHeight = true;
            // Label width is estimated at 22 units per character plus 40, capped at 900; a
            // 20-character message gets 480.
            Ui.Size(t, Mathf.Min(900, message.Length * 22 + 40), -1);
            var fit = p.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            Ui.PopIn(rt, 0);
            var cg = Ui.Group(rt);
            // After the given seconds, the toast fades its group alpha from 1 to 0 over 0.4 s and
            // is then destroyed. The rt checks skip the work if the toast is already gone.
            Tween.Delay(seconds, () => Tween.Run(0.4f, k => { if (rt) cg.alpha = 1 - k; }, Ease.OutCubic,
                () => { if (rt) Destroy(rt.gameObject); }, rt));
        }

        public static void LockLandscape(bool landscape)
        {
            // Hanya arah landscape yang boleh diputar otomatis saat dikunci.
            // Di perangkat mobile orientasi dipaksa landscape dulu, lalu
            // dikembalikan ke AutoRotation dalam batas arah yang diizinkan.
            Screen.autorotateToLandscapeLeft = true;
            Screen.autorotateToLandscapeRight = true;
            // Portrait autorotation is allowed only when not locked to landscape; upside-down
            // portrait is disabled in both cases.
            Screen.autorotateToPortrait = !landscape;
            Screen.autorotateToPortraitUpsideDown = false;
            if (UnityEngine.Application.isMobilePlatform)
            {
                Screen.orientation = landscape ? ScreenOrientation.LandscapeLeft : ScreenOrientation.AutoRotation;
                if (landscape) Screen.orientation = ScreenOrientation.AutoRotation;
            }
        }
    }

    /// <summary>
    /// Base class for screens created by AppRoot.Show&lt;T&gt;. Each screen owns a full-stretch
    /// Root under UiRoot named after its concrete type, and stays subscribed to orientation changes
    /// for its lifetime.
    /// </summary>
    public abstract class AppScreen : MonoBehaviour
    {
        protected RectTransform Root;
        protected AppRoot App => AppRoot.I;

        /// <summary>
        /// Subclasses that override Awake must call this base method first, since Root is created
        /// and Rebuild is subscribed here.
        /// </summary>
        protected virtual void Awake()
        {
            Root = Ui.Stretch(Ui.Rect(AppRoot.I.UiRoot, GetType().Name), 0, 0, 0, 0);
            AppRoot.I.OrientationChanged += Rebuild;
        }
        protected virtual void OnDestroy()
        {
            if (AppRoot.I != null) AppRoot.I.OrientationChanged -= Rebuild;
            // Root lives under UiRoot rather than under this object, so it has to be destroyed
            // explicitly.
            if (Root) Destroy(Root.gameObject);
        }
        // Layout berubah saat rotasi; layar yang butuh reset state-nya override ini.
        protected virtual void Rebuild() { }
        /// <summary>
        /// AppRoot calls this on Escape when no modal is open; the default does nothing.
        /// </summary>
        public virtual void OnBack() { }
    }
}
