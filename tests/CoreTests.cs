/*
 * Checks the core rules without a running game. Messages for orbs, pickups, buffs and permanent
 * gains survive an encode and decode, and bad text decodes to null. The time, weight and alpha
 * rules give the traced numbers below, the buff ledger hands out stacked time piece by piece, and
 * hex colours parse or fall back to opaque black. No test shares state with another.
 */
using System.Linq;
using SpellBrigadeTrinkets.Core;
using Xunit;

namespace SpellBrigadeTrinkets.Tests;

public class MessagesTests
{
    [Fact]
    public void Every_message_decodes_to_what_was_encoded()
    {
        // Coordinates come back rounded to three decimals, so 1.23456 decodes as 1.235, while -2
        // and 3.5 stay exact.
        var orbs = Messages.Decode(Messages.Orbs(new[] { new OrbInfo { Id = 7, Kind = TrinketKind.GoldPouch, X = 1.23456f, Y = -2f, Z = 3.5f } }));
        var orb = Assert.Single(orbs.Orbs);
        Assert.Equal((7, TrinketKind.GoldPouch, 1.235f, -2f, 3.5f), (orb.Id, orb.Kind, orb.X, orb.Y, orb.Z));
        Assert.Empty(Messages.Decode(Messages.Orbs(new OrbInfo[0])).Orbs);

        // The client field spans the whole ulong range, up to ulong.MaxValue.
        var taken = Messages.Decode(Messages.Taken(3, 18446744073709551615UL, TrinketKind.HasteRune));
        Assert.Equal((MessageType.Taken, 3, ulong.MaxValue, TrinketKind.HasteRune), (taken.Type, taken.OrbId, taken.Client, taken.Kind));

        var buff = Messages.Decode(Messages.Buff(2, TrinketKind.ManaSpring, 12.5f, 25f));
        Assert.Equal((MessageType.Buff, 2UL, 12.5f, 25f), (buff.Type, buff.Client, buff.SecondsLeft, buff.FullSeconds));

        // A null client in a permanent gain means every client and sets AllClients; client 4 keeps
        // its id and its amount.
        var all = Messages.Decode(Messages.Permanent(null, TrinketKind.GoldPouch, 40f));
        var one = Messages.Decode(Messages.Permanent(4, TrinketKind.LuckyClover, 1f));
        Assert.True(all.AllClients);
        Assert.Equal((false, 4UL, 1f), (one.AllClients, one.Client, one.Amount));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("TK2;T;1;0;1")]
    [InlineData("TK1;X;1")]
    [InlineData("TK1;O")]
    [InlineData("TK1;O;1,0,1,2")]
    [InlineData("TK1;O;1,0,1,2,3|2,99,1,2,3")]
    [InlineData("TK1;T;1;0")]
    [InlineData("TK1;T;1;-1;0")]
    [InlineData("TK1;T;1;0;8")]
    [InlineData("TK1;B;0;1;NaN;5")]
    [InlineData("TK1;B;0;1;Infinity;5")]
    [InlineData("TK1;B;0;1;1,5;5")]
    [InlineData("TK1;P;b;6;40")]
    [InlineData("TK1;P;a;6;40;1")]
    [InlineData("TK1;T;99999999999;0;1")]
    public void Malformed_messages_are_rejected(string? payload)
    {
        Assert.Null(Messages.Decode(payload));
    }
}

public class TrinketRulesTests
{
    [Fact]
    public void Stacked_time_is_capped_but_a_single_long_pickup_keeps_its_seconds()
    {
        // Here 3 plus 8 would be 11, so it is cut to the cap of 10. A lone pickup of 14 keeps all
        // 14 above the cap, and a pickup of -3 gives 5.
        Assert.Equal(10f, TrinketRules.AddTime(0f, 3f, 8f, 10f));
        Assert.Equal(14f, TrinketRules.AddTime(0f, 0f, 14f, 10f));
        Assert.Equal(5f, TrinketRules.AddTime(5f, 2f, -3f, 10f));
    }

    [Fact]
    public void Pick_follows_the_weights_and_skips_zero_and_negative_ones()
    {
        var pot = new[] { (TrinketKind.SwiftFeather, 1f), (TrinketKind.HasteRune, 0f), (TrinketKind.GiantCap, -5f), (TrinketKind.WardCharm, 3f) };
        // Only the positive weights 1 and 3 count, for a total of 4. A roll of 0.2 falls in the
        // first quarter and picks SwiftFeather, while 0.3 falls past it and picks WardCharm. With
        // no positive weight, Pick returns null.
        Assert.Equal(TrinketKind.SwiftFeather, TrinketRules.Pick(pot, 0.2));
        Assert.Equal(TrinketKind.WardCharm, TrinketRules.Pick(pot, 0.3));
        Assert.Null(TrinketRules.Pick(new[] { (TrinketKind.SwiftFeather, 0f) }, 0.5));
    }

