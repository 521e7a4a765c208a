using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using Il2CppInterop.Runtime;
using SpellBrigadeTrinkets.Core;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SpellBrigadeTrinkets.Game;

// How big the game's pickups are. The health potion (HealthPickup) is measured first and
// the magnet (MagnetPickup) only if no potion can be. The largest solid model of a pickup
// gives its size in game units, and trinkets are made somewhat smaller than that. Until one
// has been measured in this session trinkets are 0.6 units.
internal static class PickupScale
{
    private const float Fallback = 0.6f;
    private static float _measured = -1f;

    private static readonly string[] EffectShaderWords =
    {
        "glow", "magic", "particle", "additive", "beam", "trail", "fresnel", "outline", "shadow", "sprite",
    };

    private static readonly HashSet<string> Logged = new();

    // Several pickups are measured, up to this many times along the way, and the LARGEST
    // measure is the one that sticks.
    private const float Relative = 0.75f;
    private const int Samples = 3;
    private static int _samples;
    private static int _tries;
    private const int MaxTries = 12;
    private static float _nextTry;

    // The potion's own spin is measured by watching its model turn for two seconds. The
    // fallback (90 degrees a second) serves until then, or when no turning can be measured.
    private const float FallbackSpin = 90f;
    private static Transform? _probe;
    private static float _probeStart;
    private static float _probeLastYaw;
    private static float _probeTurned;
    private static float _spin;
    private static int _spinTries;

    /// <summary>
    /// Example: a measured longest side of 0.8 gives trinkets of 0.6 units.
    /// </summary>
    public static float Size => _measured > 0f ? _measured * Relative : Fallback;

    // The longest side of the measured pickup, or 0 while nothing has been measured.
    public static float PickupLongest => Math.Max(0f, _measured);

    public static bool Measured => _measured > 0f;

    // How quickly a spawned trinket turns, in degrees a second, or the fallback until
    // the potion's own watch has finished.
    public static float SpinSpeed => _spin == 0f ? FallbackSpin : _spin;

    public static void Update(float now)
    {
        // The spin watch advances on every call, before the measuring throttle below, so it sees
        // every frame.
        MeasureSpin(now);
        // This is true when the spin is unknown and no watch is running, so another measuring pass
        // is needed to start one.
        bool watching = _spin == 0f && _probe == null;
        if (_samples >= Samples && !watching) return;
        // After MaxTries, passes go on only while nothing has been measured or a spin watch still
        // has to be started.
        if (now < _nextTry || (_samples > 0 && !watching && _tries >= MaxTries)) return;

        _tries++;
        // Past MaxTries the retries slow from every 5 seconds to every 15.
        _nextTry = now + (_tries > MaxTries ? 15f : 5f);
        try
        {
            // HealthPickup is the potion, measured first; the magnet is the fallback.
            if (!Try(Il2CppType.Of<HealthPickup>(), "health potion"))
                Try(Il2CppType.Of<MagnetPickup>(), "magnet");
        }
        catch (Exception e)
        {
            // A failed pass waits 30 seconds, and its warning is logged only once.
            _nextTry = now + 30f;
            ModLog.WarnOnce("pickup-size", $"The game's pickups could not be measured ({e.Message}); trinkets use {Fallback} units.");
        }
    }

