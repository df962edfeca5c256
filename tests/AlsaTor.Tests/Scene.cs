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
        readonly string _dir = Directory.CreateTempSubdirectory("anak").FullName;

        protected Scene()
        {
            Svc = Task.Run(() => Service.StartAsync()).GetAwaiter().GetResult();
            Engine.PrefsFile = Path.Combine(_dir, "prefs");
            Engine.WebcamFile = null;
            Engine.Output = s => { lock (Log) Log.Add(s); };
            Engine.Reset();
            Api.Override = Svc.Url;
        }

        protected void Start(params (string key, string value)[] prefs)
        {
            foreach (var (k, v) in prefs) PlayerPrefs.SetString(k, v);
            Engine.Boot(typeof(AppRoot).Assembly);
            Engine.Frame();
        }

        protected static void Run(params string[] lines) { foreach (var l in lines) Engine.Command(l); }

        protected static string Dump() => Engine.Dump();

        /// <summary>Runs frames until the dump holds `text` (or the condition holds), failing after `seconds`.</summary>
        protected static void Until(string text, float seconds = 10) => Until(() => Dump().Contains(text), seconds, text);
        protected static void Until(Func<bool> done, float seconds = 10, string what = "condition")
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.Elapsed.TotalSeconds > seconds) Assert.Fail("timed out waiting for " + what + "\n" + Dump());
                Engine.Wait(0.05f);
            }
        }

        protected string TempFile(string name) => Path.Combine(_dir, name);

        protected static T Find<T>(string name = null) where T : Component =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(c => name == null || c.gameObject.name == name);

        /// <summary>The player itself, for what only its command line sets.</summary>
        protected string Player(string input, string home, params string[] args)
        {
            var dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "AlsaTor.Tests"), Path.Combine("stubs", "UnityPlayer")), "UnityPlayer.dll");
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.ArgumentList.Add(dll);
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["HOME"] = home;
            using var p = Process.Start(psi);
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            var output = p.StandardOutput.ReadToEndAsync();
            Assert.True(p.WaitForExit(60000), "player did not end");
            Assert.Equal(0, p.ExitCode);
            return output.Result;
        }

        public void Dispose()
        {
            Engine.Reset();
            Task.Run(() => Svc.DisposeAsync().AsTask()).GetAwaiter().GetResult();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }
}
