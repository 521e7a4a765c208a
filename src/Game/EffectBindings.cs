using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using SpellBrigadeTrinkets.Core;
using UnityEngine;

namespace SpellBrigadeTrinkets.Game;

/*
 * A wizard's PickupBuffEffectPlayer holds a list of which buff effect plays
 * for which stat (statEffects). Some stats the timed trinkets grant have no
 * entry in that list, so the game would show no effect for them.
 *
 * The missing stats are written into the list: an entry with a stat that is
 * not a defined StatType is reused first, otherwise a copy of an existing
 * entry is appended. The entry then gets the stat and a silent effect
 * through StructSlot.
 */
internal static class EffectBindings
{
    // The stats the timed trinkets grant; filled on the first update.
    private static readonly List<StatType> Needed = new();
    private static float _next;
    /// <summary>
    /// Each pass runs at most once every this many seconds, because the effect lists may not exist
    /// yet when a mission starts.
    /// </summary>
    private const float SettledSeconds = 2f;
    private static int _logs;

    /// <summary>Runs the binding pass right away instead of waiting for the timer.</summary>
    public static void Now(float now) { _next = 0f; Update(now); }

    /// <summary>
    /// Of the wizards that have an effect list, how many there are, and how
    /// many of them cover every needed stat.
    /// </summary>
    public static (int any, int all) Coverage()
    {
        // "any" counts only wizards whose effect list exists; "all" counts only those that also
        // have a playing effect for every needed stat.
        var any = 0; var all = 0;
        foreach (var p in Players.All)
        {
            var list = Players.EffectPlayer(p)?.statEffects;
            if (list == null) continue;
            any++;
            var has = new HashSet<StatType>();
            for (var i = 0; i < list.Count; i++)
                if (list[i].Effect != null) has.Add(list[i].StatType);
            // While Needed is empty, no wizard counts as covered, so the result before the first
            // Update is (n, 0).
            var good = Needed.Count > 0;
            foreach (var s in Needed) good &= has.Contains(s);
            if (good) all++;
        }
        return (any, all);
    }