    private static bool Try(Il2CppSystem.Type type, string what)
    {
        foreach (var o in UnityEngine.Object.FindObjectsOfType(type))
        {
            var comp = o?.TryCast<Component>();
            if (comp == null || !comp.gameObject.activeInHierarchy) continue;
            var renderers = comp.GetComponentsInChildren(Il2CppType.Of<Renderer>());
            var parts = new List<(string name, Bounds bounds, int verts, bool solid, string why)>();
            foreach (var r in renderers)
            {
                var rend = r?.TryCast<Renderer>();
                if (rend == null || !rend.enabled) continue;
                // Only models count: mesh renderers and skinned mesh renderers.
                var s = rend.TryCast<SkinnedMeshRenderer>();
                if (rend.TryCast<MeshRenderer>() == null && s == null) continue;
                // The renderer's bounds, in world units.
                var b = rend.bounds;
                string shader = "";
                try { shader = rend.sharedMaterial != null && rend.sharedMaterial.shader != null ? rend.sharedMaterial.shader.name : ""; }
                catch { }
                int verts = 0;
                try
                {
                    var mesh = s != null ? s.sharedMesh : rend.GetComponent(Il2CppType.Of<MeshFilter>())?.TryCast<MeshFilter>()?.sharedMesh;
                    verts = mesh != null ? mesh.vertexCount : 0;
                }
                catch { }
                var reason = "";
                string shl = shader.ToLowerInvariant();
                // Effects (glows, particles, shadows and the like) are drawn with effect shaders.
                foreach (string w in EffectShaderWords)
                    if (shl.Contains(w)) reason = "effect shader";
                // A flat part has next to no height compared with its width.
                if (reason == "" && b.size.y < 0.15f * Mathf.Max(b.size.x, b.size.z)) reason = "flat";
                // A part is solid only when no reason to skip it was found. The name carries the
                // shader, which is how the spin watch finds its renderer again.
                parts.Add((rend.gameObject.name + " (" + shader + ")", b, verts, reason == "", reason));
            }

            // The solid part with the most vertices is the pickup's model.
            int main = -1;
            // Among equal vertex counts the first part stays the model. Parts under 0.01 units are
            // never chosen.
            for (int i = 0; i < parts.Count; i++)
                if (parts[i].solid && Longest(parts[i].bounds) > 0.01f
                    && (main < 0 || parts[i].verts > parts[main].verts)) main = i;
            // A pickup with no solid model is passed over, and the next one of the same type is
            // tried.
            if (main < 0) { LogParts(what, parts, null); continue; }
            // The spin watch starts on the first model found, even one whose size is then rejected
            // below.
            if (_probe == null && _spin == 0f) StartSpinProbe(comp.transform, renderers, main, parts);
            var bounds = parts[main].bounds;
            float longest = Longest(bounds);
            LogParts(what, parts, longest);
            // Too small or too large to be a pickup: not a measurement.
            if (longest < 0.05f || longest > 2f) continue;
            // Every accepted measure counts toward Samples, whether or not it is larger.
            _samples++;
            // _measured only grows, and only by more than 0.01, so small differences between
            // pickups do not resize trinkets or log again.
            if (longest > _measured + 0.01f)
            {
                _measured = longest;
                ModLog.Info(FormattableString.Invariant(
                    $"Trinkets sized like the game's {what} (its model '{parts[main].name}'): {bounds.size.x:0.00} x {bounds.size.y:0.00} x {bounds.size.z:0.00} units, longest side {longest:0.00}."));
            }
            return true;              // the first pickup that measures answers
        }
        return false;
    }

    // Watches the measured model's turn around world-up, starting now.
    private static void StartSpinProbe(Transform root, IEnumerable<Component> renderers,
        int main, List<(string name, Bounds bounds, int verts, bool solid, string why)> parts)
    {
        // The renderer of the measured part, or the root if it is not found.
        Transform pick = root;
        foreach (var c in renderers)
        {
            var r = c?.TryCast<Renderer>();
            // Parts are named "object (shader)", so a renderer matches by its object name plus "
            // (". With two objects of the same name, the first one wins.
            if (r != null && parts[main].name.StartsWith(r.gameObject.name + " (", StringComparison.Ordinal))
            { pick = r.transform; break; }
        }
        _probe = pick;
        _probeStart = Time.time;
        _probeLastYaw = pick.eulerAngles.y;
        _probeTurned = 0f;
    }

    private static void MeasureSpin(float now)
    {
        // A zero _spin means "not yet known". Once any rate is set, measured or fallback, the
        // watch never runs again.
        if (_probe == null || _spin != 0f) return;
        bool giveUp = false;
        try
        {
            float t = Time.time;
            float y = _probe.eulerAngles.y;
            // Mathf.DeltaAngle gives the signed shortest turn, between -180 and 180, so a wrap
            // from 359 to 1 degree adds 2 rather than -358. This only holds while the part turns
            // less than 180 degrees between calls, so the watch needs a call every frame.
            _probeTurned += Mathf.DeltaAngle(_probeLastYaw, y);
            _probeLastYaw = y;
            if (t - _probeStart < 2f) return;
            // The sign is kept, so a potion turning the other way gives a negative rate. Example:
            // 190 degrees summed over 2.1 seconds gives about 90 degrees a second.
            float spin = _probeTurned / (t - _probeStart);
            if (Mathf.Abs(spin) > 10f)      // barely turning at all is a part that didn't move
            {
                _spin = spin;
                ModLog.Info(FormattableString.Invariant(
                    $"The game's potion turns {spin:0} degrees a second; trinkets spin at {_spin:0}."));
            }
            else giveUp = true;            // this part does not move
        }
        catch { giveUp = true; }           // the part went with its pickup
        finally
        {
            if (giveUp)
            {
                // Dropping the watch lets the next measuring pass start a new one.
                _probe = null;
                // After five failed watches the fallback rate is the answer.
                if (++_spinTries >= 5) _spin = FallbackSpin;
            }
            if (_spin != 0f) _probe = null;     // the measurement is over, win or lose
        }
    }

