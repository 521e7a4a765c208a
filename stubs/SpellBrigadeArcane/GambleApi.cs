// Stand-in for the Arcane Row mod's public API: which wizards have its Gamble slot machine, and
// the pulls they have left on it. GiveGamble and TakeGamble are the game's side of it here.
using System;
using System.Collections.Generic;

namespace SpellBrigadeArcane;

public static class GambleApi
{
    private static readonly HashSet<ulong> Gamblers = new();

    /// <summary>A wizard has Gamble.</summary>
    public static bool CanGamble => Gamblers.Count > 0;

    public static int PullsLeft { get; private set; }

    /// <summary>One more pull; refused while no wizard has Gamble.</summary>
    public static bool AddPull(string source)
    {
        if (!CanGamble) return false;
        PullsLeft++;
        Console.WriteLine($"[Arcane Row] {source} added a Gamble pull ({PullsLeft} left).");
        return true;
    }

    public static void GiveGamble(ulong client) => Gamblers.Add(client);

    public static void TakeGamble(ulong client) => Gamblers.Remove(client);
}
