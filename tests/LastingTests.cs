using SpellBrigadeArcane;
using SpellBrigadeTrinkets.Core;
using SpellBrigadeTrinkets.Game;
using UnityEngine;
using Xunit;

namespace SpellBrigadeTrinkets.Tests;

public class LastingTests : GameTest
{
    /// <summary>The local wizard takes a lying trinket of that kind, as touching it would.</summary>
    private static void Take(TrinketKind kind)
    {
        HostDirector.Spawn(new Vector3(20f, 0f, 20f), kind, "test");
        Assert.True(HostDirector.TestTake(kind));
    }

    [Fact]
    public void Each_lasting_trinket_lands_on_the_wizard_it_is_meant_for()
    {
        var mission = Game.NewMission();
        var me = mission.Local;
        var game = Singleton<GameplayPlayerManager>.Instance;

        // Another wizard's clover is his own; a pouch is for the whole team.
        mission.AddWizard(5, new Vector3(-20f, 0f, -20f));
        HostDirector.Spawn(new Vector3(-20f, 0f, -20f), TrinketKind.LuckyClover, "test");
        Game.Run(1.1f);
        Assert.Empty(ClientView.Orbs);
        Take(TrinketKind.LuckyClover);
        Assert.Equal(3f, game.GetStatFor(0, StatType.Rerolls));
        Take(TrinketKind.GoldPouch);
        Assert.Equal(40, me.Gold);

        // Without Gamble a coin pays 40 gold; with it, a pull.
        GambleApi.TakeGamble(0);
        Take(TrinketKind.JackpotCoin);
        Assert.Equal(80, me.Gold);
        var pulls = GambleApi.PullsLeft;
        GambleApi.GiveGamble(0);
        try
        {
            Take(TrinketKind.JackpotCoin);
            Assert.Equal((pulls + 1, 80), (GambleApi.PullsLeft, me.Gold));
        }
        finally { GambleApi.TakeGamble(0); }

        // In a new mission the rerolls land on the new wizard, who has none of the last one.
        Game.NewMission();
        Take(TrinketKind.LuckyClover);
        Assert.Equal(3f, Singleton<GameplayPlayerManager>.Instance.GetStatFor(0, StatType.Rerolls));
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
}
