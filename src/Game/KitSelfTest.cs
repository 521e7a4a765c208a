/*
 * Adds the Trinkets mod's steps to an external test kit and links lying trinkets to an optional
 * beam mod, both reached only by reflection. KitSelfTest resolves the kit type once, and Register
 * hands it five step coroutines, each with a label and an order number. The steps drive the game
 * through HostDirector and report through Check, Mark and Capture, which forward to the kit's
 * static methods with "Trinkets" as the first argument. Steps yield seconds as floats, or once a
 * Func<bool>, and the kit's runner waits on them. LootBeamsLink finds the beam mod's Show method
 * lazily, retries at most every ten seconds, and turns itself off after a failed call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SpellBrigadeTrinkets.Core;
using UnityEngine;

namespace SpellBrigadeTrinkets.Game;

/// <summary>
/// Steps added to the Test Kit's self test, so they run after its own tests. The steps call the kit
/// by reflection to freeze time, clear the scene, zoom in and save stills.
/// </summary>
internal static class KitSelfTest
{
    /// <summary>
    /// Resolved once, when the type is first used; a kit assembly loaded after that is never seen,
    /// and Api stays null.
    /// </summary>
    private static readonly Type? Api = Type.GetType("SpellBrigadeTestKit.SelfTestApi, SpellBrigadeTestKit");
    /// <summary>
    /// First argument of every kit call, so the kit can file these steps and stills under this mod.
    /// </summary>
    private const string Mod = "Trinkets";

    /// <summary>Registers the steps with the kit. Does nothing if the kit is not installed.</summary>
    public static void Register()
    {
        // Every kit call after this point relies on Api being non-null, and Add uses it with the
        // null-forgiving operator.
        if (Api == null)
        {
            return;
        }

        // A missing AddStep or a throwing kit ends registration here; steps added before the
        // failure stay registered, and the warning is logged only once under "selftest".
        try
        {
            // The kit gets the order numbers, not the order of these lines, so the HUD step at 720
            // runs before the coin step at 730.
            Add("pickup size", order: 700, MeasureSize);
            Add("all trinkets on the ground", order: 710, DropAll);
            Add("buff icons and counter", order: 720, PickUpAndCheckHud);
            Add("jackpot coin gives a Gamble pull", order: 730, CoinGivesPull);
            Add("pickup effect on the wizard, close up", order: 740, PickupEffectCloseUp);
            ModLog.Info("Self-test steps registered with the Test Kit.");
        }
        catch (Exception e)
        {
            ModLog.WarnOnce("selftest", $"Could not register self-test steps: {e.Message}");
        }
    }

    /// <summary>
    /// Only called inside Register's try, which catches the exception thrown when AddStep cannot be
    /// found.
    /// </summary>
    private static void Add(string label, int order, Func<IEnumerator> step)
    {
        Api!.GetMethod("AddStep")!.Invoke(null, [Mod, label, order, step]);
    }

    /// <summary>Asks the kit to save a still of the screen under this label.</summary>
    private static void Capture(string label)
    {
        // Only a missing kit type is skipped quietly; the method lookup itself is not checked for
        // null.
        Api?.GetMethod("Capture")!.Invoke(null, [Mod, label]);
    }

    private static bool Check(bool ok, string what)
    {
        // Returns the kit's verdict cast to bool; the steps mostly ignore it and branch on their
        // own conditions.
        return (bool)Api!.GetMethod("Check")!.Invoke(null, [Mod, ok, what])!;
    }

    /// <summary>
    /// Both the lookup and the call are optional, so a missing kit method is skipped. An exception
    /// from inside it arrives wrapped by reflection, hence GetBaseException, and becomes a mark
    /// instead of ending the step.
    /// </summary>
    private static void Call(string name, params object[] args)
    {
        try
        {
            Api?.GetMethod(name)?.Invoke(null, args);
        }
        catch (Exception e)
        {
            Mark($"kit {name} failed: {e.GetBaseException().Message}");
        }
    }

    /// <summary>Says something about the test in the kit window next to its check marks.</summary>
    private static void Mark(string text)
    {
        Api?.GetMethod("Mark")!.Invoke(null, [Mod, text]);
    }

    /// <summary>Waits up to 40 seconds for the game's pickups to be measured, then checks the sizes.</summary>
    private static IEnumerator MeasureSize()
    {
        // Unscaled time keeps running while the kit has time frozen, so the 40-second deadline can
        // still pass.
        float until = Time.unscaledTime + 40f;
        // The condition also turns true at the deadline, so the step goes on unmeasured and the
        // Measured check below records the failure.
        yield return new Func<bool>(() => PickupScale.Measured || Time.unscaledTime > until);
        yield return 7f;
        Mark(FormattableString.Invariant($"pickup model longest side = {PickupScale.PickupLongest:0.00}, trinket size = {PickupScale.Size:0.00} units"));
        Check(PickupScale.Measured, "the game's potion or magnet was measured");
        float pickup = PickupScale.PickupLongest;
        // Both bounds are exclusive: a longest side of exactly 0.2 or 1.5 fails.
        Check(pickup > 0.2f && pickup < 1.5f, FormattableString.Invariant($"pickup model {PickupScale.PickupLongest:0.00} is bottle-sized (0.2-1.5), no effect meshes"));
        float size = PickupScale.Size;
        Check(size > 0.75f && size < 1.1f, FormattableString.Invariant($"trinket size {PickupScale.Size:0.00} is 20% over 0.1.18's 0.76 (0.75-1.1)"));
        Mark(FormattableString.Invariant($"trinkets spin at {PickupScale.SpinSpeed:0} degrees a second"));
    }

    /// <summary>
    /// Drops one of each trinket on the ground and checks they appear, as 3D models and with the spawn sound.
    /// </summary>
    private static IEnumerator DropAll()
    {
        // Counted before the drop so trinkets already lying there are subtracted out: 2 shown
        // before and 2 + N after gives added = N.
        var (shown0, models0) = OrbRenderer.Census();
        // Sounds.Played only grows, so the difference is the number of sounds played by this drop.
        int sounds0 = Sounds.Played;
        HostDirector.SpawnTest(true);
        yield return 1.5f;
        // An empty Source means no game sound was found to use.
        Mark($"spawn sound: {(Sounds.Source == "" ? "none found" : "the game's " + Sounds.Source)}, played {Sounds.Played - sounds0}x for this drop");
        Check(Sounds.Played > sounds0, "trinkets appearing played the game's pickup spawn sound");
        Capture("all-seven-on-ground");
        yield return 2f;
        Capture("all-seven-size-vs-potion");
        var (shown, models) = OrbRenderer.Census();
        int added = shown - shown0, addedModels = models - models0;
        Mark($"lying trinkets drawn: {shown} ({shown0} already there), as 3D models: {models} ({models0} already there)");
        Check(added == Trinkets.All.Length, $"{Trinkets.All.Length} trinkets added by the test drop ({added})");
        Check(addedModels == Trinkets.All.Length, $"all {Trinkets.All.Length} are 3D models, the Jackpot Coin included ({addedModels})");
        // The beam check only runs when that assembly is loaded. Linked turns true once
        // LootBeamsLink.Show has found the method, which needs trinkets to have asked for a beam.
        if (AppDomain.CurrentDomain.GetAssemblies().Any(x => x.GetName().Name == "SpellBrigadeLootBeams"))
        {
            Check(LootBeamsLink.Linked, "Loot Beams 0.3.0+ found, trinkets report their beams to it");
        }
        else
        {
            Mark("Loot Beams not installed, no beam check");
        }
    }

    /// <summary>
    /// Close up on the wizard: two lying trinkets spinning, the game's own buff effect, then the pickup
    /// effect of several trinkets with the effect forced off and on, saving stills as each one fades.
    /// </summary>
    private static IEnumerator PickupEffectCloseUp()
    {
        var local = Players.Local;
        // Both early exits come before any kit setting is changed, so there is nothing to restore.
        if (local?.Body == null)
        {
            Check(false, "local wizard found");
            yield break;
        }
        PickupBuffEffectPlayer? fx = Players.EffectPlayer(local);
        Check(fx != null, "found the wizard's buff effect player");
        if (fx == null)
        {
            yield break;
        }
        // Each of these settings is undone at the end of the step, in reverse order.
        Call("Quiet", true);
        Call("ClearEnemies");
        Call("HideLootBeams", true);
        Call("CloseUpFollow", local.Body, 7f);
        Call("ClearPlayerSpells");
        yield return 3f;
        try
        {
            // With no OutputDir property on the kit, null is passed as the folder; a failing dump
            // is only marked, and the step goes on.
            PickupFx.Dump(fx, Api?.GetProperty("OutputDir")?.GetValue(null) as string);
        }
        catch (Exception e)
        {
            Mark($"buff effect dump failed: {e.GetBaseException().Message}");
        }
        // 4.5 units to the wizard's right, with the second trinket 1.2 units further forward, so
        // the close-up at 0.6 forward sits midway between the two.
        var away = local.Body.position + local.Body.right * 4.5f;
        HostDirector.Spawn(away, TrinketKind.SwiftFeather, "self-test");
        HostDirector.Spawn(away + local.Body.forward * 1.2f, TrinketKind.GoldPouch, "self-test");
        yield return 0.8f;
        Call("CloseUp", away + local.Body.forward * 0.6f, 3.5f);
        yield return 0.6f;
        // Four stills 0.23 s apart cover about 0.7 s of the spin.
        for (int q = 0; q < 4; q++)
        {
            Capture("lying-spin-" + q);
            yield return 0.23f;
        }
        // Takes both lying trinkets so they do not stay on the ground for the next part; the
        // results are not checked here.
        HostDirector.TestTake(TrinketKind.SwiftFeather);
        HostDirector.TestTake(TrinketKind.GoldPouch);
        Call("CloseUpFollow", local.Body, 7f);
        yield return 2.5f;
        // Loops over a one-element array so continue can skip the game's own effect stills when no
        // donor exists.
        foreach (StatType stat in new[] { (StatType)7 })
        {
            // A stat the game's list does not hold has no game effect to clone (the chosen donor is null).
            if (PickupFx.DonorEffect(fx, stat) == null)
            {
                continue;
            }
            fx.PlayEffectFor(stat);
            // The labels approximate the time since the effect started: 0.12 s, then 0.37 s and
            // 0.77 s; the 1.6 s wait lets it fade before the next effect.
            yield return 0.12f;
            Capture($"vanilla-{stat}-0.1s");
            yield return 0.25f;
            Capture($"vanilla-{stat}-0.35s");
            yield return 0.4f;
            Capture($"vanilla-{stat}-0.75s");
            yield return 1.6f;
        }
        // The first pickup runs with the effect forced off ("before"), the rest with it forced on.
        foreach (var (kind, tag) in new[] { (TrinketKind.GiantCap, "before"), (TrinketKind.SwiftFeather, "after"), (TrinketKind.ManaSpring, "after"), (TrinketKind.GoldPouch, "after") })
        {
            PickupFx.Force = tag == "after";
            // Cleared so the checks below see only this pickup: with the effect off it must stay
            // null.
            PickupFx.LastKind = null;
            var at = local.Body.position;
            // Spawned 3 units to the side, then picked up through TestTake instead of by walking
            // over it.
            HostDirector.Spawn(at + local.Body.right * 3f, kind, "self-test");
            yield return 0.4f;
            Check(HostDirector.TestTake(kind), $"picked up {Trinkets.Of(kind).Name} ({tag})");
            // Spaces become hyphens so the name can be part of a still's label.
            string name = Trinkets.Of(kind).Name.Replace(' ', '-');
            // The waits add up to exactly the labelled times: 0.1, 0.35, 0.75 and 1.25 s.
            yield return 0.1f;
            Capture(tag + "-" + name + "-0.1s");
            yield return 0.25f;
            Capture(tag + "-" + name + "-0.35s");
            yield return 0.4f;
            Capture(tag + "-" + name + "-0.75s");
            yield return 0.5f;
            Capture(tag + "-" + name + "-1.25s");
            if (tag == "after")
            {
                Mark($"{Trinkets.Of(kind).Name}: made from '{PickupFx.LastDonor}', {PickupFx.LastLayers} layers, {PickupFx.LastEmblems} emblem layer(s) with the trinket glyph");
                Check(PickupFx.LastKind == kind && PickupFx.LastLayers > 0, $"{Trinkets.Of(kind).Name} pickup effect copied the game's buff effect");
                Check(PickupFx.LastKind == kind && PickupFx.LastEmblems == 1, $"{Trinkets.Of(kind).Name} pickup effect shows the trinket's symbol on its one icon layer");
            }
            else
            {
                Check(PickupFx.LastKind == null, "with the effect off, no pickup effect was made");
            }
            yield return 1.6f;
        }
        // After the last 1.6 s gap and 1.5 s more, every pickup effect made above must be gone.
        yield return 1.5f;
        Check(PickupFx.Alive == 0, $"pickup effects cleaned up ({PickupFx.Alive} left)");
        // Null clears the forced setting; the kit settings are restored after it.
        PickupFx.Force = null;
        Call("CloseUpOff");
        Call("HideLootBeams", false);
        Call("Quiet", false);
    }

    /// <summary>Picks up the Jackpot Coin and checks the player was given a Gamble pull (when Arcane Row is here).</summary>
    private static IEnumerator CoinGivesPull()
    {
        // Null when Arcane Row is not loaded or has no GambleApi, and the step then ends with a
        // mark.
        Type? gamble = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(x => x.GetName().Name == "SpellBrigadeArcane")?.GetType("SpellBrigadeArcane.GambleApi");
        PropertyInfo? pulls = gamble?.GetProperty("PullsLeft");
        if (pulls == null)
        {
            Mark("Arcane Row with GambleApi not installed, no Jackpot Coin pull check");
            yield break;
        }
        // Read before the pickup, on scaled game time, to decide which outcome to expect.
        bool can = GambleLink.CanGamble(Time.time);
        // -1 when the property does not return an int.
        int before = pulls.GetValue(null) is int n ? n : -1;
        Check(HostDirector.TestTake(TrinketKind.JackpotCoin), "picked up the Jackpot Coin");
        yield return 0.5f;
        int after = pulls.GetValue(null) is int m ? m : -1;
        Mark($"Gamble pulls left: {before} before the coin, {after} after (CanGamble = {can})");
        // With 2 pulls before, a pull allowed means 3 after; otherwise the count must stay 2. Only
        // the pull count is compared.
        if (can)
        {
            Check(after == before + 1, $"the Jackpot Coin added one Gamble pull ({before} -> {after})");
        }
        else
        {
            Check(after == before, $"no Gamble yet, so no pull added and 40 gold given instead ({before} -> {after})");
        }
    }

    /// <summary>The little screen-centre peek after a pickup and the icons tucked under the HP bar.</summary>
    private static IEnumerator PickUpAndCheckHud()
    {
        // These three pickups give the three icons counted further down.
        foreach (var kind in new[] { TrinketKind.SwiftFeather, TrinketKind.GiantCap, TrinketKind.ManaSpring })
        {
            Check(HostDirector.TestTake(kind), "picked up " + Trinkets.Of(kind).Name);
        }
        var (donors, backed) = EffectBindings.Coverage();
        Check(donors > 0 && backed == donors, $"{backed} of {donors} wizard buff-effect lists hold real Size and XPGain entries (else Giant Cap / Mana Spring throw)");
        // The three stills fall about 0.15 s, 1.2 s and 3.7 s after the pickups.
        yield return 0.15f;
        Capture("pickup-burst");
        yield return 1.05f;
        Capture("buff-icons-banner");
        Check(!BuffHud.BannerShown, "no pickup text (like '+25 gold') on screen");
        yield return 2.5f;
        Capture("buff-icons");
        Rect? bar = HudPlacer.Bar, row = HudPlacer.LastRow;
        Mark($"HP bar {Fmt(bar)}, icon row {Fmt(row)}");
        Check(bar != null, "found the game's HP bar");
        if (bar != null && row != null)
        {
            Check(row.Value.xMin >= bar.Value.xMax, "icon row starts right of the HP bar's right tip");
            // Gaps are measured from the further of the bar's tip and TipEdge: with a tip at 300,
            // TipEdge 340 and a row starting at 350, the gap is 10, which passes for a bar 20 high
            // (10 < 40).
            float at = Mathf.Max(bar.Value.xMax, HudPlacer.TipEdge);
            Mark($"row placed after x {at:0} (bar tip {bar.Value.xMax:0})");
            float gap = row.Value.xMin - at;
            Check(gap < bar.Value.height * 2, "icon row sits right next to the tip (or the HUD piece beside it), not far off");
            // The centres may differ by less than one bar height.
            Check(Mathf.Abs(row.Value.center.y - bar.Value.center.y) < bar.Value.height, "icon row is level with the bar");
            var hit = HudPlacer.Overlapping(row.Value);
            Check(hit == null, hit == null ? "icon row overlaps no other HUD" : $"icon row overlaps '{hit.Value.Name}' {Fmt(hit.Value.Rect)}");
        }
        var first = BuffHud.Counters();
        Mark("counters: " + string.Join(", ", first.Select(c => $"{c.Kind}={c.Text} ({c.Left:0.0}s left)")));
        Check(first.Count == 3, $"3 buff icons shown ({first.Count})");
        foreach (var c in first)
        {
            // A missing or non-numeric text counts as 99 and fails. With 4.2 s left the ceiling is
            // 5, so "4", "5" or "6" pass.
            int offBy = c.Text != null && int.TryParse(c.Text, out int shown) ? Math.Abs(shown - Mathf.CeilToInt(c.Left)) : 99;
            Check(offBy <= 1, $"{c.Kind} counter shows {c.Text} for {c.Left:0.0} s left");
        }
        yield return 3f;
        var later = BuffHud.Counters();
        Capture("buff-icons-3s-later");
        foreach (var c in later)
        {
            // A kind missing from the first read gives a default entry with null Text, so counted
            // is false.
            var start = first.FirstOrDefault(f => f.Kind == c.Kind);
            // The number must have gone strictly down in the 3 s.
            bool counted = start.Text != null && int.TryParse(c.Text, out int now) && int.TryParse(start.Text, out int was) && now < was;
            Check(counted, $"{c.Kind} counted down {start.Text} -> {c.Text}");
        }

        // The public trinkets buff API: another mod's buff takes an icon's place until it's taken away.
        var icon = Art.Get("buff_" + Trinkets.Of(TrinketKind.JackpotCoin).Icon, 128f);
        // Six seconds long; the counter is checked 0.6 s later.
        Check(TrinketsBuffApi.ShowBuff("selftest-api", icon, new Color(1f, .8f, .25f), 6f), "TrinketsBuffApi.ShowBuff accepted a buff");
        yield return 0.6f;
        Capture("buff-api-row");
        // A kind of 100 or more marks the buff added through the API here.
        var api = BuffHud.Counters().FirstOrDefault(c => (int)c.Kind >= 100);
        // FirstOrDefault returns a default entry with null Text when no API buff is shown.
        Check(api.Text != null, "the other mod's buff is in the buff row");
        // 5.4 s left rounds up to 6; "5" is accepted as well.
        Check(api.Text == "6" || api.Text == "5", "its counter shows " + (api.Text ?? "nothing") + " for about 5.4 s left");
        var longRow = HudPlacer.LastRow;
        // With no row recorded there is nothing to overlap, so the check passes.
        var clash = longRow == null ? null : HudPlacer.Overlapping(longRow.Value);
        Check(clash == null, clash == null ? "the longer row overlaps no other HUD" : $"the longer row overlaps '{clash.Value.Name}'");
        TrinketsBuffApi.HideBuff("selftest-api");
        yield return 0.3f;
        Check(!BuffHud.Counters().Any(c => (int)c.Kind >= 100), "TrinketsBuffApi.HideBuff removed it");

        // Before expiry, so the row is still there for the capture and the count-down check.
        var swift = BuffHud.Counters().FirstOrDefault(c => c.Kind == TrinketKind.SwiftFeather);
        // Waits until about 1.5 s before Swift Feather runs out, but at least 0.2 s in case Left
        // is already small or the icon was not found.
        yield return Mathf.Max(0.2f, swift.Left - 1.5f);
        var about = BuffHud.Counters().FirstOrDefault(c => c.Kind == TrinketKind.SwiftFeather);
        Mark(FormattableString.Invariant($"Swift Feather has {about.Left:0.0} s left"));
        Capture("buff-expiring");
    }

    /// <summary>
    /// Invariant formatting keeps the marks the same in every culture.
    /// </summary>
    private static string Fmt(Rect? r)
    {
        return r == null ? "none" : FormattableString.Invariant($"[x {r.Value.xMin:0}-{r.Value.xMax:0}, y {r.Value.yMin:0}-{r.Value.yMax:0}]");
    }
}

/// <summary>
/// Link to the Loot Beams mod's public API (0.3.0 or later), found by assembly only so there
/// is no dependency; without it trinkets just get no beam.
/// </summary>
internal static class LootBeamsLink
{
    /// <summary>
    /// Null until Find succeeds, and set back to null after a failed call.
    /// </summary>
    private static MethodInfo? _show;
    /// <summary>
    /// _looked and _nextLook make the first Show search right away and later ones at most once
    /// every 10 s of the caller's time.
    /// </summary>
    private static bool _looked;
    private static float _nextLook;
    /// <summary>
    /// One array reused for every call, filled fresh before each Invoke.
    /// </summary>
    private static readonly object[] Args = new object[4];

    public static bool Linked => _show != null;

    /// <summary>
    /// now is the caller's clock, used only to space out searches.
    /// </summary>
    public static void Show(int id, Vector3 groundPosition, Color color, float now)
    {
        if (_show == null)
        {
            if (_looked && now < _nextLook)
            {
                return;
            }
            _looked = true;
            _nextLook = now + 10f; // another mod may be installed later
            Find();
            if (_show == null)
            {
                return;
            }
        }
        try
        {
            Args[0] = "Trinkets";
            Args[1] = id;
            Args[2] = groundPosition;
            Args[3] = color;
            _show.Invoke(null, Args);
        }
        catch (Exception e)
        {
            // Turns beams off for the rest of the session: with now at 100, the next search would
            // be after 1e9 + 100 s.
            _show = null;
            _nextLook = now + 1e9f;
            ModLog.Warn("Loot Beams could not show a beam on a trinket; beams on trinkets are off. " + e.GetBaseException().Message);
        }
    }

    private static void Find()
    {
        // Only the first assembly with this name is examined, and the loop returns after it
        // whether or not Show was found.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly.GetName().Name != "SpellBrigadeLootBeams")
            {
                continue;
            }
            // Needs this exact overload; an older API without it gives null.
            var method = assembly.GetType("SpellBrigadeLootBeams.LootBeamsApi")?.GetMethod("Show", [typeof(string), typeof(int), typeof(Vector3), typeof(Color)]);
            if (method != null)
            {
                _show = method;
                ModLog.Info("Loot Beams found: trinkets on the ground get a beam in their colour.");
            }
            else
            {
                // Logged once, but Show keeps searching every 10 s since _show stays null.
                ModLog.InfoOnce("lootbeams-old", "Loot Beams is installed but older than 0.3.0, so trinkets get no beam.");
            }
            return;
        }
    }
}
