/*
 * Parses "RRGGBB" or "RRGGBBAA", with an optional leading '#', into channel floats from 0 to 1. On
 * failure it returns false, with the outputs left black and opaque.
 */
using System;
using System.Globalization;

namespace SpellBrigadeTrinkets.Core
{
    public static class HexColor
    {
        public static bool TryParse(string text, out float r, out float g, out float b, out float a)
        {
            r = g = b = 0f; a = 1f;
            if (text == null) return false;
            string s = text.Trim();
            if (s.StartsWith("#")) s = s.Substring(1);
            if (s.Length != 6 && s.Length != 8) return false;
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value)) return false;
            // Six digits get an opaque alpha byte appended, so "FF8000" becomes 0xFF8000FF and
            // yields r 1, g 128/255, b 0 and a 1.
            if (s.Length == 6) value = (value << 8) | 0xFFu;
            r = ((value >> 24) & 0xFFu) / 255f;
            g = ((value >> 16) & 0xFFu) / 255f;
            b = ((value >> 8) & 0xFFu) / 255f;
            a = (value & 0xFFu) / 255f;
            return true;
        }
    }
}
