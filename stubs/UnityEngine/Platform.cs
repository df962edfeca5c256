// Stand-in for the Unity engine (not Unity's code): screen, application, input, PlayerPrefs,
// Resources and ScreenCapture, written from the calls the scripts make.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode { None, Tab, Return, Escape, UpArrow, DownArrow, RightArrow, LeftArrow, KeypadEnter, JoystickButton0 }
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public enum ScreenOrientation { Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, AutoRotation }
    public enum RuntimePlatform { LinuxPlayer, Android, IPhonePlayer }
    public enum UserAuthorization { WebCam = 1, Microphone = 2 }

    public struct Touch { public int fingerId; public Vector2 position; public TouchPhase phase; }

    public static class SleepTimeout { public const int NeverSleep = -1, SystemSetting = -2; }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static bool autorotateToLandscapeLeft { get; set; }
        public static bool autorotateToLandscapeRight { get; set; }
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.AutoRotation;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public static class SystemInfo { public static string deviceName => Environment.MachineName; }
    public static class QualitySettings { public static int vSyncCount { get; set; } }

    public class AsyncOperation
    {
        public bool isDone { get; private set; }
        /// <summary>
        /// Unity calls a handler at once if it is added after the operation has finished. Here a
        /// handler added after Complete is never called.
        /// </summary>
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; completed?.Invoke(this); }
    }

    public static class Application
    {
        public static string version => "1.0";
        /// <summary>
        /// Fixed values: the player always reports a non-mobile Linux desktop, whatever machine
        /// runs it.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => false;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>Ends the player.</summary>
        public static void Quit() { PlayerPrefs.Save(); Engine.QuitRequested = true; }
        /// <summary>
        /// Every permission counts as granted. The request below completes before it is returned,
        /// so its completed event has already fired.
        /// </summary>
        public static bool HasUserAuthorization(UserAuthorization mode) => true;
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode)
        {
            var op = new AsyncOperation(); op.Complete(); return op;
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        static bool _click;
        public static bool multiTouchEnabled { get; set; }
        public static bool touchSupported => false;
        public static int touchCount => 0;
        public static Touch GetTouch(int i) => throw new ArgumentException("no touch " + i);
        public static Vector3 mousePosition { get; private set; }
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        /// <summary>
        /// Only button 0 can report a press; any other button always gives false, unlike Unity.
        /// </summary>
        public static bool GetMouseButtonDown(int b) => b == 0 && _click;

        internal static void BeginFrame() { Down.Clear(); _click = false; }
        internal static void Clear() { BeginFrame(); mousePosition = Vector3.zero; }
        internal static void Press(KeyCode k) => Down.Add(k);
        internal static void Click(Vector3 at) { mousePosition = at; _click = true; }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> _prefs;
        static string FilePath => Engine.PrefsFile ?? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".",
            ".config", "unity3d", "AlsaTor", "Virtual Anak", "prefs");

        static Dictionary<string, string> Prefs
        {
            get
            {
                if (_prefs != null) return _prefs;
                _prefs = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) _prefs[Uri.UnescapeDataString(line.Substring(0, eq))] = Uri.UnescapeDataString(line.Substring(eq + 1));
                    }
                return _prefs;
            }
        }

        internal static void Reload() => _prefs = null;
        public static string GetString(string key, string fallback = "") => Prefs.TryGetValue(key, out var v) ? v : fallback;
        public static int GetInt(string key, int fallback = 0) => Prefs.TryGetValue(key, out var v) && int.TryParse(v, out int i) ? i : fallback;
        /// <summary>
        /// Each set or delete rewrites the whole file at once. Unity keeps such changes in memory
        /// until Save is called or the player quits.
        /// </summary>
        public static void SetString(string key, string value) { Prefs[key] = value ?? ""; Save(); }
        public static void SetInt(string key, int value) { Prefs[key] = value.ToString(); Save(); }
        public static void DeleteKey(string key) { Prefs.Remove(key); Save(); }
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, Prefs.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }
    }

    public static class Resources
    {
        /// <summary>Textures come from Resources/&lt;path&gt;.png beside the app; nothing else is shipped.</summary>
        public static T Load<T>(string path) where T : Object
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".png");
            if (typeof(T) != typeof(Texture2D) || !File.Exists(file)) return null;
            var tex = new Texture2D(2, 2) { name = Path.GetFileName(path) };
            tex.LoadImage(File.ReadAllBytes(file));
            return (T)(Object)tex;
        }
        /// <summary>
        /// Gives a new, empty object that carries only the name, instead of Unity's built-in asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public static class ScreenCapture
    {
        /// <summary>No renderer here: the "screenshot" is the dump of the scene as text.</summary>
        public static void CaptureScreenshot(string path) => File.WriteAllText(path, Engine.Dump());
    }
}
