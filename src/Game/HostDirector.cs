using System;
using System.Collections.Generic;
using SpellBrigadeTrinkets.Core;
using UnityEngine;

namespace SpellBrigadeTrinkets.Game;

/*
 * The host side of the lying trinkets: they spawn where an elite dies and
 * around the map, a wizard standing near one takes it, and every client is
 * told.
 */
internal static partial class HostDirector
{
    private const float ResendSeconds = 2f;

    private sealed class LyingOrb
    {
        public OrbInfo Info;
        public float Born;
    }

    // Host state: the lying orbs, the buff ledger, and the mission they
    // belong to.
    private static readonly Dictionary<int, LyingOrb> Orbs = new();
    private static readonly List<int> Expired = new();
    private static readonly BuffLedger Ledger = new();
    private static readonly System.Random Rng = new();
    private static IntPtr _missionPtr;
    private static int _nextId = 1;
    private static float _nextMapSpawn;
    private static float _nextResend;
    private static bool _dirty;
    private static int _cycle;
    private static bool _hooked;
    private static float _checkAt = -1f;
    private static (ulong client, TrinketKind kind) _check;

    /// <summary>
    /// _nextId is not reset, so within a session a new orb never reuses an earlier id.
    /// </summary>
    public static void Reset()
    {
        // A round just went away, and with it whatever it had on the ground.
        var had = Orbs.Count > 0;
        Orbs.Clear(); Ledger.Clear(); _missionPtr = IntPtr.Zero;
        EliteWatcher.Reset();
        if (had) Net.SendToAll(Messages.Orbs(Array.Empty<OrbInfo>()));
    }

    private static void OnEliteKilled(Vector3 position)
    {
        if (!Active) return;
        var chance = ModConfig.EliteDropChance.Value;
        // NextDouble is in [0, 1), so a chance of 1 or more always drops and 0 or less never does.
        if (Rng.NextDouble() >= chance) return;
        Spawn(position, null, "an elite");
    }

    private static void MapSpawn(float now)
    {
        var every = ModConfig.MapSpawnSeconds.Value;
        // A value of 0 or less turns map spawns off.
        if (every <= 0f || now < _nextMapSpawn) return;
        // The timer moves on even when the ground is full, so a capped slot is skipped rather than
        // held.
        _nextMapSpawn = now + every;
        // The cap applies to map spawns only; elite drops and test spawns ignore it.
        if (Orbs.Count >= ModConfig.MaxOnGround.Value) return;
        var position = MapPosition();
        if (position != null) Spawn(position.Value, null, "the map");
    }

    /// <summary>
    /// Somewhere near a living wizard: a free spot from the map's position
    /// provider, or, where it does not answer, a few metres from the wizard.
    /// </summary>
    private static Vector3? MapPosition()
    {
        var players = new List<PlayerInfo>();
        foreach (var p in Players.All) if (p.Alive && p.Body != null) players.Add(p);
        if (players.Count == 0) return null;
        var around = players[Rng.Next(players.Count)].Body.position;
        try
        {
            var spawner = NetworkSingleton<PickupSpawner>.Instance;
            var provider = spawner != null ? spawner.mapPositionProvider : null;
            if (provider != null && provider.IsReady)
            {
                ModLog.StepOnce("map-pos", "HostDirector: first GetRandomPosition");
                // A spot 10–24 m from the wizard, flattened to the wizard's height.
                var at = provider.GetRandomPosition(around, 10f, 24f);
                at.y = around.y;
                return at;
            }
        }
        catch (Exception ex) { ModLog.WarnOnce("map-pos", "The map's free spots could not be read (" + ex.Message + "); trinkets land near a wizard instead."); }
        var angle = (float)(Rng.NextDouble() * Math.PI * 2.0);
        // The fallback is a point 8 m from the wizard at a random angle on the flat plane.
        return around + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 8f;
    }

    public static void Spawn(Vector3 position, TrinketKind? kind, string source)
    {
        if (!Active) return;
        if (kind == null)
        {
            // Every trinket joins the pot with its configured weight; the
            // Jackpot Coin only when a wizard has Arcane Row's Gamble.
            var pot = new List<(TrinketKind kind, float weight)>();
            var gamble = GambleLink.CanGamble(Time.time);
            foreach (var def in Trinkets.All)
                if (def.Kind != TrinketKind.JackpotCoin || gamble)
                    pot.Add((def.Kind, ModConfig.Tuning(def.Kind).Weight));
            kind = TrinketRules.Pick(pot, Rng.NextDouble());
            // When nothing is picked, no orb spawns.
            if (kind == null) return;
        }
        var info = new OrbInfo
        {
            Id = _nextId++,
            Kind = kind.Value,
            X = position.x,
            Y = position.y,
            Z = position.z,
        };
        Orbs[info.Id] = new LyingOrb { Info = info, Born = Time.time };
        // Marks the orb list for sending to clients.
        _dirty = true;
        if (ModConfig.LogEffects.Value)
        {
            var name = Trinkets.Of(kind.Value).Name;
            ModLog.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Spawned {0} #{1} from {2} at ({3:0.#}, {4:0.#}).", name, info.Id, source, position.x, position.z));
        }
    }

