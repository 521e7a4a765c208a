/*
 * Checks what players see and what other mods read. That covers orb models, halos, beams and
 * pickup rings, wizard glows and HUD badges beside the health bar, pickup size taken from the
 * game's potion, test hotkeys with screen capture, preloaded art, and the public pickup and buff
 * APIs. Root and Under search top-level DontDestroyOnLoad objects; Hold presses keys for one
 * frame.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Il2CppInterop.Runtime;
using SpellBrigadeLootBeams;
using SpellBrigadeTrinkets.Core;
using SpellBrigadeTrinkets.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SpellBrigadeTrinkets.Tests;

public class ViewTests : GameTest
{
    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive and asset objects, so the filter keeps only a
    /// parentless, named one in the DontDestroyOnLoad scene. First throws if none exists.
    /// </summary>
    private static GameObject Root(string name) => Resources.FindObjectsOfTypeAll(Il2CppType.Of<GameObject>())
        .OfType<GameObject>().First(g => g.name == name && g.transform.parent == null && g.scene.name == "DontDestroyOnLoad");

    private static List<Transform> Under(string root, string name) =>
        Root(root).GetComponentsInChildren<Transform>(true).Where(t => t.name == name && t.gameObject.activeInHierarchy).ToList();

    private static void Hold(params UnityEngine.InputSystem.Controls.KeyControl[] keys)
    {
        foreach (var k in keys) k.Press();
        Frames.Step();
        foreach (var k in keys) k.Release();
    }

    [Fact]
    public void Lying_trinkets_are_drawn_as_models_blink_near_the_end_and_burst_when_taken_and_each_gets_a_beam()
    {
        using var life = Game.Set(ModConfig.OrbLifetime, 10f);
        using var fx = Game.Set(ModConfig.PickupFx, false);
        var mission = Game.NewMission();
        var sounds = FMODUnity.RuntimeManager.Played.Count;
        HostDirector.SpawnTest(true);
        Game.Run(1f);
        // SpawnTest(true) lays out 8 trinkets, all of them shown, each with a beam tagged
        // Trinkets, and spawning plays sounds.
        Assert.Equal((8, 8), OrbRenderer.Census());
        Assert.Equal(8, LootBeamsApi.Shown().Count(b => b.Mod == "Trinkets"));
        Assert.True(FMODUnity.RuntimeManager.Played.Count > sounds);

        var halo = Under("SpellBrigadeTrinkets.Orbs", "Halo")[0].GetComponent<SpriteRenderer>();
        // A fresh halo sits at alpha 0.45. At 7 seconds of its 10-second lifetime it blinks, so
        // ten frames give more than three alpha values, some under 0.4.
        Assert.Equal(0.45f, halo.color.a, 3);
        var alphas = new HashSet<float>();
        Game.Run(6f);
        for (var i = 0; i < 10; i++) { Frames.Step(); alphas.Add(halo.color.a); }
        Assert.True(alphas.Min() < 0.4f && alphas.Count > 3);

        // Taking one orb leaves one pickup ring and 7 shown orbs, and the ring is gone half a
        // second later.
        mission.Walk(0, 3.5f, 0f);
        Game.Run(0.1f);
        Assert.Single(Under("SpellBrigadeTrinkets.Orbs", "TrinketPickupRing"));
        Assert.Equal(7, OrbRenderer.Census().Shown);
        Game.Run(0.5f);
        Assert.Empty(Under("SpellBrigadeTrinkets.Orbs", "TrinketPickupRing"));
    }

    [Fact]
    public void A_buffed_wizard_glows_muted_game_effect_and_all_and_the_HUD_counts_down_beside_the_health_bar()
    {
        using var text = Game.Set(ModConfig.ShowPickupText, true);
        var mission = Game.NewMission();
        var effects = mission.Local.GetComponentInChildren<PickupBuffEffectPlayer>();
        HostDirector.Spawn(new Vector3(0.5f, 0f, 0f), TrinketKind.SwiftFeather, "test");
        Game.Run(0.2f);

        // The pickup effect: a recoloured copy of the game's, with the glyph on its icon layer.
        Assert.Equal((TrinketKind.SwiftFeather, 3, 1), (PickupFx.LastKind, PickupFx.LastLayers, PickupFx.LastEmblems));
        Assert.Equal(1, PickupFx.Alive);
        var own = effects.statEffects[0].Effect;
        // The game's own pickup effect stays stopped with no particles.
        Assert.False(own.isPlaying || own.particleCount > 0);

        Assert.Equal(2, Under("SpellBrigadeTrinkets.Glows", "WizardGlow").Count);
        Assert.True(BuffHud.BannerShown);
        var badge = Assert.Single(BuffHud.Counters());
        // The badge counts whole seconds, from 14 at once to 11 three seconds later, and
        // disappears together with the glows by about 14.7 seconds.
        Assert.Equal((TrinketKind.SwiftFeather, "14"), (badge.Kind, badge.Text));
        // The badge row starts right of the health bar, and its centre lies within a bar's height
        // of the bar's centre. Overlapping finds nothing under it.
        Assert.True(HudPlacer.LastRow.Value.xMin >= HudPlacer.Bar.Value.xMax);
        Assert.Equal(HudPlacer.Bar.Value.center.y, HudPlacer.LastRow.Value.center.y, HudPlacer.Bar.Value.height);
        Assert.Null(HudPlacer.Overlapping(HudPlacer.LastRow.Value));

        Game.Run(3f);
        Assert.Equal("11", Assert.Single(BuffHud.Counters()).Text);
        Assert.Equal(0, PickupFx.Alive);
        Game.Run(11.5f);
        Assert.Empty(BuffHud.Counters());
        Assert.Empty(Under("SpellBrigadeTrinkets.Glows", "WizardGlow"));
    }

    [Fact]
    public void Pickups_are_measured_from_the_games_potion_and_spin_like_it()
    {
        Game.NewMission();
        Game.Run(3f);
        // Pickup size is 1.2 times 0.75, which is 0.9, and spin speed is 60.
        Assert.Equal(1.2f * 0.75f, PickupScale.Size, 3);
        Assert.Equal(60f, PickupScale.SpinSpeed, 0);
    }

    [Fact]
    public void Ctrl_T_drops_trinkets_only_with_TestHotkeys_on_and_Ctrl_F11_saves_the_screen()
    {
        Game.NewMission();
        var kb = Keyboard.current;
        // Without TestHotkeys, Ctrl+T drops nothing. With it, Ctrl+T drops one and Ctrl+Shift+T
        // adds eight more, for 9.
        Hold(kb.leftCtrlKey, kb.tKey);
        Game.Run(0.1f);
        Assert.Empty(ClientView.Orbs);

        using var keys = Game.Set(ModConfig.TestHotkeys, true);
        Hold(kb.leftCtrlKey, kb.tKey);
        Game.Run(0.1f);
        Assert.Single(ClientView.Orbs);
        Hold(kb.leftCtrlKey, kb.leftShiftKey, kb.tKey);
        Game.Run(0.1f);
        Assert.Equal(9, ClientView.Orbs.Count);

        var dir = Path.Combine(Paths.BepInExRootPath, "TrinketsCaptures");
        // Counting captures before and after shows that Ctrl+F11 wrote exactly one new png, at
        // 1920 by 1080.
        var before = Directory.Exists(dir) ? Directory.GetFiles(dir, "*_manual.png").Length : 0;
        Hold(kb.leftCtrlKey, kb.f11Key);
        Game.Run(0.1f);
        var shot = Directory.GetFiles(dir, "*_manual.png").OrderBy(File.GetLastWriteTimeUtc).Last();
        Assert.Equal(before + 1, Directory.GetFiles(dir, "*_manual.png").Length);
        var tex = new Texture2D(2, 2);
        Assert.True(ImageConversion.LoadImage(tex, File.ReadAllBytes(shot)));
        Assert.Equal((1920, 1080), (tex.width, tex.height));
    }

    [Fact]
    public void Art_is_preloaded_in_the_menu_and_other_mods_read_pickups_and_show_buffs()
    {
        Assert.True(Preload.Done);
        Assert.True(Game.Logged("Preloaded 32 trinket models and pictures outside a mission."));

        Game.NewMission();
        HostDirector.Spawn(new Vector3(9f, 0f, 1f), TrinketKind.GoldPouch, "test");
        Game.Run(0.1f);
        // The 99 already in ids is cleared, so the lists hold only the one Gold Pouch at X 9.
        var ids = new List<int> { 99 }; var at = new List<Vector3>(); var colours = new List<Color>(); var icons = new List<Sprite>(); var names = new List<string>();
        Assert.Equal(1, TrinketsApi.Pickups(ids, at, colours, icons, names));
        Assert.Equal(("Gold Pouch", 9f), (names[0], at[0].x));
        Assert.Equal("SpellBrigadeTrinkets.buff_pouch", icons[0].name);
        Assert.Single(ids);

        // ShowBuff refuses an empty name and a non-finite time. A 5-second buff reads 4 a second
        // later and gets a badge kind of 100 or more. HideBuff removes it within a tenth of a
        // second.
        Assert.False(TrinketsBuffApi.ShowBuff("", null, Color.white, 5f));
        Assert.False(TrinketsBuffApi.ShowBuff("other", null, Color.white, float.NaN));
        Assert.True(TrinketsBuffApi.ShowBuff("other", null, Color.white, 5f));
        Game.Run(1f);
        Assert.Equal(4f, TrinketsBuffApi.SecondsLeft("other"), 1);
        var badge = Assert.Single(BuffHud.Counters());
        Assert.True((int)badge.Kind >= 100);
        TrinketsBuffApi.HideBuff("other");
        Game.Run(0.1f);
        Assert.Equal(0f, TrinketsBuffApi.SecondsLeft("other"));
        Assert.Empty(BuffHud.Counters());
    }
}
