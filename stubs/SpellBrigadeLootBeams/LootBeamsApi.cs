// Stand-in for the Loot Beams mod's public API: it keeps the beams other mods ask it to show. A
// beam that is not asked for again within a second is gone, as the mod's beams follow their loot.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SpellBrigadeLootBeams;

public static class LootBeamsApi
{
    private static readonly Dictionary<(string Mod, int Id), (Vector3 At, Color Color, float Seen)> Beams = new();

    public static void Show(string mod, int id, Vector3 position, Color color) => Beams[(mod, id)] = (position, color, Time.unscaledTime);

    /// <summary>The beams standing now.</summary>
    public static List<(string Mod, int Id, Vector3 At, Color Color)> Shown() =>
        Beams.Where(b => Time.unscaledTime - b.Value.Seen <= 1f).Select(b => (b.Key.Mod, b.Key.Id, b.Value.At, b.Value.Color)).ToList();
}
