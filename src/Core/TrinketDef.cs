/*
 * Declares the eight trinket kinds and a fixed table giving each kind's name, icon, colour,
 * effect, who it affects and its stat. The table is indexed by the enum's integer value. That same
 * integer is what messages carry, so the enum and the table must stay in the same order and both
 * peers must agree on it.
 */
namespace SpellBrigadeTrinkets.Core
{
    public enum TrinketKind
    {
        SwiftFeather,   // movement speed for the picker
        HasteRune,      // cast speed for the picker
        GiantCap,       // spell size for the picker
        WardCharm,      // invulnerability for the picker
        ManaSpring,     // mana gain for the whole team
        LuckyClover,    // rerolls, remainder of the mission
        GoldPouch,      // gold for the whole team
        JackpotCoin,    // a pull on the Wizard Gamble
    }

    public enum TrinketEffect { TimedStat, Invulnerable, PermanentStat }
    public enum TrinketTarget { Picker, Team }

    /// <summary>
    /// Per-kind numbers kept apart from the fixed definitions; TrinketRules.EffectLine rounds
    /// Seconds to whole seconds for display.
    /// </summary>
    public struct TrinketTuning
    {
        public float Strength;      // percent for timed stats / amount for permanent
        public float Seconds;
        public float Weight;        // gamble share
    }

    public sealed class TrinketDef
    {
        public TrinketDef(TrinketKind kind, string name, string icon, string color, TrinketEffect effect, TrinketTarget target, string stat, string effectText)
        {
            Kind = kind; Name = name; Icon = icon; Color = color; Effect = effect; Target = target; Stat = stat; EffectText = effectText;
        }
        public TrinketKind Kind { get; }
        public string Name { get; }
        public string Icon { get; }
        public string Color { get; }
        public TrinketEffect Effect { get; }
        public TrinketTarget Target { get; }
        // Stat name, or "" where none applies.
        public string Stat { get; }
        public string EffectText { get; }
        /// <summary>
        /// Invulnerable counts as timed, so only the PermanentStat kinds are not timed:
        /// LuckyClover, GoldPouch and JackpotCoin.
        /// </summary>
        public bool IsTimed { get { return Effect != TrinketEffect.PermanentStat; } }
    }

    public static class Trinkets
    {
        /// <summary>
        /// Each entry must sit at the index equal to its kind, because Of reads All[(int)kind] with
        /// no lookup.
        /// </summary>
        public static readonly TrinketDef[] All = new[]
        {
            // Effect text: {0} = strength, {1} = seconds.
            new TrinketDef(TrinketKind.SwiftFeather, "Swift Feather", "feather", "#7FD8FF", TrinketEffect.TimedStat,    TrinketTarget.Picker, "MovementSpeed", "+{0}% move speed for {1} s"),
            new TrinketDef(TrinketKind.HasteRune,    "Haste Rune",    "rune",    "#FF9A3C", TrinketEffect.TimedStat,    TrinketTarget.Picker, "FireRate",      "+{0}% cast speed for {1} s"),
            new TrinketDef(TrinketKind.GiantCap,     "Giant Cap",     "mushroom","#E8504A", TrinketEffect.TimedStat,    TrinketTarget.Picker, "Size",          "+{0}% spell size for {1} s"),
            new TrinketDef(TrinketKind.WardCharm,    "Ward Charm",    "ward",    "#D8E2F0", TrinketEffect.Invulnerable, TrinketTarget.Picker, "",              "Untouchable for {1} s"),
            new TrinketDef(TrinketKind.ManaSpring,   "Mana Spring",   "spring",  "#3CE0C0", TrinketEffect.TimedStat,    TrinketTarget.Team,   "XPGain",        "Team: +{0}% mana for {1} s"),
            new TrinketDef(TrinketKind.LuckyClover,  "Lucky Clover",  "clover",  "#5BD65B", TrinketEffect.PermanentStat,TrinketTarget.Picker, "Rerolls",      "+{0} reroll this mission"),
            new TrinketDef(TrinketKind.GoldPouch,    "Gold Pouch",    "pouch",   "#FFC93C", TrinketEffect.PermanentStat,TrinketTarget.Team,   "",              "Team: +{0} gold"),
            new TrinketDef(TrinketKind.JackpotCoin,  "Jackpot Coin",  "coin",    "#FF5FA2", TrinketEffect.PermanentStat,TrinketTarget.Picker, "",              "+{0} Gamble pull"),
        };

        /// <summary>
        /// Of does no range check; an integer from outside should pass IsValid first, as Decode
        /// does, or the array access throws.
        /// </summary>
        public static TrinketDef Of(TrinketKind kind) { return All[(int)kind]; }
        public static bool IsValid(int kind) { return kind >= 0 && kind < All.Length; }
    }
}
