using UnityEngine;

namespace SpellBrigadeTrinkets.Game;

/// <summary>Shader property ids by name.</summary>
internal static class Ids
{
    /// <summary>
    /// Ids stay constant for the session, so callers cache them.
    /// </summary>
    public static int Of(string name)
    {
        return Shader.PropertyToID(name);
    }
}
