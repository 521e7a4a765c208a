/*
 * Checks what loading the plugin leaves behind and how its log behaves. Loading leaves the runner
 * object, the config file, the step log, the message handler and the Test Kit registration. The
 * log sums up slow frame parts and reports a previous session that ended mid-step. The settings
 * file gets a one-time balance pass, and its out-of-range values are replaced.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using SpellBrigadeTrinkets.Core;
using SpellBrigadeTrinkets.Game;
using UnityEngine;
using Xunit;

namespace SpellBrigadeTrinkets.Tests;

public class LoadTests : GameTest
{
    [Fact]
    public void Load_opens_the_log_binds_the_settings_listens_and_adds_the_runner()
    {
        Assert.NotNull(UnityEngine.Object.FindObjectOfType<TrinketsRunner>());
        Assert.True(File.Exists(Path.Combine(Game.Root, "config", Plugin.Guid + ".cfg")));
        Assert.Contains("Load: done", File.ReadAllText(Path.Combine(Game.Root, "SpellBrigadeTrinkets.log")));
        Assert.Contains(Net.Received.GetInvocationList(), d => d.Method.Name == nameof(ClientView.Handle));
        Assert.True(Game.Logged("Self-test steps registered with the Test Kit."));
        Assert.True(Game.Logged($"{Plugin.Name} {Plugin.Version} loaded."));
    }

    [Fact]
    public void Slow_frame_parts_are_summed_up_in_the_log()
    {
        // Subtracting a tenth of Stopwatch.Frequency dates the start 100 ms back, so this part
        // counts as slow. A summary asked for 1000 seconds later is due and logs it once.
        Timing.End("made-slow", Timing.Begin() - System.Diagnostics.Stopwatch.Frequency / 10, Time.unscaledTime);
        Timing.Summary(Time.unscaledTime + 1000f);
        Assert.True(Game.Logged("made-slow 1x"));
    }

    [Fact]
    public void A_session_that_did_not_exit_cleanly_is_reported_and_a_clean_quit_is_not()
    {
        var dir = Path.Combine(Game.Root, "log-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Paths.BepInExRootPath = dir;
        try
        {
            // The game quits mid-session: only the runner's clean exit keeps the next start quiet.
            ModLog.Init(new ManualLogSource("test"));
            ModLog.Step("Load: done");
            // Quit counts as a clean exit, so the next Init finds no crash step and adds no
            // warning.
            Frames.Quit();
            ModLog.Init(new ManualLogSource("test"));
            Assert.Null(ModLog.PreviousCrashStep);
            Assert.DoesNotContain("did not exit cleanly", Read(ModLog.FilePath));

            // The last STEP line names where the session stopped; the later INFO line is not a
            // step. The old log is kept as the previous file, and the new one carries the warning.
            File.WriteAllLines(ModLog.FilePath, new[] { "header", "10:00:00.000 STEP  Load: config", "10:00:01.000 STEP  Net: registering the named message handler", "10:00:02.000 INFO  done" });
            ModLog.Init(new ManualLogSource("test"));
            Assert.Equal("Net: registering the named message handler", ModLog.PreviousCrashStep);
            Assert.True(File.Exists(ModLog.PreviousFilePath));
            Assert.Contains("did not exit cleanly", Read(ModLog.FilePath));
        }
        finally
        {
            // The log stays in the test's folder: a new Init here would empty the one of the load.
            Paths.BepInExRootPath = Game.Root;
        }
    }

    private static string Read(string path)
    {
        // FileShare.ReadWrite lets this read a log that another handle still holds open for
        // writing.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }
}

public class SettingsTests : GameTest
{
    [Fact]
    public void Edited_values_are_read_and_balance_pass_1_resets_strengths_and_seconds_once()
    {
        var path = Path.Combine(Game.Root, "settings-" + Guid.NewGuid().ToString("N") + ".cfg");
        File.WriteAllText(path, string.Join("\n",
            "[Spawning]", "EliteDropChance = 0.9", "PickupRadius = 99", "MaxOnGround = 7",
            "[SwiftFeather]", "Strength = 99", "Seconds = 5", "Weight = 3", "Color = #123456",
            "[Look]", "HudSide = Top", "ShowHud = false"));
        try
        {
            // Strength 99 and 5 seconds come back as the balance values 50 and 14. A chance of 0.9
            // comes back as 0.3, a radius of 99 as 6, and HudSide Top as Right. Weight, colour,
            // MaxOnGround and ShowHud keep what the file says.
            ModConfig.Init(new ConfigFile(path, false));
            var feather = ModConfig.Tuning(TrinketKind.SwiftFeather);
            Assert.Equal((50f, 14f, 3f), (feather.Strength, feather.Seconds, feather.Weight));
            Assert.Equal("#123456", ModConfig.ColorText(TrinketKind.SwiftFeather));
            Assert.Equal(0.3f, ModConfig.EliteDropChance.Value);
            Assert.Equal((6f, 7, "Right", false), (ModConfig.PickupRadius.Value, ModConfig.MaxOnGround.Value, ModConfig.HudSide.Value, ModConfig.ShowHud.Value));
            // The BalanceVersion line in the file stops the pass from running again, so the edited
            // 77 survives the next Init.
            Assert.Contains("BalanceVersion = 1", File.ReadAllText(path));

            // After the pass, the player's strength stays what the file says.
            File.WriteAllText(path, File.ReadAllText(path).Replace("Strength = 50", "Strength = 77"));
            ModConfig.Init(new ConfigFile(path, false));
            Assert.Equal(77f, ModConfig.Tuning(TrinketKind.SwiftFeather).Strength);
        }
        finally
        {
            // Switching back to the plugin's own config leaves its settings in place for later
            // tests.
            ModConfig.Init(Game.Plugin.Config);
        }
    }
}
