/*
 * Keeps timed buffs per client and kind. Grant stacks time onto an entry and may start a visible
 * countdown piece at once. Tick, called with a rising clock, turns stacked time into a new piece
 * once the current one ends, and drops entries whose stack has run out. Both work on the same
 * entry map, so a grant made between ticks is seen by the next Tick.
 */
using System;
using System.Collections.Generic;

namespace SpellBrigadeTrinkets.Core
{
    public sealed class BuffLedger
    {
        /// <summary>
        /// PieceEnd is where the countdown already reported ends, TotalEnd also includes the
        /// stacked time beyond it, and Full is the stack length measured at the last grant.
        /// </summary>
        public sealed class Entry { public ulong Client; public TrinketKind Kind; public float TotalEnd; public float PieceEnd; public float Full; }
        public readonly struct Piece
        {
            public Piece(ulong client, TrinketKind kind, float seconds)
            { Client = client; Kind = kind; Seconds = seconds; }
            public ulong Client { get; }
            public TrinketKind Kind { get; }
            public float Seconds { get; }
        }
        private readonly Dictionary<(ulong, TrinketKind), Entry> _entries = new Dictionary<(ulong, TrinketKind), Entry>();
        /// <summary>
        /// Scratch list reused by Tick, so expired keys are removed after the loop instead of while
        /// the map is being enumerated.
        /// </summary>
        private readonly List<(ulong, TrinketKind)> _done = new List<(ulong, TrinketKind)>();

        // Every buff still counting down. Stacks are summed in TotalEnd, so a buff
        // stays here until its whole stack is gone.
        public IEnumerable<Entry> Entries { get { return _entries.Values; } }

        // Drop everything.
        public void Clear() { _entries.Clear(); }

        public Entry Grant(ulong client, TrinketKind kind, float now, float seconds, float cap, out float pieceNow)
        {
            if (!_entries.TryGetValue((client, kind), out Entry e) || e.TotalEnd <= now)
                _entries[(client, kind)] = e = new Entry { Client = client, Kind = kind, TotalEnd = now, PieceEnd = now };
            // Example: with TotalEnd 15 at now 10, seconds 8 and cap 12, the 5 remaining plus 8 is
            // capped to 12, so TotalEnd becomes 22 and Full becomes 12.
            e.TotalEnd = TrinketRules.AddTime(now, e.TotalEnd, seconds, cap);
            e.Full = e.TotalEnd - now;
            // A brand-new (or just-expired) buff shows its full duration at once;
            // a stack picked mid-buff waits for the current piece to run out.
            if (e.PieceEnd <= now)
            {
                pieceNow = e.TotalEnd - now;
                e.PieceEnd = e.TotalEnd;
            }
            else pieceNow = 0f;
            return e;
        }

        public List<Piece> Tick(float now)
        {
            var result = new List<Piece>();
            _done.Clear();
            foreach (KeyValuePair<(ulong, TrinketKind), Entry> pair in _entries)
            {
                Entry e = pair.Value;
                // Zero here means the current piece still runs or under a quarter second is left;
                // in that second case the entry stays until now reaches TotalEnd.
                float piece = TrinketRules.NextPiece(now, e.PieceEnd, e.TotalEnd, 0.25f);
                if (piece > 0f)
                {
                    e.PieceEnd = e.TotalEnd;
                    result.Add(new Piece(e.Client, e.Kind, piece));
                }
                else if (now >= e.TotalEnd) _done.Add(pair.Key);
            }
            foreach ((ulong, TrinketKind) key in _done) _entries.Remove(key);
            return result;
        }

        public float SecondsLeft(ulong client, TrinketKind kind, float now)
        {
            return _entries.TryGetValue((client, kind), out Entry e) ? Math.Max(0f, e.TotalEnd - now) : 0f;
        }
    }
}
