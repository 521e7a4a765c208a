/*
 * Encodes the host's trinket events as text of semicolon-separated fields, starting with the TK1
 * prefix and a one-letter type, and decodes them back into a TrinketMessage. Numbers are written
 * and read with the invariant culture. Kinds travel as their enum integer and are checked against
 * the trinket table on decode. Malformed, unknown or out-of-range input makes Decode return null
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SpellBrigadeTrinkets.Core
{
    public enum MessageType
    {
        Orbs,    // host -> all: complete list of orbs on the field, with positions
        Taken,   // host -> all: an orb was claimed
        Buff,    // host -> all: a timed buff is on a wizard
        Permanent, // host -> all: a permanent stat was granted
    }
    public struct OrbInfo { public int Id; public TrinketKind Kind; public float X, Y, Z; }
    /// <summary>
    /// One class serves every message type; only the fields Decode sets for the given Type carry
    /// meaning, and the rest keep their defaults.
    /// </summary>
    public sealed class TrinketMessage
    {
        public MessageType Type;
        public int OrbId;
        public ulong Client;
        public bool AllClients; // a permanent grant addressed to every client
        public TrinketKind Kind;
        public float SecondsLeft;
        public float FullSeconds;
        public float Amount;
        public List<OrbInfo> Orbs = new List<OrbInfo>();
    }

    public static class Messages
    {
        public const string Prefix = "TK1";

        /// <summary>
        /// The invariant culture keeps the decimal point a '.', which matters because ',' separates
        /// orb fields; "0.###" keeps at most three decimals, so 1.23456 travels as 1.235.
        /// </summary>
        private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        private static string U(ulong v) { return v.ToString(CultureInfo.InvariantCulture); }
        private static string I(int v) { return v.ToString(CultureInfo.InvariantCulture); }

        // Complete orb list.
        public static string Orbs(IEnumerable<OrbInfo> orbs)
        {
            // The whole orb list is one field: entries are joined by '|' and each is
            // "id,kind,x,y,z", so an empty list yields "TK1;O;".
            var sb = new StringBuilder(Prefix).Append(";O;");
            bool first = true;
            foreach (OrbInfo o in orbs)
            {
                if (!first) sb.Append('|');
                first = false;
                sb.Append(I(o.Id)).Append(',').Append(I((int)o.Kind)).Append(',').Append(F(o.X)).Append(',').Append(F(o.Y)).Append(',').Append(F(o.Z));
            }
            return sb.ToString();
        }

        public static string Taken(int orbId, ulong client, TrinketKind kind)
        {
            return Prefix + ";T;" + I(orbId) + ";" + U(client) + ";" + I((int)kind);
        }

        public static string Buff(ulong client, TrinketKind kind, float secondsLeft, float fullSeconds)
        {
            return Prefix + ";B;" + U(client) + ";" + I((int)kind) + ";" + F(secondsLeft) + ";" + F(fullSeconds);
        }

        public static string Permanent(ulong? client, TrinketKind kind, float amount)
        {
            // 'a' = every client; otherwise the id of the player to address.
            return Prefix + ";P;" + (client == null ? "a" : U(client.Value)) + ";" + I((int)kind) + ";" + F(amount);
        }

        public static TrinketMessage Decode(string payload)
        {
            if (payload == null) return null;
            // parts[0] is the prefix and parts[1] the type letter; Taken and Permanent need
            // exactly five parts and Buff six, so a missing or extra ';' is rejected.
            string[] parts = payload.Split(';');
            if (parts.Length < 2 || parts[0] != Prefix) return null;
            try
            {
                switch (parts[1])
                {
                    case "O":
                        {
                            var m = new TrinketMessage { Type = MessageType.Orbs };
                            if (parts.Length < 3) return null;
                            // An empty third part is how an empty orb list is encoded, giving a
                            // message with no orbs; parts after the third are not read.
                            if (parts[2].Length == 0) return m;
                            foreach (string entry in parts[2].Split('|'))
                            {
                                string[] f = entry.Split(',');
                                // One malformed entry discards the whole message, including orbs
                                // already read.
                                if (f.Length != 5) return null;
                                int kind = ParseInt(f[1]);
                                if (!Trinkets.IsValid(kind)) return null;
                                m.Orbs.Add(new OrbInfo { Id = ParseInt(f[0]), Kind = (TrinketKind)kind, X = ParseFloat(f[2]), Y = ParseFloat(f[3]), Z = ParseFloat(f[4]) });
                            }
                            return m;
                        }
                    case "T":
                        if (parts.Length != 5) return null;
                        {
                            int kind = ParseInt(parts[4]);
                            if (!Trinkets.IsValid(kind)) return null;
                            return new TrinketMessage { Type = MessageType.Taken, OrbId = ParseInt(parts[2]), Client = ParseULong(parts[3]), Kind = (TrinketKind)kind };
                        }
                    case "B":
                        if (parts.Length != 6) return null;
                        {
                            int kind = ParseInt(parts[3]);
                            if (!Trinkets.IsValid(kind)) return null;
                            return new TrinketMessage { Type = MessageType.Buff, Client = ParseULong(parts[2]), Kind = (TrinketKind)kind, SecondsLeft = ParseFloat(parts[4]), FullSeconds = ParseFloat(parts[5]) };
                        }
                    case "P":
                        if (parts.Length != 5) return null;
                        {
                            int kind = ParseInt(parts[3]);
                            if (!Trinkets.IsValid(kind)) return null;
                            var m = new TrinketMessage { Type = MessageType.Permanent, Kind = (TrinketKind)kind, Amount = ParseFloat(parts[4]) };
                            // "a" marks a grant to every client and leaves Client at 0; anything
                            // else must parse as an unsigned id.
                            if (parts[2] == "a") m.AllClients = true; else m.Client = ParseULong(parts[2]);
                            return m;
                        }
                }
            }
            catch (FormatException) { }
            catch (OverflowException) { }
            // Unknown type letters fall through the switch and parse failures are caught above, so
            // both end here as null.
            return null;
        }

        private static int ParseInt(string s) { return int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture); }
        /// <summary>
        /// NumberStyles.None accepts digits only, so a sign, spaces or a decimal point in a client
        /// id throws FormatException and the message decodes as null.
        /// </summary>
        private static ulong ParseULong(string s) { return ulong.Parse(s, NumberStyles.None, CultureInfo.InvariantCulture); }
        private static float ParseFloat(string s)
        {
            float v = float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            // NaN and infinity are turned into FormatException so they pass through the same catch
            // and reject the message.
            if (float.IsNaN(v) || float.IsInfinity(v)) throw new FormatException();
            return v;
        }
    }
}
