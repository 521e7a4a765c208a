using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpellBrigadeTrinkets.Tests;

/// <summary>The mod is loaded before a test begins.</summary>
public abstract class GameTest
{
    protected GameTest() => Game.Start();
}

/// <summary>
/// The loader's part and the game's part, as the example plays them: the other mods load, then
/// Plugin.Load, a moment in the menu, then missions on the stand-ins. The mod is loaded once.
/// </summary>
internal static class Game
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "trinkets-tests-" + Environment.ProcessId);
    public static readonly List<string> Log = new();
    public static Plugin Plugin;

    public static void Start()
    {
        if (Plugin != null) return;
        Paths.BepInExRootPath = Root;
        Directory.CreateDirectory(Root);
        ManualLogSource.Logged += (_, _, text) => { lock (Log) Log.Add(text); };
        // The loader loads the other mods before this one.
        _ = typeof(SpellBrigadeArcane.GambleApi).Assembly;
        _ = typeof(SpellBrigadeLootBeams.LootBeamsApi).Assembly;
        Plugin = new Plugin();
        Plugin.Load();
        // No map trinkets unless a test asks for them.
        ModConfig.MapSpawnSeconds.Value = 0f;
        Frames.Run(1f);
    }

    /// <summary>Ends the last mission and starts a new one, with this client's wizard at the origin.</summary>
    public static StandInMission NewMission(ulong local = 0)
    {
        Start();
        Frames.EndScene();
        Frames.Run(0.1f);
        var mission = new StandInMission(local);
        Frames.Run(1.1f);
        return mission;
    }

    public static void Run(float seconds) => Frames.Run(seconds);

    public static bool Logged(string part)
    {
        lock (Log) return Log.Exists(l => l != null && l.Contains(part));
    }

    /// <summary>Sets a setting until the returned value is disposed.</summary>
    public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
    {
        var was = entry.Value;
        entry.Value = value;
        return new Undo(() => entry.Value = was);
    }

    private sealed class Undo : IDisposable
    {
        private readonly Action _undo;
        public Undo(Action undo) { _undo = undo; }
        public void Dispose() => _undo();
    }
}
