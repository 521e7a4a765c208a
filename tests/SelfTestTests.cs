/*
 * Runs the mod's self-test through the Test Kit for up to 12000 frames, about 200 seconds at 60
 * per second. It must finish with at least 40 passes and no failure.
 */
using SpellBrigadeTestKit;
using UnityEngine;
using Xunit;

namespace SpellBrigadeTrinkets.Tests;

public class SelfTestTests : GameTest
{
    [Fact]
    public void Every_self_test_step_runs_through_the_kit_and_no_check_fails()
    {
        Game.NewMission();
        SelfTestApi.Run();
        for (var frames = 0; frames < 200 * 60 && SelfTestApi.Running; frames++) Frames.Step();
        Assert.False(SelfTestApi.Running);
        Assert.Equal(0, SelfTestApi.Failed);
        Assert.True(SelfTestApi.Passed >= 40);
    }
}
