using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpellBrigadeTrinkets.Game;

/*
 * Watches the enemies of the run for the deaths of elites. The enemy types
 * that can be elites are read from the run's configuration.
 */
internal static class EliteWatcher
{
    private const float SweepSeconds = 0.25f;
    private static readonly Dictionary<int, Seen> Tracked = new();
    private static readonly List<int> Gone = new();
    private static readonly HashSet<int> EliteTypes = new();
    private static float _nextSweep;
    private static IntPtr _runPtr;
    private static int _frame;

    /// <summary>Raised with the position where an elite died.</summary>
    public static Action<Vector3> Killed;

    /// <summary>
    /// The elite types are cleared so that they are read again from the next run's configuration.
    /// </summary>
    public static void Reset() { Tracked.Clear(); EliteTypes.Clear(); _runPtr = IntPtr.Zero; _nextSweep = 0f; }

    /// <summary>
    /// At most every SweepSeconds: reads the elite types again when the run changed, then follows
    /// every live elite and reports each one that died.
    /// </summary>
    public static void Sweep(float now)
    {
        if (now < _nextSweep) return;
        _nextSweep = now + SweepSeconds;
        _frame++;
        var run = Singleton<RunManager>.Instance?.CurrentRunConfiguration;
        if (run == null) return;
        if (run.Pointer != _runPtr)
        {
            EliteTypes.Clear();
            _runPtr = run.Pointer;
            AddElites(run);
        }
        if (EliteTypes.Count == 0) return;

        foreach (var enemy in UnityEngine.Object.FindObjectsOfType<Enemy>())
        {
            if (enemy == null || !EliteTypes.Contains((int)enemy.EnemyType)) continue;
            var id = enemy.GetInstanceID();
            if (!Tracked.TryGetValue(id, out var seen))
                Tracked[id] = seen = new Seen { Enemy = enemy, Health = enemy.GetComponent<EnemyHealthContainer>() };
            seen.Frame = _frame;
            seen.Position = enemy.transform.position;
            if (seen.Health == null) continue;
            if (seen.Health.MaxHealth > 0f) seen.HealthFraction = seen.Health.CurrentHealth / seen.Health.MaxHealth;
            if (seen.Health.CurrentHealth <= 0f) Report(seen);
        }

        // An elite gone since the last sweep died unseen if it had been hurt; one at
        // full health was taken away by the game.
        Gone.Clear();
        foreach (var pair in Tracked)
        {
            if (pair.Value.Frame == _frame) continue;
            if (pair.Value.HealthFraction < 1f) Report(pair.Value);
            Gone.Add(pair.Key);
        }
        foreach (var id in Gone) Tracked.Remove(id);
    }

    private static void Report(Seen seen)
    {
        if (seen.Reported) return;
        seen.Reported = true;
        Killed?.Invoke(seen.Position);
    }

    private sealed class Seen
    {
        public Vector3 Position;
        public bool Reported;
        public int Frame;
        public Enemy Enemy;
        public EnemyHealthContainer Health;
        public float HealthFraction = 1f;
    }

    /// <summary>
    /// The run's own list of elite types. Cycle 2+ differs, but using the
    /// weighted pool as a whole is enough: the important distinction is which
    /// enemy types are elite-capable at all, not which cycle later spawns them.
    /// </summary>
    private static void AddElites(RunConfiguration cfg)
    {
        try
        {
            if (cfg == null) return;
            var grouping = cfg.EliteEnemies;
            if (grouping == null) return;
            for (var i = 0; i < grouping.Count; i++)
            {
                var elite = grouping[i];
                if (elite == null) continue;
                AddWeighted(elite.weightedEnemies);
                // Both pools go into one set; a type that appears in both, or in several
                // groupings, is stored once.
                AddWeighted(elite.weightedEnemiesAfterFirstCycle);
            }
        }
        catch (Exception ex) { ModLog.WarnOnce("elites", "Could not read the run's elite enemy types: " + ex.Message); }
    }

    private static void AddWeighted(Il2CppSystem.Collections.Generic.List<EliteEnemyConfiguration.WeightedEnemy> weighted)
    {
        if (weighted == null) return;
        for (var i = 0; i < weighted.Count; i++)
        {
            var entry = weighted[i];
            // Types are kept as int keys.
            if (entry != null) EliteTypes.Add((int)entry.Enemy);
        }
    }
}
