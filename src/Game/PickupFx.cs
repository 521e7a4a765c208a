/*
 * Clones one of the game's own stat pickup particle effects onto a wizard and recolours it to a
 * trinket's colour, with layers judged to be emblems given the trinket's glyph texture. Play finds
 * the wizard's effect player, picks a donor effect, instantiates it beside the donor, restyles it,
 * and records it in Lives; for timed-stat trinkets it also records the game's matching effect in
 * Mutes. Update must keep being called with the same clock Play received, to destroy clones after
 * MaxSeconds and hold the game's effect stopped until its mute ends. Recoloured materials are
 * cached in Materials and outlive Clear. Dump logs donor hierarchies and can save their textures
 * as PNG files.
 */
using System;
using System.Collections.Generic;
using SpellBrigadeTrinkets.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SpellBrigadeTrinkets.Game;

/// <summary>
/// The pickup effect for every trinket, with the game's tint.
/// </summary>
internal static class PickupFx
{
    /// <summary>How long the effect lasts.</summary>
    private const float MaxSeconds = 3.0f;

    /// <summary>How long the game's own effect of the same stat stays muted.</summary>
    private const float MuteSeconds = 1.5f;

    /// <summary>How far the emblem layer is raised.</summary>
    private const float IconLift = 0.6f;

    /// <summary>How much larger the emblem layer is drawn.</summary>
    private const float IconScale = 1.25f;

    /// <summary>
    /// Counts successful plays. It is used only to limit the info log to the first four.
    /// </summary>
    private static int _played;

    /// <summary>
    /// Lives holds spawned clones with their end times, and Mutes holds the game's effects to keep
    /// stopped. Only Update and Clear remove entries.
    /// </summary>
    private static readonly List<Live> Lives = new();
    private static readonly List<Mute> Mutes = new();
    /// <summary>
    /// Keyed by source material pointer, trinket kind and whether a glyph was applied (see
    /// MaterialFor).
    /// </summary>
    private static readonly Dictionary<string, Material> Materials = new();

    /// <summary>
    /// Names of colour properties tried on each copied material. They are turned into ids lazily,
    /// in _colorIds.
    /// </summary>
    private static readonly string[] ColorProps = { "_BaseColor", "_Color", "_MainColor", "_TintColor", "_Tint", "_EmissionColor", "_EmissiveColor", "_ColorTint" };
    private static readonly string[] TexProps = { "_BaseMap", "_MainTex" };

    /// <summary>
    /// Null until Restyle or MainTexture first fills them. MaterialFor dereferences them with '!',
    /// which is sound only because Restyle fills both before calling it.
    /// </summary>
    private static int[]? _colorIds;
    private static int[]? _texIds;

    /// <summary>Overrides the config when set.</summary>
    public static bool? Force;
    /// <summary>
    /// These diagnostics describe the most recent successful clone. Clear does not reset them.
    /// </summary>
    public static int LastLayers;
    public static int LastEmblems;

    /// <summary>Which donor the last effect was built from.</summary>
    public static string LastDonor = "";

    public static TrinketKind? LastKind;

    /// <summary>How many of our effects are still alive.</summary>
    public static int Alive
    {
        get
        {
            // Counts entries whose GameObject has not been destroyed, using Unity's overloaded
            // null check. Entries that are already destroyed stay listed until the next Update.
            int n = 0;
            foreach (Live l in Lives)
            {
                if (l.Go != null) n++;
            }
            return n;
        }
    }

    /// <summary>
    /// A null Force defers to the config entry.
    /// </summary>
    private static bool Enabled => Force ?? ModConfig.PickupFx.Value;

    /// <summary>
    /// Destroys live clones and forgets mutes. Any game effect that was being muted is not
    /// restarted, and the material cache is kept.
    /// </summary>
    public static void Clear()
    {
        foreach (Live l in Lives)
        {
            if (l.Go != null) Object.Destroy(l.Go);
        }
        Lives.Clear();
        Mutes.Clear();
    }