    private static float Longest(Bounds b) => Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));

    private static void LogParts(string what, List<(string name, Bounds bounds, int verts, bool solid, string why)> parts, float? longest)
    {
        if (longest == null || !Logged.Add(what)) return;
        var sb = new StringBuilder($"Measuring the game's {what}: ");
        // Each kind of pickup is logged once, with every part it was measured from.
        sb.Append(longest == null ? "no solid model found" : FormattableString.Invariant($"longest side {longest:0.00}"));
        foreach (var p in parts)
            sb.Append(FormattableString.Invariant($"\n    {(p.solid ? "solid" : "skipped")} {p.name}: {p.bounds.size.x:0.00} x {p.bounds.size.y:0.00} x {p.bounds.size.z:0.00}, {p.verts} verts{(p.why != "" ? ", " + p.why : "")}"));
        ModLog.Info(sb.ToString());
    }
}

// One live wizard.
internal sealed class PlayerInfo
{
    public ulong Client;
    public GameplayPlayerIdentity Identity;
    public Transform? Body;
    public bool IsLocal;
    public bool Alive;
    internal PickupBuffEffectPlayer? Fx;
    internal nint FxBody;
}

// Who is in the game and where their body is. Bodies are read again every update, since
// they respawn and their Transform goes stale.
internal static class Players
{
    public static readonly List<PlayerInfo> All = new();
    private const float LookupSeconds = 1f;
    private static float _nextLookup;
    private static float _nextFallback;

    public static PlayerInfo? Local
    {
        get
        {
            foreach (var p in All) if (p.IsLocal) return p;
            return null;
        }
    }

    public static PlayerInfo? Find(ulong client)
    {
        foreach (var p in All) if (p.Client == client) return p;
        return null;
    }

    public static void Update(float now)
    {
        if (now >= _nextLookup)
        {
            _nextLookup = now + LookupSeconds;
            Lookup();
        }

        // The loop counts down because entries are removed while looping.
        for (int i = All.Count - 1; i >= 0; i--)
        {
            var p = All[i];
            try
            {
                // WasCollected means the object behind this wrapper is gone. Such entries, and any
                // that throw, are dropped here without waiting for the next lookup.
                if (p.Identity == null || p.Identity.WasCollected) { All.RemoveAt(i); continue; }
                var body = p.Identity.currentGameplayPlayer;
                p.Body = body != null ? body.transform : null;
                p.Alive = p.Body != null && p.Body.gameObject.activeInHierarchy && !IsDown(body);
            }
            catch { All.RemoveAt(i); }
        }
    }

    private static bool IsDown(NetworkObject body)
    {
        // A wizard with no health left is down.
        try
        {
            var gp = body.GetComponent<GameplayPlayer>();
            var hp = gp != null ? gp.HealthContainer : null;
            // When health cannot be read, the wizard is taken as not down.
            return hp != null && hp.CurrentHealth <= 0f;
        }
        catch { return false; }
    }

    private static readonly List<PlayerInfo> Fresh = new();

    private static void Lookup()
    {
        try
        {
            ModLog.StepOnce("players", "Players: first lookup through GameplayPlayerManager");

            Fresh.Clear();
            var manager = Singleton<GameplayPlayerManager>.Instance;
            var ids = manager != null ? manager.Identities : null;
            if (ids != null)
            {
                for (int i = 0; i < ids.Count; i++) Keep(ids[i]);
            }
            else if (Time.unscaledTime >= _nextFallback)
            {
                _nextFallback = Time.unscaledTime + 15f;
                // Last resort only, at most every 15 seconds.
                foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<GameplayPlayerIdentity>()))
                    Keep(o?.TryCast<GameplayPlayerIdentity>());
            }
            else return;

