using System;
using System.Collections.Generic;
using SpellBrigadeTrinkets.Core;

namespace SpellBrigadeTrinkets.Game;

/*
 * The host's frame: which mission the lying trinkets belong to, and what
 * becomes of them every frame while this player is the authority.
 */
internal static partial class HostDirector
{
    /// <summary>A mission is running under this host.</summary>
    public static bool Active => _missionPtr != IntPtr.Zero;

    public static void Update(float now)
    {
        // The game's pickup spawner lives exactly as long as a mission does, so it
        // stands for the mission.
        var mission = NetworkSingleton<PickupSpawner>.Instance;
        if (mission == null || !ModConfig.Enabled.Value)
        {
            if (Active) Reset();
            return;
        }
        if (mission.Pointer != _missionPtr)
        {
            // Nothing of the last mission carries over, and the first map trinket
            // waits for the players to settle in.
            Reset();
            _missionPtr = mission.Pointer;
            _nextMapSpawn = now + ModConfig.FirstMapSpawnSeconds.Value;
            ModLog.Step("HostDirector: a mission started");
        }
        if (!_hooked)
        {
            EliteWatcher.Killed += OnEliteKilled;
            _hooked = true;
        }
        EliteWatcher.Sweep(now);

        MapSpawn(now);
        Expire(now);
        Pickups(now);
        foreach (var piece in Ledger.Tick(now)) Effects.ApplyTimed(piece.Client, piece.Kind, piece.Seconds, now);
        if (_checkAt >= 0f && now >= _checkAt)
        {
            Effects.CheckStat(_check.client, _check.kind);
            _checkAt = -1f;
        }

        // Sent again now and then, so that a client who joins late sees what lies
        // on the ground.
        if (!_dirty && now < _nextResend) return;
        _dirty = false;
        _nextResend = now + ResendSeconds;
        var lying = new List<OrbInfo>();
        foreach (var orb in Orbs.Values) lying.Add(orb.Info);
        Net.SendToAll(Messages.Orbs(lying));
    }
}
