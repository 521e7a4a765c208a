/*
 * Drives the host side in the test game. Elite kills and a timer put trinket orbs on the ground,
 * orbs expire, a wizard who walks into reach takes one and gets a timed buff, and the master
 * switch stops all of it. Each test starts a mission and changes settings through Game.Set, whose
 * using scope restores them. It then advances time with Game.Run and reads what ClientView shows.
 */
using System.Linq;
using SpellBrigadeTrinkets.Core;
using SpellBrigadeTrinkets.Game;
using UnityEngine;
using Xunit;

namespace SpellBrigadeTrinkets.Tests;

public class HostTests : GameTest
{
    [Fact]
    public void A_killed_elite_drops_a_trinket_at_its_spot_by_the_drop_chance_and_other_enemies_drop_none()
    {
        var mission = Game.NewMission();
        using (Game.Set(ModConfig.EliteDropChance, 1f))
        {
            mission.SpawnEnemy(StandInMission.EliteTypes[0], 5f, 6f);
            // The skeleton is killed outright, which shows that an ordinary enemy drops nothing
            // even at a chance of 1.
            mission.SpawnEnemy(EnemyType.Skeleton, -5f, -6f).GetComponent<EnemyHealthContainer>().Damage(1000f);
            Game.Run(0.5f);
            mission.KillElites();
            Game.Run(2f);
            var orb = Assert.Single(ClientView.Orbs.Values);
            Assert.Equal((5f, 6f), (orb.Info.X, orb.Info.Z));
        }
        using (Game.Set(ModConfig.EliteDropChance, 0f))
        {
            mission.SpawnEnemy(StandInMission.EliteTypes[1], 8f, 8f);
            Game.Run(0.5f);
            mission.KillElites();
            Game.Run(2f);
            // There is still only one orb, the first elite's, because a chance of 0 adds none.
            Assert.Single(ClientView.Orbs);
        }
    }

    [Fact]
    public void An_elite_taken_away_between_sweeps_counts_as_killed_only_when_it_was_hurt()
    {
        var mission = Game.NewMission();
        using var chance = Game.Set(ModConfig.EliteDropChance, 1f);
        var hurt = mission.SpawnEnemy(StandInMission.EliteTypes[2], 4f, 4f);
        var whole = mission.SpawnEnemy(StandInMission.EliteTypes[2], -4f, 4f);
        hurt.GetComponent<EnemyHealthContainer>().Damage(10f);
        Game.Run(0.5f);
        // Both elites vanish without dying, and only the damaged one at X 4 leaves an orb.
        Object.Destroy(hurt.gameObject);
        Object.Destroy(whole.gameObject);
        Game.Run(1f);
        Assert.Equal(4f, Assert.Single(ClientView.Orbs.Values).Info.X);
    }

    [Fact]
    public void Map_trinkets_come_after_FirstMapSpawnSeconds_every_MapSpawnSeconds_up_to_MaxOnGround()
    {
        using var every = Game.Set(ModConfig.MapSpawnSeconds, 5f);
        using var first = Game.Set(ModConfig.FirstMapSpawnSeconds, 10f);
        using var most = Game.Set(ModConfig.MaxOnGround, 2);
        Game.NewMission();
        Game.Run(8f);
        Assert.Empty(ClientView.Orbs);
        Game.Run(2f);
        var orb = Assert.Single(ClientView.Orbs.Values);
        // A squared distance from the origin between 99 and 577 puts the orb roughly 10 to 24
        // units out.
        Assert.InRange(orb.Info.X * orb.Info.X + orb.Info.Z * orb.Info.Z, 99f, 577f);
        // Twenty more seconds would allow four more spawns at 5-second spacing, but MaxOnGround
        // holds the count at 2.
        Game.Run(20f);
        Assert.Equal(2, ClientView.Orbs.Count);
    }

    [Fact]
    public void A_lying_trinket_goes_after_its_Lifetime()
    {
        using var life = Game.Set(ModConfig.OrbLifetime, 3f);
        Game.NewMission();
        HostDirector.Spawn(new Vector3(10f, 0f, 0f), TrinketKind.HasteRune, "test");
        // At 2.8 seconds of a 3-second lifetime the orb still lies there; by 3.2 it is gone.
        Game.Run(2.8f);
        Assert.Single(ClientView.Orbs);
        Game.Run(0.4f);
        Assert.Empty(ClientView.Orbs);
    }

    [Fact]
    public void A_wizard_in_reach_takes_a_trinket_and_its_timed_buff_lands_and_stacks_up_to_MaxSeconds()
    {
        using var cap = Game.Set(ModConfig.MaxBuffSeconds, 15f);
        var mission = Game.NewMission();
        var game = Singleton<GameplayPlayerManager>.Instance;
        HostDirector.Spawn(new Vector3(3f, 0f, 0f), TrinketKind.SwiftFeather, "test");
        Game.Run(0.5f);
        Assert.Single(ClientView.Orbs);

        // Walking the wizard into reach takes the orb, and movement speed rises from the base of 5
        // to 7.5.
        mission.Walk(0, 2f, 0.5f);
        Game.Run(0.5f);
        Assert.Empty(ClientView.Orbs);
        Assert.Equal(7.5f, game.GetStatFor(0, StatType.MovementSpeed));

        // 4 s left, and 14 more picked up: 15 at the most.
        Game.Run(9.5f);
        HostDirector.Spawn(new Vector3(2f, 0f, 0.5f), TrinketKind.SwiftFeather, "test");
        Game.Run(0.1f);
        var buff = Assert.Single(ClientView.Buffs);
        Assert.InRange(buff.End - Time.time, 14.8f, 15f);
        // At 14.5 seconds into the capped 15, speed is still raised. A second later the speed is
        // back to 5 and the buff entry is gone.
        Game.Run(14.5f);
        Assert.Equal(7.5f, game.GetStatFor(0, StatType.MovementSpeed));
        Game.Run(1f);
        Assert.Equal(5f, game.GetStatFor(0, StatType.MovementSpeed));
        Assert.Empty(ClientView.Buffs);
    }

    [Fact]
    public void With_General_Enabled_off_nothing_spawns()
    {
        using var off = Game.Set(ModConfig.Enabled, false);
        using var chance = Game.Set(ModConfig.EliteDropChance, 1f);
        using var every = Game.Set(ModConfig.MapSpawnSeconds, 1f);
        using var first = Game.Set(ModConfig.FirstMapSpawnSeconds, 0f);
        var mission = Game.NewMission();
        mission.SpawnEnemy(StandInMission.EliteTypes[0], 5f, 5f);
        Game.Run(0.5f);
        mission.KillElites();
        Game.Run(3f);
        // The director never becomes active, so neither the drop nor the timer runs.
        Assert.False(HostDirector.Active);
        Assert.Empty(ClientView.Orbs);
    }
}
