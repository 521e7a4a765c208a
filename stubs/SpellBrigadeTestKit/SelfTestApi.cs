// Stand-in for the Test Kit mod's self test: mods add their steps, and a run plays them in order
// as coroutines on the frame loop (a float waits that many seconds, a Func<bool> until it is true,
// null a frame), prints every check and mark, and saves stills of the (blank) screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace SpellBrigadeTestKit;

public static class SelfTestApi
{
    private static readonly List<(string Mod, string Label, int Order, Func<IEnumerator> Step)> Steps = new();

    public static string OutputDir => Path.Combine(Paths.BepInExRootPath, "SelfTest");

    public static int Passed { get; private set; }
    public static int Failed { get; private set; }
    public static bool Running => Runner.Current != null && Runner.Current;

    public static void AddStep(string mod, string label, int order, Func<IEnumerator> step) => Steps.Add((mod, label, order, step));

    public static bool Check(string mod, bool ok, string what)
    {
        if (ok) Passed++; else Failed++;
        Console.WriteLine($"[TestKit] {(ok ? "PASS" : "FAIL")} {mod}: {what}");
        return ok;
    }

    public static void Mark(string mod, string text) => Console.WriteLine($"[TestKit] {mod}: {text}");

    /// <summary>A still of the screen, as mod_label.png under OutputDir.</summary>
    public static void Capture(string mod, string label)
    {
        var shot = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
        ScreenCapture.CaptureScreenshotIntoRenderTexture(shot);
        var previous = RenderTexture.active;
        RenderTexture.active = shot;
        var tex = new Texture2D(shot.width, shot.height, TextureFormat.RGB24, false);
        tex.ReadPixels(new Rect(0, 0, shot.width, shot.height), 0, 0);
        RenderTexture.active = previous;
        Directory.CreateDirectory(OutputDir);
        var file = Path.Combine(OutputDir, $"{mod}_{label}.png");
        File.WriteAllBytes(file, ImageConversion.EncodeToPNG(tex));
        UnityEngine.Object.Destroy(tex);
        UnityEngine.Object.Destroy(shot);
        Console.WriteLine($"[TestKit] {mod}: still '{label}' -> {file}");
    }

    /// <summary>Starts every step, in order; the frames that follow play them.</summary>
    public static void Run()
    {
        Passed = Failed = 0;
        var go = new GameObject("TestKit.SelfTest");
        UnityEngine.Object.DontDestroyOnLoad(go);
        Runner.Current = go.AddComponent<Runner>();
        Runner.Current.Queue = new Queue<(string, string, int, Func<IEnumerator>)>(Steps.OrderBy(s => s.Order));
    }

    public class Runner : MonoBehaviour
    {
        internal static Runner Current;
        internal Queue<(string Mod, string Label, int Order, Func<IEnumerator> Step)> Queue;
        private IEnumerator _step;
        private object _wait;
        private float _until;

        public void Update()
        {
            while (true)
            {
                if (_wait is Func<bool> until && !until()) return;
                if (_wait is float && Time.unscaledTime < _until) return;
                _wait = null;
                if (_step == null)
                {
                    if (Queue.Count == 0)
                    {
                        Console.WriteLine($"[TestKit] self-test over, {Passed} checks passed and {Failed} failed.");
                        Destroy(gameObject);
                        return;
                    }
                    var next = Queue.Dequeue();
                    Console.WriteLine($"[TestKit] step {next.Order} {next.Mod}: {next.Label}");
                    _step = next.Step();
                }
                bool more;
                try { more = _step.MoveNext(); }
                catch (Exception e) { Check("TestKit", false, "the step threw " + e.GetBaseException().Message); more = false; }
                if (!more) { _step = null; continue; }
                _wait = _step.Current;
                if (_wait is float seconds) _until = Time.unscaledTime + seconds;
                if (_wait == null) return;
            }
        }
    }
}
