using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using SpellBrigadeTrinkets.Core;
using UnityEngine;

namespace SpellBrigadeTrinkets.Game;

/*
 * What the grabbed trinkets do to the wizards. Timed stat buffs and
 * invincibility go through the game's own BuffApplier, per wizard.
 */
internal static class Effects
{
    private static BuffApplier _applier;
    private static float _nextApplierLookup;
    private static int _applierTries;
    private static PlayerStats _permanentOwner;
    private static readonly List<StaticStatModifier> Permanent = new();

    /// <summary>
    /// The lookup backoff (_nextApplierLookup, _applierTries) is not reset here.
    /// </summary>
    public static void Reset() { _applier = null; Permanent.Clear(); _permanentOwner = null; }

    private static BuffApplier Applier(float now)
    {
        try
        {
            // A cached applier whose native object is gone is looked up again;
            // touching it may throw, which drops it as well.
            if (_applier != null && !_applier.WasCollected) return _applier;
        }
        catch { _applier = null; }
        // Missed lookups back off, doubling up to 4 s between tries.
        if (now < _nextApplierLookup) return null;
        // Waits of 1, 2 and 4 s for tries 0, 1 and 2, then 4 s from then on; a successful lookup
        // sets the count back to 0.
        _nextApplierLookup = now + Mathf.Min(4f, Mathf.Pow(2f, _applierTries++));
        ModLog.StepOnce("applier", "Effects: first BuffApplier lookup");
        var found = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<BuffApplier>());
        _applier = found != null ? found.TryCast<BuffApplier>() : null;
        if (_applier != null) _applierTries = 0;
        if (_applier == null) ModLog.WarnOnce("no-applier", "The game's BuffApplier was not found in this mission; timed trinkets do nothing.");
        return _applier;
    }

    /// <summary>Gives one wizard the timed buff a trinket grants.</summary>
    public static void ApplyTimed(ulong client, TrinketKind kind, float seconds, float now)
    {
        var def = Trinkets.Of(kind);
        var tune = ModConfig.Tuning(kind);
        var applier = Applier(now);
        // Without an applier, the buff is dropped and nothing is queued for later.
        if (applier == null) return;

        try
        {
            // Read before applying, for the log line only; NaN when the stat cannot be read.
            var before = StatOf(client, def);

            if (def.Effect == TrinketEffect.Invulnerable)
            {
                ModLog.StepOnce("invuln", "Effects: first ApplyInvincibilityBuff");
                applier.ApplyInvincibilityBuff(client, seconds);
            }
            else if (Enum.TryParse<StatType>(def.Stat, out var stat))
            {
                // Make sure the stat has a buff effect entry before the buff lands.
                EffectBindings.Now(Time.unscaledTime);
                ModLog.StepOnce("stat-buff", "Effects: first ApplyStatBuff");
                // Strength comes from the trinket's tuning, and the duration is whatever the
                // caller granted.
                applier.ApplyStatBuff(client, stat, tune.Strength, seconds);
            }

            if (ModConfig.LogEffects.Value)
                ModLog.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}: client {1}, {2:0.#} s piece (stat before {3:0.##}).",
                    def.Name, client, seconds, before));
        }
        catch (Exception ex)
        {
            // Throttled: a broken mission must not flood the log once per second for the whole match.
            ModLog.ErrorThrottled("apply-" + kind, ex, now, 10f);
        }
    }

    /// <summary>
    /// Gives this client's wizard a lasting trinket: rerolls kept for the rest of
    /// the mission, gold, or Gamble pulls. Each client applies its own.
    /// </summary>
    public static void ApplyPermanentLocal(TrinketKind kind, float amount, float now)
    {
        var def = Trinkets.Of(kind);
        var body = Players.Local?.Body;
        if (body == null) return;
        try
        {
            string gained;
            if (kind == TrinketKind.JackpotCoin)
            {
                // A pull that Arcane Row does not take (not installed, or no Gamble)
                // is paid out as 40 gold instead.
                int pulls = 0, gold = 0;
                for (var i = 0; i < Mathf.RoundToInt(amount); i++)
                    if (GambleLink.AddPull(now)) pulls++;
                    else gold += 40;
                if (gold > 0) body.GetComponent<GameplayPlayer>().AddGold(gold);
                gained = $"{pulls} Gamble pull(s) and {gold} gold";
            }
            else if (Enum.TryParse<StatType>(def.Stat, out var stat))
            {
                var stats = body.GetComponent<PlayerStats>();
                // A new mission brings new stats, and the modifiers of the last one go with it.
                if (_permanentOwner != stats)
                {
                    Permanent.Clear();
                    _permanentOwner = stats;
                }
                var modifier = new StaticStatModifier { StatType = stat, Value = amount };
                stats.AddModifier(modifier);
                Permanent.Add(modifier);
                gained = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} {1} for the rest of the mission", amount, stat);
            }
            else
            {
                body.GetComponent<GameplayPlayer>().AddGold(Mathf.RoundToInt(amount));
                gained = Mathf.RoundToInt(amount) + " gold";
            }

            if (ModConfig.LogEffects.Value)
                ModLog.Info($"{def.Name}: client {Net.LocalClientId(Net.Manager)} gets {gained}.");
        }
        catch (Exception ex)
        {
            ModLog.ErrorThrottled("permanent-" + kind, ex, now, 10f);
        }
    }

    private static bool _loggedCheck;

    /// <summary>
    /// Once: logs the stat a trinket's buff changes, as it reads with the buff
    /// applied.
    /// </summary>
    public static void CheckStat(ulong client, TrinketKind kind)
    {
        // Logs once per session.
        if (_loggedCheck || !ModConfig.LogEffects.Value) return;
        var def = Trinkets.Of(kind);
        if (def.Effect != TrinketEffect.TimedStat) return;
        // The latch is set only after the TimedStat check, so invincibility pickups do not use up
        // the single log line.
        _loggedCheck = true;
        ModLog.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "{0}: client {1} {2} with the buff = {3:0.##}.",
            def.Name, client, def.Stat, StatOf(client, def)));
    }

    private static float StatOf(ulong client, TrinketDef def)
    {
        try
        {
            // Invincibility trinkets, and names that are not a StatType, read as NaN.
            if (!Enum.TryParse<StatType>(def.Stat, out var stat)) return float.NaN;
            var gpm = Singleton<GameplayPlayerManager>.Instance;
            // NaN when there is no player manager to ask.
            return gpm != null ? gpm.GetStatFor(client, stat) : float.NaN;
        }
        catch { return float.NaN; }
    }
}
