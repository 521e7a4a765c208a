using BepInEx;
using BepInEx.Unity.IL2CPP;
using SpellBrigadeTrinkets.Game;

namespace SpellBrigadeTrinkets;

/// <summary>
/// Entry point: sets up the log and the config, listens for trinket messages and adds the runner that spawns
/// trinkets, applies their buffs and draws the HUD.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.zalrifen.spellbrigadetestkit", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BasePlugin
{
    public const string Guid = "com.zalrifen.spellbrigadetrinkets";
    public const string Name = "SpellBrigadeTrinkets";
    public const string Version = "0.1.39";

    public override void Load()
    {
        // The log comes first so that the config load and every later stage are covered. The Step
        // lines between stages show how far Load got if it crashed.
        ModLog.Init(Log);
        ModLog.Step("Load: config");
        ModConfig.Init(Config);
        Net.Received += ClientView.Handle;
        ModLog.Step("Load: registering TrinketsRunner");
        AddComponent<TrinketsRunner>();
        KitSelfTest.Register();
        ModLog.Step("Load: done");
        var off = ModConfig.Enabled.Value ? "" : " (General.Enabled is off: no trinkets spawn when you host)";
        ModLog.Info($"{Name} {Version} loaded{off}.");
    }
}

/// <summary>
/// Read-only list of what is lying around as orbs right now, for other mods. One entry per orb, all in
/// parallel lists.
/// </summary>
public static class TrinketsApi
{
    public const int Version = 1;

    /// <summary>
    /// Clears and refills the caller's lists, so they can be reused between calls. The same index
    /// in every list describes one orb, and the return value is that shared count. Orbs of an
    /// unknown kind are skipped.
    /// </summary>
    public static int Pickups(System.Collections.Generic.List<int> ids,
        System.Collections.Generic.List<UnityEngine.Vector3> positions,
        System.Collections.Generic.List<UnityEngine.Color> colors, System.Collections.Generic.List<UnityEngine.Sprite> icons,
        System.Collections.Generic.List<string> names)
    {
        ids.Clear(); positions.Clear(); colors.Clear(); icons.Clear(); names.Clear();
        foreach (var pair in ClientView.Orbs)
        {
            var o = pair.Value.Info;
            if (!Core.Trinkets.IsValid((int)o.Kind))
            {
                continue;
            }

            var def = Core.Trinkets.Of(o.Kind);
            ids.Add(o.Id);
            positions.Add(new UnityEngine.Vector3(o.X, o.Y, o.Z));
            colors.Add(Art.ColorOf(o.Kind));
            // Prefers the "buff_" variant of the icon and falls back to the plain one. This stays
            // null when neither image exists.
            icons.Add(Art.Get("buff_" + def.Icon, 128) ?? Art.Get(def.Icon, 128));
            names.Add(def.Name);
        }
        return ids.Count;
    }
}

/// <summary>
/// Lets other mods show their own buffs next to the trinket buffs. Each key gets its own kind number, handed
/// out in order of first use and remembered for the rest of the run.
/// </summary>
public static class TrinketsBuffApi
{
    public const int Version = 1;

    private static readonly System.Collections.Generic.Dictionary<string, int> Kinds =
        new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);

    internal static readonly System.Collections.Generic.List<ShownBuff> Shown = new System.Collections.Generic.List<ShownBuff>();

    /// <summary>
    /// Shows key's buff for <paramref name="seconds" /> with this icon and ring color (refreshed if already
    /// showing). False when the key is empty or <c>seconds</c> is not above 0.
    /// </summary>
    public static bool ShowBuff(string key, UnityEngine.Sprite icon, UnityEngine.Color color, float seconds)
    {
        // Writing the test as !(seconds > 0) also rejects NaN.
        if (string.IsNullOrEmpty(key) || !(seconds > 0.0f))
        {
            return false;
        }

        if (!Kinds.TryGetValue(key, out int kind))
        {
            // Numbers start at 100: the first key gets 100, the second 101. They are never freed,
            // so HideBuff keeps the key's number.
            Kinds[key] = kind = 100 + Kinds.Count;
        }

        // Uses Time.time, which is scaled, so a buff's countdown stops while timeScale is 0.
        float end = UnityEngine.Time.time + seconds;
        foreach (var buff in Shown)
        {
            if (buff.Key == key)
            {
                buff.Icon = icon;
                buff.Color = color;
                buff.End = end;
                // Full is reset on refresh, so the ring starts full again.
                buff.Full = seconds;
                return true;
            }
        }
        Shown.Add(new ShownBuff { Kind = (Core.TrinketKind)kind, Key = key, Icon = icon, Color = color, End = end, Full = seconds });
        return true;
    }

    /// <summary>Clears key's buff (no-op when it was not showing).</summary>
    public static void HideBuff(string key) => Shown.RemoveAll(b => b.Key == key);

    /// <summary>Seconds left on key's buff, 0 when not showing.</summary>
    public static float SecondsLeft(string key)
    {
        foreach (var buff in Shown)
        {
            if (buff.Key == key)
            {
                return UnityEngine.Mathf.Max(0.0f, buff.End - UnityEngine.Time.time);
            }
        }
        return 0.0f;
    }

    /// <summary>
    /// Drops every buff whose end time has passed, with End equal to now counting as over.
    /// </summary>
    internal static void Expire(float now) => Shown.RemoveAll(b => b.End <= now);
}
