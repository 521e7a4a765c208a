using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SpellBrigadeTrinkets.Game;

/// <summary>
/// Finds empty space in the lower part of the screen, next to the game's health bar, for the
/// trinkets row.
///
/// The row goes beside the bar's right tip; when that is taken, just above one end of the bar;
/// failing that, further up above it.
///
/// We ask Unity for the box the health bar actually occupies on screen, and for the boxes of every
/// other visible piece of UI art in the lower half of the screen, and keep the row clear of them.
/// </summary>
internal static class HudPlacer
{
    private struct Box
    {
        public Rect R;
        public string Name;
    }

    private static readonly List<Box> Boxes = new();

    private static readonly List<Graphic> _graphics = new();
    private static readonly List<Graphic> _candidates = new();
    private static bool _rescan = true;
    private static string _barName = "";
    private const float ScanSeconds = 1f;
    private static int _scanW, _scanH;

    /// <summary>Makes the next scan look at every piece of UI afresh.</summary>
    public static void Rescan() => _rescan = true;

    /// <summary>The game's health bar on screen, or null when it cannot be measured.</summary>
    public static Rect? Bar => _bar;
    private static Rect? _bar;
    private static string _lastSpot = "";
    /// <summary>
    /// This buffer is shared by every ScreenBox call and refilled each time, so callers must read
    /// it before the next call.
    /// </summary>
    private static readonly Il2CppStructArray<Vector3> Corners = new(4);
    private static float _nextScan;
    private static bool _loggedLayout;

    // A handle on the game's health bar, looked up again only when it goes away.
    private static PlayerHealthDisplay _health;
    private static float _nextHealthLookup;
    private static int _healthTries;

    /// <summary>The box, in screen pixels, the row was last placed in.</summary>
    public static Rect? LastRow { get; private set; }

    /// <summary>
    /// The right edge the row sat beside when it was last placed beside the bar's tip: the bar's
    /// own, or that of the last HUD piece it had to move past.
    /// </summary>
    public static float TipEdge { get; private set; }

    /// <summary>
    /// The first thing already on screen that <paramref name="r"/> would land on, in the same
    /// terms <see cref="Place"/> dodges around, or null when it fits.
    /// </summary>
    public static (string Name, Rect Rect)? Overlapping(Rect r)
    {
        // This returns the first box in scan order, not a union like FirstHit.
        foreach (var b in Boxes)
            if (b.R.Overlaps(r)) return (b.Name, b.R);
        return null;
    }