    /// <summary>
    /// Test spawn: one trinket ahead of the local wizard, cycling through the
    /// kinds, or one of each in a ring around him, so they can all be
    /// compared by walking round them.
    /// </summary>
    public static void SpawnTest(bool all)
    {
        var me = Players.Local;
        if (!Active || me?.Body == null) return;
        var ahead = me.Body.position + me.Body.forward * 2.5f;
        if (all)
        {
            for (var i = 0; i < Trinkets.All.Length; i++)
            {
                // Evenly spaced 3.5 m around the wizard; with 8 kinds, the orbs sit 45° apart.
                var angle = i * Mathf.PI * 2f / Trinkets.All.Length;
                Spawn(me.Body.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 3.5f,
                    Trinkets.All[i].Kind, "Ctrl+Shift+T");
            }
        }
        else Spawn(ahead, Trinkets.All[_cycle++ % Trinkets.All.Length].Kind, "Ctrl+T");
    }

    /// <summary>
    /// Test: the local wizard takes one lying trinket of the given kind, the
    /// way touching it would - for checking each one's buff without walking to it.
    /// </summary>
    public static bool TestTake(TrinketKind kind)
    {
        var me = Players.Local;
        if (!Active || me == null) return false;
        foreach (var pair in Orbs)
        {
            if (pair.Value.Info.Kind != kind) continue;
            // Removing during foreach works here only because the loop returns straight after.
            Orbs.Remove(pair.Key);
            _dirty = true;
            Take(pair.Value.Info, me.Client, Time.time);
            return true;
        }
        return false;
    }

    private static void Expire(float now)
    {
        var life = ModConfig.OrbLifetime.Value;
        // A lifetime of 0 or less means orbs never expire.
        if (life <= 0f) return;
        Expired.Clear();
        foreach (var pair in Orbs)
            if (now - pair.Value.Born >= life) Expired.Add(pair.Key);
        foreach (var id in Expired) Orbs.Remove(id);
        if (Expired.Count > 0) _dirty = true;
    }

    private static void Pickups(float now)
    {
        if (Orbs.Count == 0) return;
        var radius = ModConfig.PickupRadius.Value;
        // Only X and Z are compared, so height is ignored; squared distances avoid a square root.
        var r2 = radius * radius;
        // Expired is reused here to hold the ids that were taken.
        Expired.Clear();
        foreach (var pair in Orbs)
        {
            var orb = pair.Value.Info;
            foreach (var p in Players.All)
            {
                // The dead pick nothing up.
                if (!p.Alive || p.Body == null) continue;
                var at = p.Body.position;
                var dx = at.x - orb.X;
                var dz = at.z - orb.Z;
                if (dx * dx + dz * dz > r2) continue;
                // The first wizard in range takes it.
                Expired.Add(pair.Key);
                Take(orb, p.Client, now);
                // Each orb goes to one wizard only.
                break;
            }
        }
        foreach (var id in Expired) Orbs.Remove(id);
        if (Expired.Count > 0) _dirty = true;
    }

    private static void Take(OrbInfo orb, ulong picker, float now)
    {
        var def = Trinkets.Of(orb.Kind);
        var tune = ModConfig.Tuning(orb.Kind);
        if (ModConfig.LogEffects.Value)
            ModLog.Info($"{def.Name} #{orb.Id} picked up by client {picker}.");

        // The take is announced before any buff or permanent message.
        Net.SendToAll(Messages.Taken(orb.Id, picker, orb.Kind));

        // The buff lands on the picker, or on the whole team.
        if (def.Effect == TrinketEffect.PermanentStat)
        {
            Net.SendToAll(Messages.Permanent(
                def.Target == TrinketTarget.Team ? null : picker,
                orb.Kind, tune.Strength));
            // Permanent stats bypass the ledger and the timed applier.
            return;
        }
        var clients = new List<ulong>();
        if (def.Target == TrinketTarget.Team)
            foreach (var p in Players.All) clients.Add(p.Client);
        else clients.Add(picker);

        foreach (var client in clients)
        {
            var entry = Ledger.Grant(client, orb.Kind, now, tune.Seconds, ModConfig.MaxBuffSeconds.Value,
                out var granted);
            // Only newly granted seconds are applied; the remaining time is sent to clients either
            // way.
            if (granted > 0f)
            {
                Effects.ApplyTimed(client, orb.Kind, granted, now);
                // Only one check is pending at a time, and a later pickup does not replace it.
                if (_checkAt < 0f)
                {
                    _checkAt = now + 0.5f;
                    _check = (client, orb.Kind);
                }
            }
            Net.SendToAll(Messages.Buff(client, orb.Kind, entry.TotalEnd - now, entry.Full));
        }
    }
}