    /*
     * A silent particle system under the wizard, made once per wizard: it
     * does not play on awake, holds no particles, emits nothing and does not
     * render. If it cannot be made, null is returned and the caller uses the
     * game's own effect.
     */
    private static ParticleSystem QuietEffect(PickupBuffEffectPlayer p)
    {
        try
        {
            // The child is found by name, so repeated calls for the same wizard reuse one object
            // instead of adding another.
            var existing = p.transform.Find("TrinketsQuietEffect");
            if (existing != null)
            {
                var found = existing.GetComponent<ParticleSystem>();
                if (found != null) return found;
            }
            var go = new GameObject("TrinketsQuietEffect");
            go.transform.SetParent(p.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared at once, so nothing shows before the settings below take hold.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.maxParticles = 0;
            var emission = ps.emission;
            emission.enabled = false;
            // The renderer is turned off as well, so nothing is drawn even if a particle were
            // emitted.
            var r = go.GetComponent<ParticleSystemRenderer>();
            if (r != null) r.enabled = false;
            return ps;
        }
        catch (Exception ex)
        {
            ModLog.WarnOnce("quiet-effect", "Could not make a silent buff effect; reusing the game's. " + ex.GetBaseException().Message);
            return null;
        }
    }

    /// <summary>Called every frame; the work runs on a timer.</summary>
    public static void Update(float now)
    {
        if (now < _next) return;
        _next = now + SettledSeconds;

        // Filled once. Stat names that do not parse as a StatType are skipped; if none parse, the
        // list stays empty and this runs again on every pass.
        if (Needed.Count == 0)
            foreach (var d in Trinkets.All)
                if (d.Effect == TrinketEffect.TimedStat &&
                    Enum.TryParse<StatType>(d.Stat, out var s) && !Needed.Contains(s))
                    Needed.Add(s);

        try
        {
            var any = 0;
            var bound = 0;
            foreach (var p in Players.All)
            {
                var fx = Players.EffectPlayer(p);
                if (fx == null) continue;                 // not loaded yet: try again
                var list = fx.statEffects;
                // An empty list has no entry to copy or to take an effect from, so it is left
                // alone.
                if (list == null || list.Count == 0) continue;
                any++;

                var have = new HashSet<StatType>();
                var raw = new List<string>();
                var broken = new List<int>();
                for (var i = 0; i < list.Count; i++)
                {
                    var t = list[i].StatType;
                    // Undefined stat values are logged as "broken", and their indices are kept for
                    // reuse.
                    raw.Add(Enum.IsDefined(typeof(StatType), t) ? t.ToString() : "broken");
                    if (Enum.IsDefined(typeof(StatType), t)) have.Add(t);
                    else broken.Add(i);
                }
                // The source is the first entry with a defined stat and an effect. Any later
                // MoveSpeedModifier entry replaces it, so the last such entry wins when there is
                // one.
                PickupBuffEffectPlayer.StatEffectBinding source = null;
                for (var i = 0; i < list.Count; i++)
                    if (Enum.IsDefined(typeof(StatType), list[i].StatType) && list[i].Effect != null &&
                        (source == null || list[i].StatType == StatType.MoveSpeedModifier))
                        source = list[i];
                // Without a source there is no effect to fall back on and nothing to append.
                if (source == null) continue;

                var missing = false;
                foreach (var s in Needed) missing |= !have.Contains(s);
                if (!missing) continue;                   // has them all
                // Counts wizards that still lacked at least one needed stat on this pass.
                bound++;

                // Missing stats reuse broken entries first, then a copy of the
                // source entry is appended.
                var added = new List<string>();
                foreach (var s in Needed)
                {
                    if (have.Contains(s)) continue;
                    int wrote;
                    if (broken.Count > 0)
                    {
                        // Broken slots are filled in ascending index order, one per missing stat.
                        wrote = broken[0];
                        broken.RemoveAt(0);
                    }
                    else
                    {
                        // The appended entry is only a placeholder; its stat and effect are
                        // overwritten in place at its index below.
                        list.Add(source);
                        wrote = list.Count - 1;
                    }
                    // The entry gets the stat and the silent effect, or the
                    // source's effect when no silent one could be made.
                    var quiet = QuietEffect(fx);
                    if (!StructSlot.Write(list.Pointer, wrote, (int)s,
                        (quiet ?? source.Effect).Pointer, out var error))
                    {
                        ModLog.Warn($"Could not add the {s} buff effect: {error}.");
                        // A failed write puts the next timed pass out of reach; only Now runs the
                        // pass again.
                        _next = now + 1e9f;
                        return;
                    }
                    added.Add(s.ToString());
                }

                // Only the first eight wizards that needed entries are logged.
                if (_logs++ < 8)
                {
                    var afterObj = fx.statEffects;
                    var after = new List<string>();
                    for (var i = 0; i < afterObj.Count; i++)
                        after.Add((Enum.IsDefined(typeof(StatType), afterObj[i].StatType) ? afterObj[i].StatType.ToString() : "broken") +
                                  (afterObj[i].Effect != null ? "" : "(no effect)"));
                    ModLog.Info($"Buff effects on '{fx.gameObject.name}' ({(fx.gameObject.scene.IsValid() ? "in the level" : "prefab")}): had [{string.Join(", ", raw)}], added [{string.Join(", ", added)}] (silent effect, {source.StatType} as fallback); list now [{string.Join(", ", after)}].");
                }
            }
            if (any > 0 && bound == 0) _next = now + SettledSeconds;
        }
        catch (Exception ex)
        {
            // After an error, the pass backs off 30 s, and the error is logged at most once per 60
            // s.
            _next = now + 30f;
            ModLog.ErrorThrottled("bindings", ex, now, 60f);
        }
    }
}
