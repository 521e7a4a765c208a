/*
 * Loads PNG images embedded in the assembly into Unity sprites, caching each one by image name and
 * pixels-per-unit, and works out each trinket kind's orb colour from its config text. When that
 * text does not parse, the colour falls back to the kind's built-in hex. Both results are cached
 * in static dictionaries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpellBrigadeTrinkets.Game;

/// <summary>
/// Images embedded in the DLL, turned into sprites once and cached, and the orb colour of each trinket kind.
/// </summary>
internal static class Art
{
    private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
    private static readonly Dictionary<Core.TrinketKind, (string Text, Color Value)> Colors =
        new Dictionary<Core.TrinketKind, (string, Color)>();

    public static Sprite Get(string name, float pixelsPerUnit = 128f)
    {
        // Pixels-per-unit is part of the key, so "orb" at 128 is cached as "orb@128" and is a
        // separate sprite from "orb" at 64.
        var key = name + "@" + pixelsPerUnit;
        // A cached null, left by a missing or undecodable image, is returned again without a new
        // load. An entry whose native object WasCollected falls through and is built again.
        if (Sprites.TryGetValue(key, out var sprite) && (sprite == null || !sprite.WasCollected))
        {
            return sprite;
        }

        Sprite made = null;
        try
        {
            using var stream = typeof(Art).Assembly.GetManifestResourceStream("SpellBrigadeTrinkets.Assets." + name + ".png");
            if (stream == null)
            {
                ModLog.WarnOnce("art-" + name, $"Embedded image {name}.png is missing.");
            }
            else
            {
                using var ms = new System.IO.MemoryStream();
                stream.CopyTo(ms);
                // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
                // decoded image. The last argument asks for mipmaps.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (ImageConversion.LoadImage(tex, ms.ToArray()))
                {
                    tex.name = "SpellBrigadeTrinkets." + name;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Bilinear;
                    // HideAndDontSave keeps the texture out of scene unloads, so the cached sprite
                    // stays usable across levels.
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    // Uses the whole texture with the pivot at its centre.
                    made = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
                    made.name = tex.name;
                    made.hideFlags = HideFlags.HideAndDontSave;
                }
                else
                {
                    ModLog.Error($"Embedded image {name}.png could not be decoded.");
                }
            }
        }
        catch (Exception ex)
        {
            // Every image shares the key "art", so at most one load error is logged per 60 seconds
            // of unscaled time.
            ModLog.ErrorThrottled("art", ex, Time.unscaledTime, 60f);
        }

        // Stored even when null, so a failed image is not retried on each call.
        Sprites[key] = made;
        return made;
    }

    /// <summary>Colour for this trinket kind as ModConfig holds it right now: the player's hex, or the kind's
    /// built-in colour when it is not a colour we can read (with a warning in the log).</summary>
    public static Color ColorOf(Core.TrinketKind kind)
    {
        var parsed = ModConfig.ColorText(kind);
        // The cache is keyed on the raw config text, so a changed setting is parsed again on the
        // next call. The same bad text returns the cached fallback without logging its warning
        // again.
        if (Colors.TryGetValue(kind, out var cached) && cached.Text == parsed)
        {
            return cached.Value;
        }

        Color color;
        if (Core.HexColor.TryParse(parsed, out var r, out var g, out var b, out var a))
        {
            color = new Color(r, g, b, a);
        }
        else
        {
            // The kind's built-in hex string supplies the fallback colour.
            var def = Core.Trinkets.Of(kind);
            Core.HexColor.TryParse(def.Color, out r, out g, out b, out a);
            color = new Color(r, g, b, a);
            ModLog.Warn($"{def.Name}.Color: '{parsed}' is not a colour like #7FD8FF; using {def.Color}.");
        }
        Colors[kind] = (parsed, color);
        return color;
    }
}