    /// <summary>Puts the tinted effect on a wizard. Every failure comes back as false.</summary>
    public static bool Play(ulong client, TrinketKind kind, float now)
    {
        if (!Enabled) return false;
        try
        {
            // A missing player gives a null info and so a null body, which returns false.
            PlayerInfo info = Players.Find(client);
            Transform? body = info?.Body;
            if (body == null) return false;

            PickupBuffEffectPlayer? p = Players.EffectPlayer(info!);
            if (p == null) return false;
            // The donor is chosen by the configured stat, not by the trinket (see DonorStat).
            ParticleSystem? donor = DonorEffect(p, DonorStat(kind));
            if (donor == null) return false;

            GameObject src = donor.gameObject;
            // The clone is parented under the donor's parent, so copying the local transform puts
            // it exactly where the donor sits.
            GameObject go = Object.Instantiate(src, src.transform.parent);
            go.name = "TrinketsPickupFx_" + kind;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;

            (int layers, int emblems) = Restyle(go, kind);
            LastLayers = layers;
            LastEmblems = emblems;
            LastDonor = donor.gameObject.name;
            LastKind = kind;

            ParticleSystem? fx = go.GetComponent<ParticleSystem>();
            if (fx != null) fx.Play(true);
            // A clone played at now = 10 is destroyed by the first Update at 13 or later.
            Lives.Add(new Live { Go = go, End = now + MaxSeconds });

            // A mute is registered only for TimedStat trinkets whose Stat names a StatType, so the
            // game's own effect does not show alongside the clone.
            ParticleSystem? mute = OwnEffectFor(p, kind);
            if (mute != null)
            {
                Mutes.Add(new Mute { Effect = mute, Until = now + MuteSeconds });
            }

            // The post-increment logs while _played was 0 to 3, which is the first four successful
            // plays.
            if (_played++ < 4) ModLog.Info($"Pickup effect: {Trinkets.Of(kind).Name} on wizard {client}, from the game's '{LastDonor}' ({layers} layers, {emblems} emblem layer(s) given the trinket glyph).");
            return true;
        }
        catch (Exception e)
        {
            // Errors share one throttle key, with a 30-second window.
            ModLog.ErrorThrottled("pickup-fx", e, now, 30f);
            return false;
        }
    }