    [Fact]
    public void Pieces_fractions_and_orb_alpha_follow_their_rules()
    {
        // NextPiece gives 4, which is 14 minus 10, only when the first argument is exactly 10. It
        // gives 0 at 9 and at 13.9.
        Assert.Equal(0f, TrinketRules.NextPiece(9f, 10f, 14f));
        Assert.Equal(4f, TrinketRules.NextPiece(10f, 10f, 14f));
        Assert.Equal(0f, TrinketRules.NextPiece(13.9f, 10f, 14f));
        Assert.Equal(0.5f, TrinketRules.Fraction(5f, 10f, 10f));
        Assert.Equal(0f, TrinketRules.Fraction(5f, 10f, 0f));
        // Alpha stays 1 when the second argument is 0 and early on at 1 of 10. It reaches 0 at 10
        // of 10, and at 7.125 it lies between 0.35 and 0.36.
        Assert.Equal(1f, TrinketRules.OrbAlpha(100f, 0f, 5f));
        Assert.Equal(1f, TrinketRules.OrbAlpha(1f, 10f, 5f));
        Assert.Equal(0f, TrinketRules.OrbAlpha(10f, 10f, 5f));
        Assert.InRange(TrinketRules.OrbAlpha(7.125f, 10f, 5f), 0.35f, 0.36f);
    }

    [Fact]
    public void The_effect_line_rounds_strength_and_seconds()
    {
        var feather = Trinkets.Of(TrinketKind.SwiftFeather);
        // Strength 18.004 prints as 18 and 6.5 keeps its decimal. Seconds round half to even, so
        // 6.5 shows 6 and 7.5 shows 8.
        Assert.Equal("+18% move speed for 6 s", TrinketRules.EffectLine(feather, new TrinketTuning { Strength = 18.004f, Seconds = 6.5f }));
        Assert.Equal("+6.5% move speed for 8 s", TrinketRules.EffectLine(feather, new TrinketTuning { Strength = 6.5f, Seconds = 7.5f }));
    }
}

public class BuffLedgerTests
{
    [Fact]
    public void A_stack_waits_for_the_running_piece_and_then_hands_out_the_rest()
    {
        // The first grant hands out its 10 seconds at once. The second, at 4 seconds, hands out
        // nothing while that piece runs. Instead it extends the stack to end at 20, with a full
        // length of 16: the 6 seconds left plus 10.
        var ledger = new BuffLedger();
        ledger.Grant(1, TrinketKind.SwiftFeather, 0f, 10f, 30f, out var first);
        Assert.Equal(10f, first);
        var entry = ledger.Grant(1, TrinketKind.SwiftFeather, 4f, 10f, 30f, out var second);
        Assert.Equal(0f, second);
        Assert.Equal((20f, 16f), (entry.TotalEnd, entry.Full));
        // Nothing is due at 9. At 10 the waiting 10 seconds go out as one piece, leaving 5 at 15.
        // At 20 the stack is over and the ledger is empty.
        Assert.Empty(ledger.Tick(9f));
        var piece = Assert.Single(ledger.Tick(10f));
        Assert.Equal((1UL, TrinketKind.SwiftFeather, 10f), (piece.Client, piece.Kind, piece.Seconds));
        Assert.Equal(5f, ledger.SecondsLeft(1, TrinketKind.SwiftFeather, 15f));
        Assert.Empty(ledger.Tick(20f));
        Assert.Empty(ledger.Entries);
    }

    [Fact]
    public void An_expired_stack_starts_fresh_and_each_wizard_and_kind_stands_alone()
    {
        var ledger = new BuffLedger();
        ledger.Grant(1, TrinketKind.HasteRune, 0f, 5f, 30f, out _);
        // At 6 the 5-second stack from 0 has ended, so this grant starts fresh with its full 5.
        // Wizard 2 gets its own 8, and a kind never granted reads 0.
        ledger.Grant(1, TrinketKind.HasteRune, 6f, 5f, 30f, out var again);
        ledger.Grant(2, TrinketKind.HasteRune, 6f, 8f, 30f, out var other);
        Assert.Equal((5f, 8f), (again, other));
        Assert.Equal(0f, ledger.SecondsLeft(1, TrinketKind.GiantCap, 6f));
        Assert.Equal(2, ledger.Entries.Count());
    }
}

public class HexColorTests
{
    [Theory]
    [InlineData("#FF8000", 1f, 128f / 255f, 0f, 1f)]
    [InlineData(" 00ff0080 ", 0f, 1f, 0f, 128f / 255f)]
    public void Six_and_eight_digits_parse(string text, float r, float g, float b, float a)
    {
        Assert.True(HexColor.TryParse(text, out var pr, out var pg, out var pb, out var pa));
        Assert.Equal((r, g, b, a), (pr, pg, pb, pa));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("#FFF")]
    [InlineData("#GG0000")]
    public void Anything_else_is_refused_and_left_black(string? text)
    {
        // Even on failure the outputs are set, to opaque black.
        Assert.False(HexColor.TryParse(text, out var r, out var g, out var b, out var a));
        Assert.Equal((0f, 0f, 0f, 1f), (r, g, b, a));
    }
}