            // The list is replaced whole, so wizards no longer listed drop out. Between the
            // 15-second fallback searches it is left as it was.
            All.Clear();
            All.AddRange(Fresh);
        }
        catch (Exception e) { ModLog.ErrorThrottled("players", e, Time.unscaledTime, 30f); }
    }

    private static void Keep(GameplayPlayerIdentity? identity)
    {
        if (identity == null) return;
        PlayerInfo? info = null;
        foreach (var p in All)
            if (p.Identity != null && p.Identity.Pointer == identity.Pointer) { info = p; break; }
        info ??= new PlayerInfo { Identity = identity };
        info.Client = identity.OwnerClientId;
        info.IsLocal = identity.IsOwner;
        Fresh.Add(info);
    }

    /// <summary>The body's buff-effect player. It is looked up under the body's root and
    /// remembered for that body; when none is under the root, one close to the body is
    /// taken instead.</summary>
    public static PickupBuffEffectPlayer? EffectPlayer(PlayerInfo p)
    {
        if (p.Body == null) return null;
        // The cache holds only for the same body object. A respawned body has a new pointer and is
        // looked up again.
        if (p.FxBody == p.Body.Pointer && p.Fx != null && !p.Fx.WasCollected) return p.Fx;
        p.Fx = null;
        // If nothing is found, Fx stays null, so the next call searches again.
        p.FxBody = p.Body.Pointer;
        var root = p.Body.root != null ? p.Body.root : p.Body;
        var found = root.GetComponentInChildren(Il2CppType.Of<PickupBuffEffectPlayer>());
        p.Fx = found != null ? found.TryCast<PickupBuffEffectPlayer>() : null;
        if (p.Fx == null)
        {
            // Only one within a few units of the body will do.
            foreach (var cand in UnityEngine.Object.FindObjectsOfType<PickupBuffEffectPlayer>())
            {
                if (cand == null) continue;
                float d = (cand.transform.position - p.Body.position).sqrMagnitude;
                // A squared distance under 16 means within 4 units. The first such player found is
                // taken, not the closest.
                if (d < 16f) { p.Fx = cand; break; }
            }
            ModLog.InfoOnce("fx-not-under-body", $"Buff-effect player not under the wizard's body; found by search: {p.Fx != null}.");
        }
        return p.Fx;
    }

    public static void Clear() { All.Clear(); }
}

// Loads every trinket's model and pictures ahead of use, one piece per step.
internal static class Preload
{
    private static List<Action>? _work;
    private static int _next;

    public static bool Done { get; private set; }

    public static void Step()
    {
        if (Done) return;
        if (_work == null)
        {
            _work = new List<Action>();
            foreach (var def in Trinkets.All)
            {
                _work.Add(() => Models.Get(def.Kind));
                _work.Add(() => Art.Get("fx_" + def.Icon, 128f));
                _work.Add(() => Art.Get("buff_" + def.Icon, 128f));
                _work.Add(() => Art.Get(def.Icon, 128f));
            }
        }
        if (_next >= _work.Count)
        {
            Done = true;
            // The count is four per trinket: its model and three pictures.
            ModLog.Info($"Preloaded {_work.Count} trinket models and pictures outside a mission.");
            return;
        }
        // One piece of work per call spreads the loading over many frames.
        try { _work[_next](); }
        catch (Exception e)
        {
            ModLog.WarnOnce("preload", "Preloading trinket art failed (" + e.Message + "); it loads on first use instead.");
        }
        // The index advances even after a failure, so one bad piece does not stall the rest.
        _next++;
    }
}

// The game's pickup spawn sound, played when a trinket appears. Which pickup's sound is
// chosen in the config (the health potion's by default). It is looked up a few times, ten
// seconds apart, since the sound players may not be loaded yet.
internal static class Sounds
{
    private static FMODUnity.EventReference _spawn;
    private static bool _have;
    private static bool _broken;
    private static int _tries;
    private static float _nextTry;
    public static int Played { get; private set; }

    public static string Source { get; private set; } = "";

    private const float MinGap = 0.2f;               // never two spawn sounds closer than this
    /// <summary>
    /// Starting at -10 lets the first spawn sound play at once.
    /// </summary>
    private static float _lastSpawn = -10f;

