using System;
using System.Reflection;

namespace SpellBrigadeTrinkets.Game;

/*
 * Reaching Arcane Row's Gamble by reflection: the other mod is a separate
 * mod and this one does not reference it. GambleApi's two entry points -
 * whether any wizard can gamble, and adding a pull - are looked up on first
 * use, rechecked every ten seconds while they are missing, and given up on
 * after a failed call, so the Jackpot Coin simply stays out when it is not
 * there.
 */
internal static class GambleLink
{
    private static PropertyInfo _canGamble;
    private static MethodInfo _addPull;
    /// <summary>
    /// Reused for every call to avoid allocating; it only ever holds the source label.
    /// </summary>
    private static readonly object[] Args = new object[1];
    private static bool _looked;
    private static float _nextLook;

    /// <summary>Any wizard currently has Gamble, so the Jackpot Coin may drop.</summary>
    public static bool CanGamble(float now)
    {
        if (!Find(now)) return false;
        // A null or non-bool result counts as false.
        try { return _canGamble.GetValue(null) is bool b && b; }
        catch (Exception ex) { Broken(ex); return false; }
    }

    /// <summary>
    /// Hands Arcane Row one Gamble pull from the Jackpot Coin.
    /// false when Arcane Row is not installed or did not take it.
    /// </summary>
    public static bool AddPull(float now)
    {
        if (!Find(now)) return false;
        try
        {
            Args[0] = "Jackpot Coin";
            return _addPull.Invoke(null, Args) is bool b && b;
        }
        catch (Exception ex) { Broken(ex); return false; }
    }

    private static void Broken(Exception ex)
    {
        _canGamble = null;
        _addPull = null;
        // With _looked already set, this makes Find return false for the rest of the session.
        _nextLook = float.MaxValue;
        ModLog.Warn("Arcane Row's Gamble could not be reached; the Jackpot Coin is off. " + ex.GetBaseException().Message);
    }

    private static bool Find(float now)
    {
        if (_canGamble != null && _addPull != null) return true;
        // The first call always looks. After that, it looks at most once every 10 s until both
        // members are found.
        if (_looked && now < _nextLook) return false;
        _looked = true;
        _nextLook = now + 10f;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            if (asm.GetName().Name == "SpellBrigadeArcane")
            {
                var type = asm.GetType("SpellBrigadeArcane.GambleApi");
                var can = type?.GetProperty("CanGamble", BindingFlags.Public | BindingFlags.Static);
                // AddPull must take exactly one string parameter.
                var add = type?.GetMethod("AddPull", new[] { typeof(string) });
                if (can != null && add != null)
                {
                    _canGamble = can;
                    _addPull = add;
                    ModLog.Info("Arcane Row's Gamble found: the Jackpot Coin can drop for wizards with Gamble.");
                    return true;
                }
                ModLog.InfoOnce("gamble-old", "Arcane Row is installed but has no GambleApi yet, so the Jackpot Coin does not drop.");
                // Only the first assembly with that name is checked.
                return false;
            }
        return false;
    }
}
