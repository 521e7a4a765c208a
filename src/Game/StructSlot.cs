using System;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;

namespace SpellBrigadeTrinkets.Game;

/*
 * Writes one entry of a wizard's statEffects list in place. The entries are
 * value types: reading one hands out a copy, so a changed copy does nothing
 * until it is written back into its slot.
 */
internal static class StructSlot
{
    public static bool Write(IntPtr list, int index, int stat, IntPtr effect, out string error)
    {
        var entries = Il2CppObjectPool.Get<Il2CppSystem.Collections.Generic.List<PickupBuffEffectPlayer.StatEffectBinding>>(list);
        var fx = Il2CppObjectPool.Get<ParticleSystem>(effect);
        if (entries == null || fx == null)
        {
            error = entries == null ? "the effect list is gone" : "the effect is gone";
            return false;
        }
        if (index < 0 || index >= entries.Count)
        {
            error = $"entry {index} is outside the list of {entries.Count}";
            return false;
        }
        var entry = entries[index];
        entry.StatType = (StatType)stat;
        entry.Effect = fx;
        entries[index] = entry;
        error = null;
        return true;
    }
}