    // The spawn sound of a trinket appearing at the given point.
    public static void Spawned(UnityEngine.Vector3 at, float now)
    {
        if (_broken || !ModConfig.SpawnSound.Value) return;
        if (now - _lastSpawn < MinGap) return;
        // The sound is looked up lazily on a spawn. After five failed lookups, ten seconds apart,
        // trinkets stay silent with no further log.
        if (!_have && !Find(now)) return;
        // The gap is counted only from sounds that were actually attempted.
        _lastSpawn = now;
        try { FMODUnity.RuntimeManager.PlayOneShot(_spawn, at); Played++; }
        catch (Exception e)
        {
            // One failed play silences spawn sounds for the rest of the session.
            _broken = true;
            ModLog.WarnOnce("spawn-sound", "The trinket spawn sound could not be played (" + e.Message + "); trinkets stay silent.");
        }
    }

    // "magnet", "chest" or anything else for the health potion: the game's pickup sound
    // players are read from the loaded objects.
    private static bool Find(float now)
    {
        if (_tries >= 5 || now < _nextTry) return false;
        _tries++; _nextTry = now + 10f;
        try { return FindCore(); }
        catch (Exception e)
        {
            _broken = true;
            ModLog.WarnOnce("spawn-sound-find", "The game's pickup sounds could not be read (" + e.Message + "); trinkets stay silent.");
            return false;
        }
    }

    /// <summary>
    /// Kept out of line so that a failure to load the game's sound player types happens when
    /// FindCore is compiled at its call, inside Find's try, rather than when Find itself is
    /// compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool FindCore()
    {
        string want = ModConfig.SpawnSoundFrom.Value.Trim().ToLowerInvariant();
        // Matching is by prefix, so "magnets" also picks the magnet. An empty or unknown setting
        // falls through to the health potion.
        if (want.StartsWith("magnet"))
        {
            // Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets. The
            // first one found is used.
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<MagnetPickupSoundPlayer>()))
            {
                var p = o?.TryCast<MagnetPickupSoundPlayer>();
                if (p == null) continue;
                return Take(p.spawnSound, "magnet");
            }
        }
        else if (want.StartsWith("chest"))
        {
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<ArtifactChestSoundPlayer>()))
            {
                var p = o?.TryCast<ArtifactChestSoundPlayer>();
                if (p == null) continue;
                return Take(p.spawnSound, "artifact chest");
            }
        }
        else
        {
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<HealthPickupSoundPlayer>()))
            {
                var p = o?.TryCast<HealthPickupSoundPlayer>();
                if (p == null) continue;
                return Take(p.spawnSound, "health potion");
            }
        }
        ModLog.Info("No '" + want + "' sound player loaded yet; trying again for the trinket spawn sound later.");
        return false;
    }

    private static bool Take(FMODUnity.EventReference e, string what)
    {
        // A chosen pickup with no event silences trinkets for good; it is not looked up again.
        if (e.IsNull)
        {
            ModLog.Info("The game's " + what + " has no spawn sound set; trinkets stay silent.");
            _broken = true;
            return false;
        }
        _spawn = e;
        _have = true;
        Source = what;
        ModLog.Info("Trinkets appear with the game's " + what + " spawn sound.");
        return true;
    }
}

// A few debug keys, all gated by the TestHotkeys setting (default off): Ctrl+T spawns a test
// trinket in a mission, Shift+Ctrl+T one of every trinket; Ctrl+F11 saves the screen to a PNG.
internal static class TestHotkeys
{
    public static void Update(float now)
    {
        if (!ModConfig.TestHotkeys.Value) return;

        // A capture started on an earlier frame is read back first.
        Finish();

        // A negative _shootAt means no capture is scheduled.
        if (_shootAt > 0f && now >= _shootAt)
        {
            _shootAt = -1f;
            Shoot(_shootTag);
        }

        bool first = !_keyboardRead;
        _keyboardRead = true;
        if (first) ModLog.Step("first Keyboard.current read");
        Keyboard kb = Keyboard.current;
        if (kb == null) return;
        // Every key below needs Ctrl held.
        if (!kb.leftCtrlKey.isPressed && !kb.rightCtrlKey.isPressed) return;

        if (kb.f11Key.wasPressedThisFrame) Shoot("manual");

        if (!kb.tKey.wasPressedThisFrame) return;
        // authority only: a client pressing T makes nothing.
        if (!Net.IsAuthority(Net.Manager) || !HostDirector.Active)
        {
            ModLog.Info("Ctrl+T: only works in a mission when you host (or play solo).");
            return;
        }
        bool every = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
        HostDirector.SpawnTest(every);
        // The capture follows 0.8 seconds later, tagged "all" or "drop".
        ShootSoon(now, 0.8f, every ? "all" : "drop");
    }

