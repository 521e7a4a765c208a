/*
 * Binds every player-adjustable setting to the BepInEx config file, one section per topic. Each
 * trinket kind gets its own section for strength, duration, drop weight and colour, and those
 * entries are kept in a dictionary keyed by kind. Init must run before any field, Tuning or
 * ColorText is read. Inside Init, the trinket entries and EliteDropChance are bound before
 * Migrate, because Migrate writes to them. Callers read values live through ConfigEntry.Value
 * rather than copying them.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using SpellBrigadeTrinkets.Core;

namespace SpellBrigadeTrinkets;

/// <summary>
/// Everything a player can change without editing our files: the plugin's .cfg file in BepInEx/config.
/// Host settings decide for the whole lobby, so the host's config is the one that counts.
/// </summary>
internal static class ModConfig
{
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<float> EliteDropChance;
    public static ConfigEntry<float> MapSpawnSeconds;
    public static ConfigEntry<float> FirstMapSpawnSeconds;
    public static ConfigEntry<int> MaxOnGround;
    public static ConfigEntry<float> OrbLifetime;
    public static ConfigEntry<float> PickupRadius;
    public static ConfigEntry<float> MaxBuffSeconds;
    public static ConfigEntry<float> OrbSize;
    public static ConfigEntry<float> OrbHeight;
    public static ConfigEntry<bool> ShowHud;
    public static ConfigEntry<bool> UseModels;
    public static ConfigEntry<float> HudScale;
    public static ConfigEntry<float> HudBottom;
    public static ConfigEntry<string> HudSide;
    public static ConfigEntry<bool> ShowPickupText;
    public static ConfigEntry<bool> WizardGlow;
    public static ConfigEntry<bool> PickupFx;
    public static ConfigEntry<string> PickupFxDonor;
    public static ConfigEntry<bool> SpawnSound;
    public static ConfigEntry<string> SpawnSoundFrom;
    public static ConfigEntry<bool> LogEffects;
    public static ConfigEntry<bool> TestHotkeys;

    /// <summary>
    /// Filled only by Item during Init. Tuning and ColorText use the dictionary indexer, so a kind
    /// never passed to Item throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<TrinketKind, (ConfigEntry<float> Strength, ConfigEntry<float> Seconds,
        ConfigEntry<float> Weight, ConfigEntry<string> Color)> Items =
        new Dictionary<TrinketKind, (ConfigEntry<float>, ConfigEntry<float>, ConfigEntry<float>, ConfigEntry<string>)>();

    public static void Init(ConfigFile cfg)
    {
        Enabled = cfg.Bind("General", "Enabled", true,
            "Trinkets drop from elites and appear on the map. Host setting in co-op.");
        // AcceptableValueRange makes BepInEx clamp values outside 0 to 1 in the file.
        EliteDropChance = cfg.Bind("Spawning", "EliteDropChance", 0.3f,
            new ConfigDescription("Chance (0-1) that a killed elite drops a trinket.",
                new AcceptableValueRange<float>(0f, 1f)));
        MapSpawnSeconds = cfg.Bind("Spawning", "MapSpawnSeconds", 75f,
            new ConfigDescription("Seconds between trinkets appearing somewhere on the map. 0 = never.",
                new AcceptableValueRange<float>(0f, 600f)));
        FirstMapSpawnSeconds = cfg.Bind("Spawning", "FirstMapSpawnSeconds", 45f,
            new ConfigDescription("Seconds into a mission before the first map trinket.",
                new AcceptableValueRange<float>(0f, 600f)));
        MaxOnGround = cfg.Bind("Spawning", "MaxOnGround", 3,
            new ConfigDescription("At most this many trinkets lying around; no new map trinket while there are this many.",
                new AcceptableValueRange<int>(1, 20)));
        OrbLifetime = cfg.Bind("Spawning", "Lifetime", 90f,
            new ConfigDescription("Seconds a trinket stays on the ground before it fades away (it blinks for the last 5). 0 = forever.",
                new AcceptableValueRange<float>(0f, 900f)));
        PickupRadius = cfg.Bind("Spawning", "PickupRadius", 1.6f,
            new ConfigDescription("How close (world units) a wizard has to walk to pick a trinket up.",
                new AcceptableValueRange<float>(0.5f, 6f)));
        MaxBuffSeconds = cfg.Bind("Buffs", "MaxSeconds", 30f,
            new ConfigDescription("Picking up a buff you already have adds its time, up to this many seconds left.",
                new AcceptableValueRange<float>(5f, 300f)));

        // The arguments are strength, strength description, seconds and weight. With these
        // defaults the eight weights add up to 60. Kinds given 0 seconds are the ones whose
        // description says they last the whole mission.
        Item(cfg, TrinketKind.SwiftFeather, 50f, "Percent move speed.", 14f, 10);
        Item(cfg, TrinketKind.HasteRune, 60f, "Percent cast speed.", 15f, 10);
        Item(cfg, TrinketKind.GiantCap, 60f, "Percent spell size.", 18f, 10);
        // Strength 0 is the default here because the description marks it as unused for this kind.
        Item(cfg, TrinketKind.WardCharm, 0f, "Unused (the Ward makes you untouchable).", 6f, 8);
        Item(cfg, TrinketKind.ManaSpring, 100f, "Percent extra mana (XP) for every wizard.", 25f, 8);
        Item(cfg, TrinketKind.LuckyClover, 1f, "Extra rerolls, kept for the rest of the mission.", 0f, 5);
        Item(cfg, TrinketKind.GoldPouch, 40f, "Gold for every wizard, added straight away.", 0f, 5);
        Item(cfg, TrinketKind.JackpotCoin, 1f,
            "Extra pulls on Arcane Row's Gamble slot machine this mission. Only drops while the host has Gamble; " +
            "a wizard without Gamble who picks one up gets 40 gold instead.", 0f, 4);
        // Runs after all eight trinket sections and EliteDropChance exist, since it resets their
        // values. The Look, Sound and Debug entries below are not touched by it.
        Migrate(cfg);

        OrbSize = cfg.Bind("Look", "OrbSize", 1f,
            new ConfigDescription(
                "Size of a trinket on the ground. 1 = as big as the game's own health potion and magnet " +
                "(measured in the level).", new AcceptableValueRange<float>(0.3f, 4f)));
        OrbHeight = cfg.Bind("Look", "OrbHeight", 1f,
            new ConfigDescription("How high above the ground the orb floats.", new AcceptableValueRange<float>(0f, 4f)));
        UseModels = cfg.Bind("Look", "UseModels", true,
            "Show trinkets that have a 3D model as that model (with a soft glow behind it). Off = glowing orbs with icons for all.");
        ShowHud = cfg.Bind("Look", "ShowHud", true,
            "Icons with a timer ring for your active trinket buffs, plus a short banner on pickup.");
        HudScale = cfg.Bind("Look", "HudScale", 1f,
            new ConfigDescription("Size of the buff icons.", new AcceptableValueRange<float>(0.5f, 3f)));
        ShowPickupText = cfg.Bind("Look", "ShowPickupText", false,
            "Show a line of text (like \"Gold Pouch  Team: +25 gold\") when a trinket is picked up. Off by default: " +
            "the buff icon says it.");
        // AcceptableValueList limits this to exactly "Right" or "Left".
        HudSide = cfg.Bind("Look", "HudSide", "Right",
            new ConfigDescription(
                "Which side of the game's health/spell bar the buff icons sit on. They slide further out by " +
                "themselves when other HUD art is in the way.",
                new AcceptableValueList<string>("Right", "Left")));
        // A fallback position only; the description says it is ignored while the health bar can be
        // found.
        HudBottom = cfg.Bind("Look", "HudBottom", 60f,
            new ConfigDescription(
                "Only used when the game's health bar can't be found: distance of the buff icons from the bottom " +
                "of the screen (pixels at 1080p).", new AcceptableValueRange<float>(0f, 1000f)));
        WizardGlow = cfg.Bind("Look", "WizardGlow", true,
            "A soft glow in the buff's colour under every buffed wizard (yours and your teammates').");
        PickupFx = cfg.Bind("Look", "PickupEffect", true,
            "On pickup, the wizard plays the game's own super-pickup buff effect, recoloured to the trinket with " +
            "the trinket's symbol.");
        PickupFxDonor = cfg.Bind("Look", "PickupEffectFrom", "MovementSpeed",
            "Which of the game's buff effects the pickup effect is made from: MovementSpeed, FireRate or " +
            "CriticalChance.");
        SpawnSound = cfg.Bind("Sound", "SpawnSound", true,
            "Play a sound when a trinket appears on the ground (borrowed from the game).");
        SpawnSoundFrom = cfg.Bind("Sound", "SpawnSoundFrom", "Potion",
            "Which of the game's pickups lends its spawn sound: Potion, Magnet or Chest.");
        LogEffects = cfg.Bind("Debug", "LogEffects", true, "Write a log line for every spawn, pickup and buff.");
        TestHotkeys = cfg.Bind("Debug", "TestHotkeys", false,
            "For testing, as host inside a mission: Ctrl+T drops the next trinket next to your wizard, " +
            "Ctrl+Shift+T drops all seven.");
    }

    private static void Item(ConfigFile cfg, TrinketKind kind, float strength, string strengthText,
        float seconds, float weight)
    {
        var def = Trinkets.Of(kind);
        // The section is the display name with spaces removed, so "Gold Pouch" becomes section
        // "GoldPouch".
        var section = def.Name.Replace(" ", "");
        // Strength has no range limit, unlike Seconds (0 to 300) and Weight (0 to 100).
        var strengthBind = cfg.Bind(section, "Strength", strength, strengthText);
        // Only the description depends on IsTimed. A Seconds entry is bound for every kind, timed
        // or not.
        var secondsBind = cfg.Bind(section, "Seconds", seconds,
            new ConfigDescription(def.IsTimed ? "How long it lasts." : "Unused (this one lasts the whole mission).",
                new AcceptableValueRange<float>(0f, 300f)));
        var weightBind = cfg.Bind(section, "Weight", weight,
            new ConfigDescription("How often it drops compared to the others. 0 = never.",
                new AcceptableValueRange<float>(0f, 100f)));
        // The default is the kind's built-in hex. Art.ColorOf falls back to that same value when
        // the player's text does not parse.
        var colorBind = cfg.Bind(section, "Color", def.Color, "Orb colour, as #RRGGBB.");
        // A second call for the same kind replaces the earlier entries.
        Items[kind] = (strengthBind, secondsBind, weightBind, colorBind);
    }

    /// <summary>
    /// Balance pass 1: a config file from before it gets every buff strength, every duration and the elite drop
    /// chance set back to the defaults of this build.
    /// </summary>
    private static void Migrate(ConfigFile cfg)
    {
        // A brand-new file also starts at 0, so the reset runs once there too. It has no visible
        // effect, because the values already equal their defaults.
        var version = cfg.Bind("Debug", "BalanceVersion", 0,
            "Which balance pass this config has; the mod updates it itself.");
        if (version.Value >= 1)
        {
            return;
        }
        // Only Strength and Seconds are reset. Weight and Color keep the player's values.
        foreach (var bound in Items.Values)
        {
            // DefaultValue is typed as object, so it is cast back to float.
            bound.Strength.Value = (float)bound.Strength.DefaultValue;
            bound.Seconds.Value = (float)bound.Seconds.DefaultValue;
        }
        EliteDropChance.Value = (float)EliteDropChance.DefaultValue;
        // Storing 1 makes every later launch return early at the version check.
        version.Value = 1;
        ModLog.Info("Trinkets balance pass 1: buff strengths, durations and the elite drop chance set to the new defaults.");
    }

    public static TrinketTuning Tuning(TrinketKind kind)
    {
        var bound = Items[kind];
        // Each call builds a new TrinketTuning from the current values, so callers get a snapshot
        // that does not follow later edits.
        return new TrinketTuning { Strength = bound.Strength.Value, Seconds = bound.Seconds.Value, Weight = bound.Weight.Value };
    }

    /// <summary>
    /// Returns the raw text without validating it; parsing and fallback happen in Art.ColorOf.
    /// </summary>
    public static string ColorText(TrinketKind kind) => Items[kind].Color.Value;
}
