using SpellBrigadeArcane;
using SpellBrigadeTrinkets.Core;
using SpellBrigadeTrinkets.Game;
using UnityEngine;
using Xunit;

namespace SpellBrigadeTrinkets.Tests;

public class LastingTests : GameTest
{
    private static void Receive(string payload) => ClientView.Handle(Messages.Decode(payload));

    [Fact]
    public void Each_lasting_trinket_lands_on_the_wizard_it_is_meant_for()
    {
        var mission = Game.NewMission();
        var me = mission.Local;
        var game = Singleton<GameplayPlayerManager>.Instance;

        Receive(Messages.Permanent(0, TrinketKind.LuckyClover, 1f));
        Receive(Messages.Permanent(5, TrinketKind.LuckyClover, 1f));
        Assert.Equal(3f, game.GetStatFor(0, StatType.Rerolls));

        Receive(Messages.Permanent(null, TrinketKind.GoldPouch, 40f));
        Receive(Messages.Permanent(5, TrinketKind.GoldPouch, 40f));
        Assert.Equal(40, me.Gold);

        // Without Gamble a coin pays 40 gold; with it, a pull.
        GambleApi.TakeGamble(0);
        Receive(Messages.Permanent(0, TrinketKind.JackpotCoin, 1f));
        Assert.Equal(80, me.Gold);
        var pulls = GambleApi.PullsLeft;
        GambleApi.GiveGamble(0);
        try
        {
            Receive(Messages.Permanent(0, TrinketKind.JackpotCoin, 1f));
            Assert.Equal((pulls + 1, 80), (GambleApi.PullsLeft, me.Gold));
        }
        finally { GambleApi.TakeGamble(0); }

        // In a new mission the rerolls land on the new wizard, who has none of the last one.
        Game.NewMission();
        Receive(Messages.Permanent(0, TrinketKind.LuckyClover, 2f));
        Assert.Equal(4f, Singleton<GameplayPlayerManager>.Instance.GetStatFor(0, StatType.Rerolls));
    }

    [Fact]
    public void Effect_bindings_fill_the_missing_stats_reusing_the_broken_entry_first_and_leaving_the_source_alone()
    {
        var mission = Game.NewMission();
        Game.Run(2.5f);
        var list = mission.Local.GetComponentInChildren<PickupBuffEffectPlayer>().statEffects;
        Assert.Equal(5, list.Count);
        Assert.Equal((StatType.MovementSpeed, "BuffEffect_MovementSpeed"), (list[0].StatType, list[0].Effect.name));
        Assert.Equal((StatType.Size, "TrinketsQuietEffect"), (list[3].StatType, list[3].Effect.name));
        Assert.Equal((StatType.XPGain, "TrinketsQuietEffect"), (list[4].StatType, list[4].Effect.name));
        Assert.Equal((1, 1), EffectBindings.Coverage());

        // The game plays an effect for the bound stats, so their buffs land.
        Object.FindObjectOfType<BuffApplier>().ApplyStatBuff(0, StatType.Size, 60f, 5f);
        Assert.Equal(1.6f, Singleton<GameplayPlayerManager>.Instance.GetStatFor(0, StatType.Size), 3);
    }

    [Fact]
    public void StructSlot_refuses_an_entry_outside_the_list_and_a_list_that_is_gone()
    {
        var mission = Game.NewMission();
        var list = mission.Local.GetComponentInChildren<PickupBuffEffectPlayer>().statEffects;
        var effect = list[0].Effect;
        Assert.False(StructSlot.Write(list.Pointer, list.Count, (int)StatType.Size, effect.Pointer, out var error));
        Assert.Contains("outside", error);
        Assert.False(StructSlot.Write(System.IntPtr.Zero, 0, (int)StatType.Size, effect.Pointer, out error));
        Assert.Contains("gone", error);
    }
}
