/*
 * Base for every UI test. The constructor starts the service on its own URL, sends prefs to a
 * fresh temp folder, collects engine output in Log, resets the engine and points Api at the
 * service. Tests then Start the app with optional prefs, drive it with Run commands, and pump
 * frames with Until, while Http, Jpeg and Find act from outside and inspect the scene. Dispose
 * resets the engine, fails the test if any logged line starts with "Exception:", stops the service
 * and removes the folder. Engine, PlayerPrefs, Api.Override and CameraFeed.FlipX are static, hence
 * the assembly-wide switch that runs tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlsaTorServer;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlsaTor.Tests
{
    /// <summary>Each test: a fresh scene, prefs in a temporary file, the service stand-in on a free
    /// loopback port with Api.Override pointing at it; the app started as the player starts it.</summary>
    public abstract class Scene : IDisposable
    {
        protected readonly Service Svc;
        protected readonly List<string> Log = new List<string>();
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        readonly string _dir = Directory.CreateTempSubdirectory("anak").FullName;

        protected Scene()
        {
            Svc = Task.Run(() => Service.StartAsync()).GetAwaiter().GetResult();
            Engine.PrefsFile = Path.Combine(_dir, "prefs");
            Engine.WebcamFile = null;
            // The lock keeps lines logged from other threads from colliding in the list.
            Engine.Output = s => { lock (Log) Log.Add(s); };
            // Reset runs after PrefsFile is set, so the cleared state uses this test's file.
            Engine.Reset();
            Api.Override = Svc.Url;
        }

        protected void Start(params (string key, string value)[] prefs)
        {
            // Prefs are written before Boot so the app reads them at startup. One Frame then lets
            // the first screen build.
            foreach (var (k, v) in prefs) PlayerPrefs.SetString(k, v);
            Engine.Boot(typeof(AppRoot).Assembly);
            Engine.Frame();
        }

        protected static void Run(params string[] lines) { foreach (var l in lines) Engine.Command(l); }

        protected static string Dump() => Engine.Dump();

        /// <summary>Runs frames until the dump holds `text` (or the condition holds), failing after `seconds`.</summary>
        protected void Until(string text, float seconds = 10) => Until(() => Dump().Contains(text), seconds, text);
        protected void Until(Func<bool> done, float seconds = 10, string what = "condition")
        {
            var sw = Stopwatch.StartNew();
            // The condition is checked before each wait, so one that already holds costs no frame.
            // On timeout the failure carries the last 20 log lines and the dump.
            while (!done())
            {
                if (sw.Elapsed.TotalSeconds > seconds) Assert.Fail("timed out waiting for " + what + "\n" + string.Join("\n", Log.TakeLast(20)) + "\n" + Dump());
                Engine.Wait(0.05f);
            }
        }

        protected static readonly System.Net.Http.HttpClient Client = new System.Net.Http.HttpClient();

        /// <summary>A call on the service stand-in, off the loop (as another device would make it).</summary>
        protected Newtonsoft.Json.Linq.JToken Http(string method, string path, object body = null, string token = null, System.Net.Http.HttpContent content = null)
        {
            // The token goes in the X-Room-Token header. If both body and content are given,
            // content wins because it is set last.
            var req = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(method), Svc.Url + path);
            if (token != null) req.Headers.Add("X-Room-Token", token);
            if (body != null) req.Content = new System.Net.Http.StringContent(Json.Write(body), System.Text.Encoding.UTF8, "application/json");
            if (content != null) req.Content = content;
            var text = Task.Run(async () => await (await Client.SendAsync(req)).Content.ReadAsStringAsync()).GetAwaiter().GetResult();
            // The reply is parsed as JSON whatever its status, so a non-JSON body throws here.
            return Newtonsoft.Json.Linq.JToken.Parse(text);
        }

        /// <summary>A JPEG whose pixel i (rows bottom-up) is pixel(i).</summary>
        protected static byte[] Jpeg(int w, int h, Func<int, Color32> pixel, int quality)
        {
            var tex = new Texture2D(w, h);
            // Each index i becomes pixel(i), with column i % w and row i / w counted from the
            // bottom.
            tex.SetPixels32(Enumerable.Range(0, w * h).Select(pixel).ToArray());
            return tex.EncodeToJPG(quality);
        }

        /// <summary>A plain drawing: a filled box on white, as a JPEG.</summary>
        protected static byte[] Drawing(int w = 160, int h = 120) => Jpeg(w, h, i =>
            i % w > w / 4 && i % w < w * 3 / 4 && i / w > h / 4 && i / w < h * 3 / 4 ? new Color32(200, 60, 40, 255) : new Color32(255, 255, 255, 255), 90);

        protected string TempFile(string name) => Path.Combine(_dir, name);

        /// <summary>
        /// Returns the first match in no set order. A null name matches any object.
        /// </summary>
        protected static T Find<T>(string name = null) where T : Component =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(c => name == null || c.gameObject.name == name);

        /// <summary>The player itself, for what only its command line sets.</summary>
        protected string Player(string input, string home, params string[] args)
        {
            // The player dll is found by swapping the tests/AlsaTor.Tests segment of the build
            // folder for stubs/UnityPlayer.
            var dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "AlsaTor.Tests"), Path.Combine("stubs", "UnityPlayer")), "UnityPlayer.dll");
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.ArgumentList.Add(dll);
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["HOME"] = home;
            using var p = Process.Start(psi);
            // Input is closed before reading, so the player sees end of input. Output is read
            // asynchronously before the wait so a full pipe cannot hold the process.
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            var output = p.StandardOutput.ReadToEndAsync();
            Assert.True(p.WaitForExit(60000), "player did not end");
            Assert.Equal(0, p.ExitCode);
            return output.Result;
        }

        public void Dispose()
        {
            // Reset runs first, so exceptions raised while tearing down the scene are in Log
            // before it is checked.
            Engine.Reset();
            Assert.DoesNotContain(Log, l => l.StartsWith("Exception:"));
            Task.Run(() => Svc.DisposeAsync().AsTask()).GetAwaiter().GetResult();
            // An IOException while deleting the folder is ignored, leaving it behind.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }
}
