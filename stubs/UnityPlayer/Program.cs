// Stand-in for the Unity player (the host's part): boots the scripts and runs the player loop,
// taking the input lines of standard input one at a time (see README).
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        string Arg(string name) { int i = Array.IndexOf(args, name); return i >= 0 && i < args.Length - 1 ? args[i + 1] : null; }
        Engine.Reset(int.Parse(Arg("-screen-width") ?? "1920"), int.Parse(Arg("-screen-height") ?? "1080"));
        Engine.WebcamFile = Arg("-webcam");
        var lines = new BlockingCollection<string>();
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); }) { IsBackground = true }.Start();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; Engine.Command("quit"); };
        Engine.Boot(Assembly.Load("AlsaTor"));
        Engine.Frame();
        while (!Engine.QuitRequested)
        {
            if (lines.TryTake(out var line)) Engine.Command(line);
            else Engine.Wait(1 / 60f);
        }
        return 0;
    }
}