    /// <summary>
    /// The game's <see cref="PlayerHealthDisplay"/> on screen, or null when it cannot be measured.
    ///
    /// The box is the union of the display's bar and of its left and right corner pieces where
    /// those are shown; when none of them can be measured, the display's own box is used.
    /// </summary>
    private static Rect? HealthBar(float now)
    {
        try
        {
            if (_health != null && _health.WasCollected) _health = null;
            // A display that is still alive but hidden yields null without a new lookup.
            if (_health != null && !_health.isActiveAndEnabled) return null;

            if (_health == null)
            {
                // Looked up with a growing pause, at most 30 seconds, while none is found;
                // the first active one wins.
                if (now < _nextHealthLookup) return null;
                // The tries counter starts at 0, so the pauses run 1, 2, 4, 8, 16 seconds and then
                // stay at 30 (32 is capped). Finding a display resets the counter.
                _nextHealthLookup = now + Mathf.Min(30f, Mathf.Pow(2f, _healthTries++));
                foreach (var o in Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<PlayerHealthDisplay>()))
                {
                    var d = o?.TryCast<PlayerHealthDisplay>();
                    if (d != null && d.isActiveAndEnabled) { _health = d; break; }
                }

                if (_health == null) return null;
                _healthTries = 0;
            }

            Rect? r = null;
            Add(ref r, _health.bar != null ? _health.bar.GetComponent<RectTransform>() : null);
            if (_health.leftCorner != null && _health.leftCorner.activeInHierarchy)
                Add(ref r, _health.leftCorner.GetComponent<RectTransform>());
            if (_health.rightCorner != null && _health.rightCorner.activeInHierarchy)
                Add(ref r, _health.rightCorner.GetComponent<RectTransform>());
            // The display's own box is used only when neither the bar nor a corner piece could be
            // measured.
            if (r == null) Add(ref r, _health.GetComponent<RectTransform>());
            return r;
        }
        catch (Exception e)
        {
            // After a failure, the next lookup waits 10 seconds; the tries counter is left as it
            // was.
            _health = null;
            _nextHealthLookup = now + 10f;
            ModLog.WarnOnce("health-bar", "The game's health bar could not be measured (" + e.Message + "); guessing its place instead.");
            return null;
        }
    }

    /// <summary>Grow a box to include another, skipping anything that has no box on screen.</summary>
    private static void Add(ref Rect? r, RectTransform rt)
    {
        if (rt == null) return;
        var b = ScreenBox(rt);
        if (b == null) return;
        r = r == null
            ? b
            : Rect.MinMaxRect(Mathf.Min(r.Value.xMin, b.Value.xMin), Mathf.Min(r.Value.yMin, b.Value.yMin),
                              Mathf.Max(r.Value.xMax, b.Value.xMax), Mathf.Max(r.Value.yMax, b.Value.yMax));
    }

    /// <summary>
    /// <paramref name="rt"/>'s box on screen, in pixels (y up, origin bottom-left), or null when it
    /// has no canvas, sits on a world-space canvas, or is less than a pixel wide or tall. For a
    /// canvas rendered to a camera, each corner is pushed through that camera.
    /// </summary>
    private static Rect? ScreenBox(RectTransform rt)
    {
        // Nearest canvas in the ancestor chain.
        Canvas own = null;
        for (Transform t = rt.transform; t != null && own == null; t = t.parent)
            own = t.GetComponent<Canvas>();
        if (own == null) return null;
        var c = own.rootCanvas;
        if (c.renderMode == RenderMode.WorldSpace) return null;
        // An Overlay canvas gets a null camera here; ToScreen then takes the world x and y as
        // pixels.
        var cam = c.renderMode == RenderMode.ScreenSpaceCamera ? c.worldCamera : null;
        rt.GetWorldCorners(Corners); // bottom-left, top-left, top-right, bottom-right
        // Starting from the extremes lets the first corner set all four bounds.
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        for (int i = 0; i < 4; i++)
        {
            var p = ToScreen(Corners[i], cam);
            x0 = Mathf.Min(x0, p.x); x1 = Mathf.Max(x1, p.x);
            y0 = Mathf.Min(y0, p.y); y1 = Mathf.Max(y1, p.y);
        }
        // A box under one pixel wide or tall counts as having no box on screen, so Add skips it.
        return x1 - x0 < 1f || y1 - y0 < 1f ? null : Rect.MinMaxRect(x0, y0, x1, y1);
    }

    /// <summary>Whether this piece is visible enough to count as something in the way.</summary>
    private static bool Visible(Graphic g)
    {
        if (g.color.a < 0.1f) return false;
        var cr = g.canvasRenderer;
        if (cr != null && cr.cull) return false;
        // Where a CanvasGroup sits on a parent, the piece's own alpha is not what is drawn.
        float a = 1f;
        for (Transform t = g.transform; t != null; t = t.parent)
        {
            var cg = t.GetComponent<CanvasGroup>();
            if (cg == null || !cg.enabled) continue;
            a *= cg.alpha;
            // A group that ignores its parents ends the climb, as does an alpha already under 0.1.
            if (cg.ignoreParentGroups || a < 0.1f) break;
        }
        return a >= 0.1f;
    }

    /// <summary>
    /// Find the UI art already on screen and where it is drawn, at most once every
    /// <see cref="ScanSeconds"/>. Every graphic in the scene is looked at when asked to by
    /// <see cref="Rescan"/> or when the screen size changes; in between, only the pieces that
    /// lay in the lower half of the screen last time are measured again.
    /// </summary>
    public static void Scan(float now, nint ownCanvas)
    {
        if (now < _nextScan) return;
        // The next scan time is set first, so the catch below can push it further out to 10
        // seconds.
        _nextScan = now + ScanSeconds;
        Boxes.Clear();
        float sw = Screen.width, sh = Screen.height;
        try
        {
            _bar = HealthBar(now);
            _barName = _bar.HasValue ? nameof(PlayerHealthDisplay) : "";
            // A full scan runs on request or when the screen size differs from the last full
            // scan's.
            bool full = _rescan || Screen.width != _scanW || Screen.height != _scanH;
            long tr = Timing.Begin();
            if (full)
            {
                _rescan = false;
                _scanW = Screen.width; _scanH = Screen.height;
                _graphics.Clear();
                foreach (var g in Object.FindObjectsOfType<Graphic>())
                    if (g != null) _graphics.Add(g);
            }
            var set = full ? _graphics : _candidates;
            if (full) _candidates.Clear();
            int itemFails = 0;
            foreach (var g in set)
            {
                try
                {
                    if (g == null || g.WasCollected || !g.isActiveAndEnabled) continue;
                    var c = g.canvas;
                    if (c == null) continue;
                    var rc = c.rootCanvas;
                    // The row's own canvas is skipped so the row never dodges itself.
                    if (rc == null || rc.Pointer == ownCanvas || !rc.isActiveAndEnabled) continue;
                    if (rc.renderMode == RenderMode.WorldSpace) continue;

                    var bb = ScreenBox(g.rectTransform);
                    if (bb == null) continue;
                    var r = bb.Value;
                    if (r.width < 4 || r.height < 4) continue;
                    if (r.xMax < 0 || r.yMax < 0 || r.xMin > sw || r.yMin > sh) continue;
                    // Only the lower half of the screen matters.
                    if (r.yMin > sh * 0.5f) continue;
                    // On a 1920x1080 screen, anything wider than 768 or taller than 432 pixels is
                    // never counted as in the way.
                    if (r.width > sw * 0.4f || r.height > sh * 0.4f) continue;
                    // Before the visibility check: a piece that is see-through now may show later.
                    if (full) _candidates.Add(g);
                    if (!Visible(g)) continue;
                    Boxes.Add(new Box { R = r, Name = g.gameObject.name });
                }
                catch (Exception ex) { if (itemFails++ == 0) ModLog.WarnOnce("hud-scan-item", $"One HUD piece could not be measured ({ex.GetType().Name}: {ex.Message}); skipped."); }
            }
            // The full list is dropped after use, so only the candidates stay referenced between
            // scans.
            if (full) _graphics.Clear();
            Timing.End(full ? "hud/full-scan" : "hud/re-measure", tr, now);
        }
        catch (Exception e)
        {
            // Give the whole scan a long rest, not just this frame.
            _nextScan = now + 10f;
            ModLog.ErrorThrottled("hud-scan", e, now, 60f);
        }
    }

    /// <remarks>
    /// A canvas with no camera (Overlay) has its world points in screen pixels already.
    /// </remarks>
    private static Vector2 ToScreen(Vector3 world, Camera cam)
    {
        return cam == null ? new Vector2(world.x, world.y) : RectTransformUtility.WorldToScreenPoint(cam, world);
    }

    /// <summary>
    /// The box the row goes in (width <paramref name="rowW"/>, height <paramref name="rowH"/>):
    /// beside the health bar's right tip when it is clear, else just above one end of the bar,
    /// else further up above it. Only UI art counts as something in the way.
    /// </summary>
    public static Vector2 Place(float rowW, float rowH, float px)
    {
        float sw = Screen.width, sh = Screen.height;
        const float gap = 18f; // design px
        float g = gap * px;

        // When no bar is found, this guesses one 1100 design px wide, centred, and 30 tall. With
        // px 1 on a 1920-wide screen it spans x 410 to 1510.
        Rect bar = _bar ?? new Rect(sw / 2f - 550f * px, ModConfig.HudBottom.Value * px, 1100f * px, 30f * px);

        // The "Left" setting skips the spot beside the right tip and prefers the bar's left end.
        if (!string.Equals(ModConfig.HudSide.Value, "Left", StringComparison.OrdinalIgnoreCase))
        {
            // Level with the bar's middle, but no lower than just below its bottom edge.
            float centreY = bar.center.y - rowH / 2f;
            // For example, a bar at y 40 to 70 with a 48-pixel row gives centreY 31, so the row
            // sits at 36.
            float rowY = Mathf.Max(bar.yMin - 4f * px, centreY);
            float x = bar.xMax + g;
            float tipRight = bar.xMax;
            // This tries at most 40 spots, and only while the row ends at least 4 pixels inside
            // the right screen edge.
            for (int i = 0; i < 40 && x + rowW <= sw - 4f * px; i++)
            {
                var r = new Rect(x, rowY, rowW, rowH);
                var hit = FirstHit(r);
                if (hit == null)
                {
                    TipEdge = tipRight;
                    return Report(r, i == 0 ? "beside the bar's right tip" : "beside the bar's right tip, past other HUD art");
                }
                // The edge the row ends up beside is the union's right edge, reported later as
                // TipEdge.
                tipRight = hit.Value.xMax;
                x = hit.Value.xMax + g;
            }
        }

        for (int pass = 0; pass < 2; pass++)
        {
            // Pass 0 tries the preferred end and pass 1 the other end.
            bool tipSide = pass == 0 ? !string.Equals(ModConfig.HudSide.Value, "Left", StringComparison.OrdinalIgnoreCase) : string.Equals(ModConfig.HudSide.Value, "Left", StringComparison.OrdinalIgnoreCase);
            // Half a gap above the bar, at the preferred end first, moving inwards past anything in the way.
            float y = bar.yMax + g * 0.5f;
            float x = tipSide ? bar.xMax - rowW : bar.xMin;
            for (int i = 0; i < 40; i++)
            {
                if (x < 4f * px || x + rowW > sw - 4f * px) break;
                var r = new Rect(x, y, rowW, rowH);
                var hit = FirstHit(r);
                if (hit == null) return Report(r, tipSide ? "above the bar, right end" : "above the bar, left end");
                // On the right end the row's right side lands a gap left of the hit's left edge; on
                // the left end the next try starts a gap right of the hit's right edge.
                x = tipSide ? hit.Value.xMin - g - rowW : hit.Value.xMax + g;
            }
        }

        // Further up above the bar, climbing past anything in the way, up to 60% of the screen.
        float ax = !string.Equals(ModConfig.HudSide.Value, "Left", StringComparison.OrdinalIgnoreCase) ? bar.xMax - rowW : bar.xMin;
        float ay = bar.yMax + g;
        for (int i = 0; i < 40; i++)
        {
            var r = new Rect(ax, ay, rowW, rowH);
            var hit = FirstHit(r);
            // Above 60% of the screen height the row is returned even while it still overlaps
            // something, so it never climbs without end. With a 1080-pixel screen that limit is
            // 648.
            if (hit == null || ay + rowH > sh * 0.6f) return Report(r, "above the bar");
            ay = hit.Value.yMax + g;
        }
        // After 40 climbs, the row falls back to the first spot a gap above the bar, whatever is
        // there.
        return Report(new Rect(ax, bar.yMax + g, rowW, rowH), "above the bar (crowded)");
    }

    /// <summary>The union of every box that would stop <paramref name="want"/> going there, if any.</summary>
    private static Rect? FirstHit(Rect want)
    {
        // This is the union of every overlapping box, not just the first one. Stepping past its
        // edge clears all current hits at once.
        Rect? first = null;
        foreach (var b in Boxes)
            if (b.R.Overlaps(want))
                first = first == null
                    ? b.R
                    : Rect.MinMaxRect(Mathf.Min(first.Value.xMin, b.R.xMin), Mathf.Min(first.Value.yMin, b.R.yMin),
                        Mathf.Max(first.Value.xMax, b.R.xMax), Mathf.Max(first.Value.yMax, b.R.yMax));
        return first;
    }

    private static Vector2 Report(Rect at, string where)
    {
        LastRow = at;
        // The suffix makes a change in whether the bar is found count as a new spot.
        string spot = where + (!_bar.HasValue ? " (bar not found, fallback)" : "");
        // A line is logged only when the spot description changes; a move within the same spot is
        // not logged.
        if (spot != _lastSpot)
        {
            _lastSpot = spot;
            ModLog.Info(FormattableString.Invariant($"Buff icons placed {spot} at x {at.xMin:0}-{at.xMax:0}, y {at.yMin:0}-{at.yMax:0} (screen {Screen.width}x{Screen.height}, bar '{_barName}' {Fmt(_bar)})."));
        }
        // One dump of what was on screen, the first time the row is placed.
        if (!_loggedLayout)
        {
            _loggedLayout = true;
            LogLayout();
        }
        // This returns the centre, not a corner, of the placed box.
        return at.center;
    }

    /// <summary>The visible HUD art in the lower 40% of the screen.</summary>
    private static void LogLayout()
    {
        var sb = new StringBuilder("HUD art in the lower 40% of the screen:");
        int n = 0;
        foreach (var b in Boxes)
        {
            // Boxes already holds only the lower half; this narrows it to 40% and caps the list at
            // 80 entries.
            if (b.R.yMin > Screen.height * 0.4f) continue;
            if (++n > 80) break;
            sb.Append("\n    ").Append(b.Name).Append(' ').Append(Fmt(b.R));
        }
        ModLog.Info(sb.ToString());
    }

    private static string Fmt(Rect? r) => r == null
        ? "none"
        : string.Format(CultureInfo.InvariantCulture, "[x {0:0}-{1:0}, y {2:0}-{3:0}]", r.Value.xMin, r.Value.xMax, r.Value.yMin, r.Value.yMax);
}