    /// <summary>Removes finished effects and keeps the game's own effect quiet while muted.</summary>
    public static void Update(float now)
    {
        // Iterating backwards keeps RemoveAt from skipping the next entry.
        for (int i = Lives.Count - 1; i >= 0; i--)
        {
            Live l = Lives[i];
            // Clones destroyed elsewhere are dropped without waiting for their end time.
            if (l.Go == null) { Lives.RemoveAt(i); continue; }
            if (now < l.End) continue;
            Object.Destroy(l.Go);
            Lives.RemoveAt(i);
        }
        for (int i = Mutes.Count - 1; i >= 0; i--)
        {
            Mute m = Mutes[i];
            // Removal uses a strict '>' comparison. With a play at 10, Until is 11.5: the effect
            // is still stopped at 11.5 and released at 11.6.
            if (m.Effect == null || now > m.Until) { Mutes.RemoveAt(i); continue; }

            // Stopping with clear on every pass cuts off the game restarting its effect during the
            // mute window.
            if (m.Effect.isPlaying || m.Effect.particleCount > 0) m.Effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    private static StatType DonorStat(TrinketKind kind)
    {
        // The kind is ignored. The config value is parsed case-insensitively, and anything
        // unparsable falls back to MaxHealth.
        return Enum.TryParse(ModConfig.PickupFxDonor.Value, true, out StatType stat) ? stat : StatType.MaxHealth;
    }

    /// <summary>The game's effect for a stat, or the first usable one.</summary>
    public static ParticleSystem? DonorEffect(PickupBuffEffectPlayer p, StatType want)
    {
        // A null binding list gives no donor.
        Il2CppSystem.Collections.Generic.List<PickupBuffEffectPlayer.StatEffectBinding> list = p.statEffects;
        if (list is null) return null;
        ParticleSystem? first = null;
        for (int i = 0; i < list.Count; i++)
        {
            ParticleSystem? fx = list[i].Effect;
            // Objects named TrinketsQuietEffect are skipped here and in OwnEffectFor, so they are
            // never used as donors or muted.
            if (fx == null || fx.gameObject.name == "TrinketsQuietEffect") continue;
            if (list[i].StatType == want) return fx;
            // If no binding matches the wanted stat, the first usable effect is returned instead.
            first ??= fx;
        }
        return first;
    }

    private static ParticleSystem? OwnEffectFor(PickupBuffEffectPlayer p, TrinketKind kind)
    {
        TrinketDef def = Trinkets.Of(kind);
        if (def.Effect != TrinketEffect.TimedStat || !Enum.TryParse(def.Stat, out StatType stat)) return null;
        Il2CppSystem.Collections.Generic.List<PickupBuffEffectPlayer.StatEffectBinding> list = p.statEffects;
        for (int i = 0; i < list.Count; i++)
        {
            ParticleSystem? fx = list[i].Effect;
            // The first binding for the stat wins.
            if (list[i].StatType == stat && fx != null && fx.gameObject.name != "TrinketsQuietEffect") return fx;
        }
        return null;
    }

    private static (int Layers, int Emblems) Restyle(GameObject go, TrinketKind kind)
    {
        Color color = Art.ColorOf(kind);
        // Tries the fx_ sprite first and falls back to buff_. The glyph is null when neither
        // exists.
        Sprite? sprite = Art.Get("fx_" + Trinkets.Of(kind).Icon, 128f) ?? Art.Get("buff_" + Trinkets.Of(kind).Icon, 128f);
        Texture2D? glyph = sprite?.texture;
        _colorIds ??= Array.ConvertAll(ColorProps, Ids.Of);
        _texIds ??= Array.ConvertAll(TexProps, Ids.Of);

        int layers = 0;
        int emblems = 0;
        foreach (ParticleSystem layer in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            layers++;
            // Each layer is stopped and cleared, and set to non-looping with playOnAwake off, so
            // the clone plays once and only when Play starts it.
            layer.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = layer.main;
            main.loop = false;
            main.playOnAwake = false;

            ParticleSystemRenderer? r = layer.GetComponent<ParticleSystemRenderer>();
            // A layer without a renderer is never an emblem.
            bool emblem = r != null && IsEmblem(layer, r);
            if (emblem && glyph != null)
            {
                emblems++;
                // Tints the emblem with the trinket colour, scaled by the donor's HDR intensity
                // capped at 1.1. A start colour peaking at 2.0 gives a factor of 1.1, and one
                // peaking at 0.8 gives 1.
                main.startColor = new ParticleSystem.MinMaxGradient(color * Mathf.Min(1.1f, Intensity(main.startColor.color)));
                ParticleSystem.TextureSheetAnimationModule sheet = layer.textureSheetAnimation;
                // With the sheet on, particles would sample tiles of the glyph rather than the
                // whole texture.
                if (sheet.enabled) sheet.enabled = false;
                // The emblem is lifted 0.6 on local y and its start size multiplied by 1.25.
                layer.transform.localPosition += new Vector3(0f, IconLift, 0f);
                main.startSizeMultiplier *= IconScale;
            }
            else
            {
                main.startColor = Map(main.startColor, color);
            }

            ParticleSystem.ColorOverLifetimeModule col = layer.colorOverLifetime;
            // Emblem layers are mapped to white, which has no saturation and so gives greys of the
            // same value, leaving the tint to the start colour. Other layers take the trinket hue.
            // An emblem without a glyph still gets this greying.
            if (col.enabled) col.color = emblem ? Desaturate(col.color) : Map(col.color, color);

            ParticleSystem.TrailModule trails = layer.trails;
            if (trails.enabled) trails.colorOverLifetime = Map(trails.colorOverLifetime, color);

            if (r != null)
            {
                Material? mat = r.sharedMaterial;
                // Only emblem layers with a glyph receive the glyph texture. Trail materials are
                // always hue-mapped.
                if (mat != null) r.sharedMaterial = MaterialFor(mat, kind, color, emblem ? glyph : null);
                Material? trail = r.trailMaterial;
                if (trail != null) r.trailMaterial = MaterialFor(trail, kind, color, null);
            }
        }
        foreach (Light light in go.GetComponentsInChildren<Light>(true))
        {
            light.color = Map(light.color, color);
        }
        return (layers, emblems);
    }

    private static bool IsEmblem(ParticleSystem ps, ParticleSystemRenderer r)
    {
        // A layer is an emblem when its object name or its main texture name contains "icon",
        // ignoring case.
        if (ps.gameObject.name.ToLowerInvariant().Contains("icon")) return true;
        Texture? tex = MainTexture(r.sharedMaterial);
        return tex != null && tex.name.ToLowerInvariant().Contains("icon");
    }

    /// <summary>
    /// Sums the constant counts of all bursts, truncated to int, and returns -1 if reading them
    /// throws. Only Dump uses it.
    /// </summary>
    private static int BurstTotal(ParticleSystem ps)
    {
        ParticleSystem.EmissionModule emission = ps.emission;
        int total = 0;
        try
        {
            for (int i = 0; i < emission.burstCount; i++)
            {
                total += (int)emission.GetBurst(i).count.constant;
            }
        }
        catch
        {
            return -1;
        }
        return total;
    }

    private static Texture? MainTexture(Material? m)
    {
        if (m == null) return null;
        _texIds ??= Array.ConvertAll(TexProps, Ids.Of);
        foreach (int id in _texIds)
        {
            // Returns the texture from the first of _BaseMap or _MainTex that exists and is set.
            if (m.HasProperty(id) && m.GetTexture(id) != null) return m.GetTexture(id);
        }
        return null;
    }

    private static Material MaterialFor(Material src, TrinketKind kind, Color target, Texture? glyph)
    {
        // The glyph itself is not part of the key, so a kind reuses one emblem material for every
        // glyph.
        string key = $"{src.Pointer}:{kind}:{(glyph != null ? 1 : 0)}";
        // A cached material that has since been destroyed fails the null check and is rebuilt.
        if (Materials.TryGetValue(key, out Material? cached) && cached != null) return cached;

        var m = new Material(src) { name = src.name + "_Trinkets" + kind };
        foreach (int id in _colorIds!)
        {
            if (m.HasProperty(id))
            {
                // Glyph materials get white scaled by the property's HDR intensity, so the glyph
                // keeps its own colours. Other materials are hue-mapped.
                m.SetColor(id, glyph != null ? Color.white * Intensity(m.GetColor(id)) : Map(m.GetColor(id), target));
            }
        }
        if (glyph != null)
        {
            foreach (int id in _texIds!)
            {
                if (m.HasProperty(id)) m.SetTexture(id, glyph);
            }
        }
        // Keeps cached materials from being unloaded as unused assets while they sit only in the
        // dictionary.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Materials[key] = m;
        return m;
    }

    private static float Intensity(Color c)
    {
        // Returns the largest channel, but never less than 1. For example (2, 1, 0.5) gives 2,
        // while (0.4, 0.2, 0.1) gives 1, so LDR colours are left unscaled.
        return Mathf.Max(1f, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
    }

    /// <summary>Gives a colour the target's hue, keeping its brightness, HDR intensity and alpha.</summary>
    public static Color Map(Color c, Color target)
    {
        float intensity = Intensity(c);
        // Dividing by the intensity brings HDR colours into 0 to 1 before the HSV conversion. The
        // source hue is discarded.
        Color.RGBToHSV(new Color(c.r / intensity, c.g / intensity, c.b / intensity), out _, out float s, out float v);
        Color.RGBToHSV(target, out float h, out float ts, out _);
        // Faint sources keep some of the target's saturation. A source with s = 0.06 gives clamp
        // 0.2, raised to 0.35, so sat = 0.35·ts. Any s ≥ 0.3 gives the full ts.
        float sat = ts * Mathf.Max(0.35f, Mathf.Clamp01(s / 0.3f));
        Color result = Color.HSVToRGB(h, sat, v) * intensity;
        // Multiplying by the intensity also scaled alpha, so the original alpha is restored here.
        result.a = c.a;
        return result;
    }

    private static Gradient Map(Gradient src, Color target)
    {
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<GradientColorKey> keys = src.colorKeys;
        var mapped = new GradientColorKey[keys.Length];
        for (int i = 0; i < keys.Length; i++)
        {
            // Only colour keys are recoloured, and their times are kept. Alpha keys and the blend
            // mode are copied unchanged.
            mapped[i] = new GradientColorKey(Map(keys[i].color, target), keys[i].time);
        }
        var g = new Gradient { mode = src.mode };
        g.SetKeys(mapped, src.alphaKeys);
        return g;
    }

    private static ParticleSystem.MinMaxGradient Desaturate(ParticleSystem.MinMaxGradient src)
    {
        return Map(src, Color.white);
    }

    private static ParticleSystem.MinMaxGradient Map(ParticleSystem.MinMaxGradient src, Color target)
    {
        ParticleSystemGradientMode mode = src.mode;
        // This constructor leaves the mode as Color, so the original mode is set back at the end.
        // Unknown modes return the source untouched.
        var result = new ParticleSystem.MinMaxGradient(Map(src.color, target));
        switch (mode)
        {
            case ParticleSystemGradientMode.Color:
                break;
            case ParticleSystemGradientMode.TwoColors:
                result.colorMin = Map(src.colorMin, target);
                result.colorMax = Map(src.colorMax, target);
                break;
            case ParticleSystemGradientMode.Gradient:
            case ParticleSystemGradientMode.RandomColor:
                // Gradient and RandomColor both store their colours in the single gradient field.
                if (src.gradient is not null) result.gradient = Map(src.gradient, target);
                break;
            case ParticleSystemGradientMode.TwoGradients:
                if (src.gradientMin is not null) result.gradientMin = Map(src.gradientMin, target);
                if (src.gradientMax is not null) result.gradientMax = Map(src.gradientMax, target);
                break;
            default:
                return src;
        }
        result.mode = mode;
        return result;
    }

    /// <summary>Prints a donor's hierarchy, materials and textures, for building new trinkets from.</summary>
    public static void Dump(PickupBuffEffectPlayer p, string? dir)
    {
        Il2CppSystem.Collections.Generic.List<PickupBuffEffectPlayer.StatEffectBinding> list = p.statEffects;
        // Deduplicates by native pointer, so an effect bound to several stats is dumped once,
        // under the first stat.
        var seen = new HashSet<IntPtr>();
        for (int b = 0; b < list.Count; b++)
        {
            ParticleSystem? ps = list[b].Effect;
            if (ps == null || !seen.Add(ps.Pointer)) continue;

            var sb = new System.Text.StringBuilder();
            sb.Append($"Buff effect for {list[b].StatType}: '{ps.gameObject.name}' at local {ps.transform.localPosition}, scale {ps.transform.localScale}");
            foreach (ParticleSystem layer in ps.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = layer.main;
                ParticleSystemRenderer? r = layer.GetComponent<ParticleSystemRenderer>();
                Material? mat = r ? r.sharedMaterial : null;
                Texture? tex = MainTexture(mat);
                ParticleSystem.TextureSheetAnimationModule sheet = layer.textureSheetAnimation;
                sb.Append($"\n  - {Path(layer.transform, ps.transform)}: loop {m.loop}, dur {m.duration:0.##}, life {m.startLifetime.constant:0.##}/{m.startLifetime.constantMax:0.##}, size {m.startSize.constant:0.##}/{m.startSize.constantMax:0.##}, max {m.maxParticles}, bursts {BurstTotal(layer)}, rate {layer.emission.rateOverTime.constant:0.#}, space {m.simulationSpace}, colour {m.startColor.color} ({m.startColor.mode}), col/life {layer.colorOverLifetime.enabled}, size/life {layer.sizeOverLifetime.enabled}, sheet {(sheet.enabled ? $"{sheet.numTilesX}x{sheet.numTilesY}" : "off")}");
                if (r) sb.Append($"; render {r!.renderMode}, mat '{mat?.name}', shader '{mat?.shader?.name}', tex '{tex?.name}' {(tex != null ? $"{tex!.width}x{tex.height}" : "")}, mesh '{(r!.renderMode == ParticleSystemRenderMode.Mesh && r.mesh != null ? r.mesh!.name : "")}', emblem guess {IsEmblem(layer, r!)}");
                // Textures are saved only when a directory is given. File names combine the stat
                // with the texture name, made file-safe.
                if (tex != null && dir != null) SaveTexture(tex!, System.IO.Path.Combine(dir, $"fx_{list[b].StatType}_{Safe(tex!.name)}.png"));
            }
            ModLog.Info(sb.ToString());
        }
    }

    private static string Path(Transform t, Transform root)
    {
        var parts = new List<string>();
        // Walks up from the layer through the root itself and stops at the root's parent. The
        // result is a slash-joined path that starts with the root's name.
        for (Transform? cur = t; cur != null && cur != root.parent; cur = cur.parent) parts.Insert(0, cur.name);
        return string.Join("/", parts);
    }

    private static string Safe(string s)
    {
        foreach (char c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }

    private static void SaveTexture(Texture tex, string file)
    {
        // An existing file is kept, so repeated dumps write nothing new.
        if (System.IO.File.Exists(file)) return;
        RenderTexture old = RenderTexture.active;
        RenderTexture? rt = null;
        Texture2D? copy = null;
        try
        {
            // Each side is capped at 1024. Blit scales the source into the temporary target, which
            // also works for textures the CPU cannot read.
            int w = Mathf.Min(tex.width, 1024);
            int h = Mathf.Min(tex.height, 1024);
            rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(tex, rt);
            // ReadPixels reads from the active render target, so the target must be made active
            // before the read.
            RenderTexture.active = rt;
            copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            copy.Apply();
            System.IO.File.WriteAllBytes(file, ImageConversion.EncodeToPNG(copy));
        }
        catch (Exception e) { ModLog.WarnOnce("fx-tex-" + tex.name, $"Could not save texture '{tex.name}': {e.GetBaseException().Message}"); }
        finally
        {
            // The previous active target is restored before the temporary texture is released,
            // and both go whether or not the file was written.
            RenderTexture.active = old;
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
            if (copy != null) Object.Destroy(copy);
        }
    }

    /// <summary>
    /// One spawned clone and the time at which Update destroys it.
    /// </summary>
    private sealed class Live
    {
        public GameObject? Go;
        public float End;
    }

    /// <summary>
    /// One game effect and the time until which Update keeps it stopped.
    /// </summary>
    private sealed class Mute
    {
        public ParticleSystem? Effect;
        public float Until;
    }
}