    // Schedules a capture a moment from now, tagged in its file name.
    public static void ShootSoon(float now, float delay, string tag)
    {
        if (!ModConfig.TestHotkeys.Value) return;
        // A later call replaces a capture that is still waiting.
        _shootAt = now + delay;
        _shootTag = tag;
    }

    private static void Shoot(string tag)
    {
        // Only one capture runs at a time; a request while one is pending is dropped.
        if (_shot != null) return;
        try
        {
            // Captures go in a folder under the BepInEx root.
            var root = Paths.BepInExRootPath;
            var dir = Path.Combine(root, "TrinketsCaptures");
            Directory.CreateDirectory(dir);
            _shotFile = Path.Combine(dir, $"tk_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{tag}.png");
            _shot = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
            ScreenCapture.CaptureScreenshotIntoRenderTexture(_shot);
            // The capture lands at the end of this frame, so it is read back on the next.
            _readFrame = Time.frameCount + 1;
        }
        catch (Exception e)
        {
            Drop();
            ModLog.WarnOnce("capture", "Debug capture failed: " + e.GetType().Name + ": " + e.Message);
        }
    }

    public static void Finish()
    {
        if (_shot == null) return;
        if (Time.frameCount < _readFrame) return;     // the capture has to land first
        var prev = RenderTexture.active;
        Texture2D? tex = null;
        try
        {
            RenderTexture.active = _shot;
            // ReadPixels reads from RenderTexture.active, which is why it is switched to the
            // capture and put back afterwards.
            tex = new Texture2D(_shot.width, _shot.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, _shot.width, _shot.height), 0, 0);
            tex.Apply();
            File.WriteAllBytes(_shotFile, ImageConversion.EncodeToPNG(tex));
            ModLog.Info("Debug capture -> " + _shotFile + " (may be upside down on DirectX).");
        }
        catch (Exception e)
        {
            ModLog.WarnOnce("capture-save", "Debug capture failed to save: " + e.GetType().Name + ": " + e.Message);
        }
        finally
        {
            // Both the texture and the render texture are destroyed, saved or not, so each capture
            // frees what it allocated.
            RenderTexture.active = prev;
            if (tex != null) UnityEngine.Object.Destroy(tex);
            Drop();
        }
    }

    private static void Drop()
    {
        if (_shot != null) UnityEngine.Object.Destroy(_shot);
        _shot = null;
    }

    private static RenderTexture? _shot;
    private static int _readFrame;
    private static string _shotFile = "";
    private static float _shootAt = -1f;
    private static string _shootTag = "";
    private static bool _keyboardRead;
}

// Which part of the per-frame work is slow. The first few slow parts are logged as they
// happen; after that a summary of them is logged at most once a minute.
internal static class Timing
{
    private const double SlowMs = 2.0;           // part of a frame worth naming
    /// <summary>
    /// For each key: how many times it was slow, and its worst time in milliseconds.
    /// </summary>
    private static readonly Dictionary<string, (int n, double worst)> Slow = new();
    private static int _logged;
    private static float _nextSummary;

    public static long Begin() { return Stopwatch.GetTimestamp(); }

    public static void End(string key, long start, float now)
    {
        // Ticks to milliseconds: 20,000 ticks at a 10 MHz frequency is 2.0 ms.
        double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        if (ms < SlowMs) return;
        Slow.TryGetValue(key, out var cur);
        Slow[key] = (cur.n + 1, Math.Max(cur.worst, ms));
        // Only slow parts advance the count, so the first 12 slow parts of the session are logged
        // one by one. Later ones appear only in the summary.
        if (_logged++ < 12) ModLog.Info($"Slow frame part: {key} took {ms:0.0} ms.");
    }

    public static void Summary(float now)
    {
        if (now < _nextSummary) return;
        // The timer advances even when nothing was slow. Each summary clears the tally, so it
        // covers about the last minute.
        _nextSummary = now + 60f;
        if (Slow.Count == 0) return;
        var sb = new StringBuilder("Slow frame parts (over " + SlowMs + " ms) in the last minute:");
        foreach (var kv in Slow) sb.Append($" {kv.Key} {kv.Value.n}x (worst {kv.Value.worst:0.0} ms);");
        ModLog.Info(sb.ToString());
        Slow.Clear();
    }
}
