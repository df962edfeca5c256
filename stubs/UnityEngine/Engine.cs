// Stand-in for the Unity engine (not Unity's code): the player loop, its SynchronizationContext,
// the scripted input lines and the dump. The player (stubs/UnityPlayer) and the tests drive it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Component> Components = new List<Component>();
        internal static readonly List<MonoBehaviour> PendingStarts = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> Destroys = new List<Object>();
        internal static int FrameCount;
        static readonly Stopwatch Clock = new Stopwatch();
        static LoopContext _context = new LoopContext();
        static Action _input;

        /// <summary>Where output goes (the console unless a test catches it).</summary>
        public static Action<string> Output = Console.WriteLine;
        /// <summary>The image the stand-in camera shows (-webcam FILE); null means no camera.</summary>
        public static string WebcamFile;
        /// <summary>The angle the stand-in camera reports its frames turned by (a phone held upright says 90).</summary>
        public static int WebcamRotation;
        /// <summary>The PlayerPrefs file; by default Unity's place on Linux.</summary>
        public static string PrefsFile;
        public static bool QuitRequested { get; internal set; }

        internal static void Print(string s) => Output(s);

        sealed class LoopContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<(SendOrPostCallback, object)> Work = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => Work.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => Work.Enqueue((d, state));
            public override SynchronizationContext CreateCopy() => this;
        }

        /// <summary>A fresh scene: every object gone, time at zero, screen and input at rest.</summary>
        public static void Reset(int width = 1920, int height = 1080)
        {
            SynchronizationContext.SetSynchronizationContext(_context);
            foreach (var go in Objects.Where(o => o.transform.parent == null).ToList()) Object.Destroy(go);
            try { FlushDestroys(); } catch (Exception e) { Debug.LogException(e); }
            Objects.Clear(); Components.Clear(); PendingStarts.Clear(); Coroutines.Clear(); Destroys.Clear();
            _context = new LoopContext();
            SynchronizationContext.SetSynchronizationContext(_context);
            Screen.width = width; Screen.height = height;
            Input.Clear(); QuitRequested = false; _input = null; WebcamRotation = 0;
            PlayerPrefs.Reload();
            Clock.Restart(); Time.time = 0; Time.deltaTime = 0; FrameCount = 0; _last = 0;
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of the scripts, BeforeSceneLoad first.</summary>
        public static void Boot(Assembly scripts)
        {
            SynchronizationContext.SetSynchronizationContext(_context);
            if (!Clock.IsRunning) Clock.Start();
            var methods = scripts.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>())).Where(x => x.a != null)
                .OrderBy(x => x.a.loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? 0 : 1);
            foreach (var (m, _) in methods) m.Invoke(null, null);
        }

        /// <summary>One frame: input, pending Starts, the input module, Update, coroutines, LateUpdate, posted work,
        /// destroys, then the layout pass.</summary>
        public static void Frame()
        {
            SynchronizationContext.SetSynchronizationContext(_context);
            float now = (float)Clock.Elapsed.TotalSeconds;
            Time.deltaTime = FrameCount == 0 ? 0 : Math.Min(now - Time.time, 1f / 3);
            Time.time = now;
            FrameCount++;
            Input.BeginFrame();
            var input = _input; _input = null;
            Guard(input);
            while (PendingStarts.Count > 0)
            {
                var starts = PendingStarts.ToList(); PendingStarts.Clear();
                // Start is called here whether or not the script is enabled or its object active;
                // Unity calls Start only once the script is enabled and active.
                foreach (var mb in starts) if (mb && !mb.started) { mb.started = true; Send(mb, "Start"); }
            }
            var events = EventSystem.current;
            if (events != null && events.isActiveAndEnabled) Guard(events.Process);
            foreach (var c in Components.ToList())
                if (c is MonoBehaviour mb && mb.started && mb.isActiveAndEnabled) Send(mb, "Update");
            // Only WaitForSecondsRealtime delays by the clock; any other yielded value that is not
            // an enumerator resumes on the next frame.
            foreach (var c in Coroutines.ToList()) if (c.frame != FrameCount && now >= c.resumeAt) Step(c);
            Coroutines.RemoveAll(c => c.done);
            foreach (var c in Components.ToList())
                if (c is MonoBehaviour mb && mb.started && mb.isActiveAndEnabled) Send(mb, "LateUpdate");
            for (int n = _context.Work.Count; n > 0 && _context.Work.TryDequeue(out var w); n--) Guard(() => w.Item1(w.Item2));
            FlushDestroys();
            foreach (var g in Components.OfType<LayoutGroup>().Where(g => g.isActiveAndEnabled).OrderBy(g => Depth(g.transform)).ToList()) Guard(g.Place);
        }

        static int Depth(Transform t) { int d = 0; for (; t != null; t = t._parent) d++; return d; }

        static void Guard(Action a)
        {
            if (a == null) return;
            try { a(); } catch (Exception e) { Debug.LogException(e is TargetInvocationException t ? t.InnerException : e); }
        }

        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a message found by name on the type or its base types, private ones included.</summary>
        internal static void Send(MonoBehaviour mb, string message)
        {
            var key = (mb.GetType(), message);
            if (!Messages.TryGetValue(key, out var m))
            {
                for (var t = mb.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = m;
            }
            if (m != null) Guard(() => m.Invoke(mb, null));
        }

        internal static void Step(Coroutine c)
        {
            if (c.done) return;
            // A coroutine stops only when its owner is destroyed; Unity also stops it when the
            // owner's object is deactivated.
            if (!c.owner) { c.done = true; return; }
            try
            {
                while (c.stack.Count > 0)
                {
                    var top = c.stack.Peek();
                    if (!top.MoveNext()) { c.stack.Pop(); continue; }
                    var y = top.Current;
                    if (y is System.Collections.IEnumerator inner) { c.stack.Push(inner); continue; }
                    c.resumeAt = y is WaitForSecondsRealtime w ? Clock.Elapsed.TotalSeconds + w.seconds : 0;
                    return;
                }
            }
            catch (Exception e) { Debug.LogException(e); }
            c.done = true;
        }

        static void FlushDestroys()
        {
            while (Destroys.Count > 0)
            {
                var batch = Destroys.ToList(); Destroys.Clear();
                foreach (var o in batch)
                {
                    if (o.destroyed) continue;
                    if (o is GameObject go) DestroyTree(go);
                    else if (o is Component c) DestroyComponent(c);
                    else o.destroyed = true;
                }
            }
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var child in go.transform.children.ToList()) if (!child.gameObject.destroyed) DestroyTree(child.gameObject);
            foreach (var c in go.components.ToList()) DestroyComponent(c);
            go.destroyed = true;
            go.transform._parent?.children.Remove(go.transform);
            Objects.Remove(go);
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            // Unity sends OnDisable before OnDestroy; this stub sends only OnDestroy.
            if (c is MonoBehaviour mb) Send(mb, "OnDestroy");
            c.destroyed = true;
            if (!(c is Transform)) c.gameObject.components.Remove(c);
            Components.Remove(c);
        }

        // ---------- the player's input lines ----------

        /// <summary>Runs one input line (tap, type, enter, key, click, screen, wait, dump, quit).</summary>
        public static void Command(string line)
        {
            line = line.Trim();
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string[] nums = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "tap": Act(() => Tap(arg)); break;
                case "type": Act(() => { var f = Field(); if (f != null) { f.text = arg; EventSystem.current?.SetSelectedGameObject(f.gameObject); } else Print("no input field"); }); break;
                case "enter": Act(() => { Input.Press(KeyCode.Return); var f = Field(); if (f != null) f.onEndEdit.Invoke(f.text); }); break;
                case "key": Act(() => Input.Press(Enum.Parse<KeyCode>(arg, true))); break;
                case "click": Act(() => Input.Click(new Vector3(F(nums[0]), F(nums[1]), 0))); break;
                case "screen": Screen.width = (int)F(nums[0]); Screen.height = (int)F(nums[1]); Frame(); break;
                case "wait": Wait(F(arg)); break;
                case "dump": Print(Dump()); break;
                case "quit": QuitRequested = true; break;
                case "": break;
                default: Print("unknown input: " + line); break;
            }
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static void Act(Action a) { _input = a; Frame(); Pace(); }

        /// <summary>Lets `seconds` of frames run at about 60 a second.</summary>
        public static void Wait(float seconds)
        {
            var until = Clock.Elapsed.TotalSeconds + seconds;
            while (Clock.Elapsed.TotalSeconds < until && !QuitRequested) { Frame(); Pace(); }
        }

        static double _last;
        internal static void Pace()
        {
            double next = _last + 1 / 60.0, now = Clock.Elapsed.TotalSeconds;
            if (next > now) Thread.Sleep(TimeSpan.FromSeconds(next - now));
            _last = Math.Max(next, now);
        }

        static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "");

        static IEnumerable<Transform> Live() => Objects.Where(o => o.transform.parent == null && o.activeInHierarchy)
            .SelectMany(o => o.transform.Subtree()).Where(t => t.gameObject.activeInHierarchy);

        static void Tap(string text)
        {
            var button = Live().Select(t => t.gameObject.GetComponent<Button>())
                .Where(b => b != null && b.isActiveAndEnabled && b.IsInteractable())
                .LastOrDefault(b => b.gameObject.name.Contains(text) ||
                    b.GetComponentsInChildren<Text>().Any(t => Plain(t.text).Contains(text)));
            if (button == null) { Print("no button: " + text); return; }
            var data = new PointerEventData(EventSystem.current);
            foreach (var h in button.gameObject.GetComponents<IPointerDownHandler>()) h.OnPointerDown(data);
            foreach (var h in button.gameObject.GetComponents<IPointerUpHandler>()) h.OnPointerUp(data);
            button.onClick.Invoke();
        }

        static InputField Field() => Live().Select(t => t.gameObject.GetComponent<InputField>())
            .LastOrDefault(f => f != null && f.isActiveAndEnabled && f.IsInteractable());

        /// <summary>The active objects as an indented tree: names, texts and world positions.</summary>
        public static string Dump()
        {
            var sb = new StringBuilder();
            void Walk(Transform t, int depth)
            {
                if (!t.gameObject.activeInHierarchy) return;
                var p = t.position;
                sb.Append(' ', depth * 2).Append(t.gameObject.name)
                  .Append(string.Format(CultureInfo.InvariantCulture, " ({0:0.##}, {1:0.##})", p.x, p.y));
                var text = t.gameObject.GetComponent<Text>();
                if (text != null && text.enabled) sb.Append(" \"").Append(text.text).Append('"');
                sb.Append('\n');
                foreach (var c in t.children.ToList()) Walk(c, depth + 1);
            }
            foreach (var o in Objects.Where(o => o.transform.parent == null).ToList()) Walk(o.transform, 0);
            return sb.ToString();
        }
    }
}
