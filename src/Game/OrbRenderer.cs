using System;
using System.Collections.Generic;
using SpellBrigadeTrinkets.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace SpellBrigadeTrinkets.Game
{
    /// <summary>
    /// Draws every orb on the ground: a warm glow, the real item model spinning in world space when one is set up,
    /// or its painted icon when not, with a soft shadow and a spinning glow ring beneath it.
    /// When an orb is collected, a coloured flash bursts out at the pickup spot.
    /// </summary>
    internal static class OrbRenderer
    {
        private const float AppearSeconds = 0.6f;
        private const float FlashSeconds = 0.45f;
        private const float BlinkSeconds = 5f;

        private static GameObject _root;

        private const float ModelSize = 1.35f;

        /// <summary>Visible orbs right now, and how many of them are the rendered model (the rest are the plain drawing).</summary>
        public static (int Shown, int Models) Census()
        {
            int shown = 0, models = 0;
            foreach (View v in Views.Values)
            {
                if (v.Root == null || !v.Root.activeSelf) continue;
                shown++;
                if (v.Model != null) models++;
            }
            return (shown, models);
        }
        private static readonly Dictionary<int, View> Views = new Dictionary<int, View>();
        private static readonly List<int> Unused = new List<int>();
        private static readonly List<Flash> Flashes = new List<Flash>();
        private static readonly int ColorId = Ids.Of("_Color");

        /// <summary>Tear every orb object down, so nothing carries over.</summary>
        public static void Clear()
        {
            foreach (View v in Views.Values)
            {
                DropModel(v);
                if (v.Root != null) UnityEngine.Object.Destroy(v.Root);
                if (v.Shadow != null) UnityEngine.Object.Destroy(v.Shadow.gameObject);
                if (v.GroundRing != null) UnityEngine.Object.Destroy(v.GroundRing.gameObject);
            }
            Views.Clear();
            foreach (Flash f in Flashes)
            {
                if (f.Renderer != null) UnityEngine.Object.Destroy(f.Renderer.gameObject);
                if (f.Ring != null) UnityEngine.Object.Destroy(f.Ring.gameObject);
            }
            Flashes.Clear();
        }

        /// <summary>Fire a colour burst at an orb that was just collected (looked up by its host id before the removal).</summary>
        public static void Burst(int id, TrinketKind kind)
        {
            // Burst only works while the view still exists. It must run before the pass that
            // removes views whose orb has left ClientView.Orbs.
            if (!Views.TryGetValue(id, out View v) || v.Root == null) return;
            // The ground height is captured now because the view may be destroyed before the flash
            // finishes. It falls back to the orb's own height if Ground has not yet made a shadow.
            float groundY = v.Shadow != null ? v.Shadow.transform.position.y : v.Root.transform.position.y;
            // Start uses Time.unscaledTime, while RenderFlashes measures against `now`. The two
            // must be on the same clock for the 0.45 s burst to time correctly.
            Flashes.Add(new Flash
            {
                Position = v.Root.transform.position,
                Color = Art.ColorOf(kind),
                Start = Time.unscaledTime,
                GroundY = groundY,
            });
        }

        /// <summary>Place, orient and fade every orb; then finish any collection bursts.</summary>
        public static void Render(float now)
        {
            if (!EnsureRoot()) return;

            Camera cam = Camera.main;
            // The size settings work as a ratio of the pickup size to the model size.
            float model = PickupScale.Size / ModelSize;
            float size = ModConfig.OrbSize.Value * model;
            // The height ratio is floored at 0.5, so tiny pickups still hover at least half the
            // configured height.
            float height = ModConfig.OrbHeight.Value * Mathf.Max(model, 0.5f);
            float lifetime = ModConfig.OrbLifetime.Value;

            foreach (var kv in ClientView.Orbs)
            {
                ShownOrb orb = kv.Value;
                try
                {
                    // Each orb is handled on its own, so one failing orb doesn't stop the rest.
                    if (!Views.TryGetValue(kv.Key, out View v) || v.Root == null)
                    {
                        long t0 = Timing.Begin();
                        v = Create(kv.Key);
                        Views[kv.Key] = v;
                        Timing.End("orbs/create", t0, now);
                    }
                    // Kind starts at -1, so the first pass always loads art. After that, art and
                    // model reload only when the kind changes.
                    if (v.Kind != orb.Info.Kind)
                    {
                        v.Kind = orb.Info.Kind;
                        Models.Model model3d = Models.Get(orb.Info.Kind);
                        // The buff_ painting is only looked up when there is no model. If it is
                        // missing too, the plain icon is stamped on the ball.
                        Sprite painted = model3d == null ? Art.Get("buff_" + Trinkets.Of(orb.Info.Kind).Icon, 128) : null;
                        v.Art = painted != null;
                        v.Icon.sprite = painted ?? Art.Get(Trinkets.Of(orb.Info.Kind).Icon, 128);
                        long t0 = Timing.Begin();
                        SetModel(v, model3d);
                        Timing.End("orbs/model", t0, now);
                    }

                    Color color = Art.ColorOf(orb.Info.Kind);
                    float appear = Mathf.Clamp01((now - orb.Since) / AppearSeconds);
                    // Pop-in with overshoot: at appear 0.5 the scale is 0.707 × 1.35 ≈ 0.95, it
                    // peaks near 1.15 around appear 0.75, and it lands exactly on 1 at appear 1
                    // because sin(π) is 0.
                    float scale = appear < 1f ? Mathf.Sin(appear * Mathf.PI * 0.5f) * (1f + 0.35f * Mathf.Sin(appear * Mathf.PI)) : 1f;
                    // The fade runs on scaled game time, unlike the pop-in, which runs on `now`.
                    float life = TrinketRules.OrbAlpha(Time.time - orb.BornGameTime, lifetime, BlinkSeconds);

                    // A per-id phase keeps neighbouring orbs from bobbing and spinning in step.
                    float phase = orb.Info.Id * 1.7f;
                    // The bob amplitude is 0.15 × size. Ground divides by the same 0.15 × size to
                    // get its hover fraction, so change both together.
                    float bob = Mathf.Sin(now * 2.2f + phase) * 0.15f * size;
                    float breathe = 1f + Mathf.Sin(now * 3.1f + phase) * 0.06f;

                    Vector3 groundPos = new Vector3(orb.Info.X, orb.Info.Y, orb.Info.Z);

                    Transform t = v.Root.transform;
                    t.position = new Vector3(orb.Info.X, orb.Info.Y + height + bob, orb.Info.Z);
                    // The scale is floored at 0.01 because appear 0 gives a scale of exactly 0.
                    t.localScale = Vector3.one * (size * Mathf.Max(0.01f, scale));
                    if (cam != null) v.Billboard.rotation = cam.transform.rotation;

                    // The glow: every orb gets one, it reads as a pickup from a distance, and it breathes with the colour.
                    Color halo = color;
                    halo.a = (v.Model != null || v.Art ? 0.45f : 0.55f) * life;
                    v.Halo.color = halo;
                    v.Halo.transform.localScale = Vector3.one * ((v.Model != null || v.Art ? 1.9f : 2.3f) * breathe);

                    if (v.Model != null) PoseModel(v, cam, now, phase, life);
                    else if (v.Art) { v.Icon.color = new Color(1f, 1f, 1f, life); v.Icon.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(now * 1.3f + phase) * 12f); }
                    else
                    {
                        Color ball = Color.Lerp(color, Color.white, 0.15f);
                        ball.a = 0.95f * life;
                        v.Ball.color = ball;
                        v.Icon.color = new Color(1f, 1f, 1f, life);
                    }
                    // The root is only activated once it has been posed this frame, so a new orb
                    // never shows a frame at the origin.
                    if (!v.Root.activeSelf) v.Root.SetActive(true);

                    Ground(v, groundPos, size * Mathf.Max(0.01f, scale), bob, color, life, now, phase);
                    // Beams are skipped once the orb has all but faded out.
                    if (life > 0.05f) LootBeamsLink.Show(kv.Key, groundPos, color, now);
                }
                catch (Exception e)
                {
                    // Logging is throttled to once per 10 s under "orb", so a failure that repeats
                    // every frame doesn't flood the log.
                    ModLog.ErrorThrottled("orb", e, now, 10f);
                }
            }

            Unused.Clear();
            // Ids are gathered first because entries can't be removed from Views while it is being
            // enumerated. The list is reused so no new one is allocated each frame.
            foreach (int id in Views.Keys) if (!ClientView.Orbs.ContainsKey(id)) Unused.Add(id);
            foreach (int id in Unused)
            {
                View v = Views[id];
                DropModel(v);
                if (v.Shadow != null) UnityEngine.Object.Destroy(v.Shadow.gameObject);
                if (v.GroundRing != null) UnityEngine.Object.Destroy(v.GroundRing.gameObject);
                if (v.Root != null) UnityEngine.Object.Destroy(v.Root);
                Views.Remove(id);
            }

            RenderFlashes(now, cam);
        }

        private static void RenderFlashes(float now, Camera cam)
        {
            // Each burst: a ring spreading over the ground plus a glow blooming at the pickup spot, both in the orb's colour.
            for (int i = Flashes.Count - 1; i >= 0; i--)
            {
                Flash f = Flashes[i];
                float t = (now - f.Start) / FlashSeconds;
                if (t >= 1f)
                {
                    if (f.Renderer != null) UnityEngine.Object.Destroy(f.Renderer.gameObject);
                    if (f.Ring != null) UnityEngine.Object.Destroy(f.Ring.gameObject);
                    Flashes.RemoveAt(i);
                    continue;
                }
                // Renderers are made lazily on the first frame, so Burst creates no objects. Clear
                // and the expiry path therefore both tolerate nulls.
                if (f.Renderer == null)
                {
                    var go = new GameObject("TrinketFlash");
                    go.transform.SetParent(_root.transform, false);
                    f.Renderer = go.AddComponent<SpriteRenderer>();
                    f.Renderer.sprite = Art.Get("glow", 128);
                    f.Renderer.shadowCastingMode = ShadowCastingMode.Off;
                    f.Renderer.sortingOrder = 3;
                }
                if (f.Ring == null)
                {
                    var rg = new GameObject("TrinketPickupRing");
                    rg.transform.SetParent(_root.transform, false);
                    f.Ring = rg.AddComponent<SpriteRenderer>();
                    f.Ring.sprite = Art.Get("ring", 128);
                    f.Ring.shadowCastingMode = ShadowCastingMode.Off;
                    f.Ring.sortingOrder = 3;
                }
                // Ease-out quad: the ring spreads 0.6 -> 4.0, fading as it goes; the glow blooms 1.5 -> 5.0
                // (times the orb's draw size) as its colour falls away.
                float eased = 1f - (1f - t) * (1f - t);
                Transform rt = f.Ring.transform;
                rt.position = new Vector3(f.Position.x, f.GroundY + 0.05f, f.Position.z);
                rt.rotation = Quaternion.Euler(90f, 0f, 0f);
                rt.localScale = Vector3.one * (0.6f + 3.4f * eased);
                Color rc = Color.Lerp(f.Color, Color.white, 0.3f * (1f - t));
                rc.a = 0.9f * (1f - t);
                f.Ring.color = rc;

                Transform tr = f.Renderer.transform;
                tr.position = f.Position;
                if (cam != null) tr.rotation = cam.transform.rotation;
                // The bloom grows linearly with t, not eased, and reads the current config each
                // frame. Example: OrbSize 1 and Size 1.35 give 1.5 at the start and 5.0 at the
                // end.
                tr.localScale = Vector3.one * (ModConfig.OrbSize.Value * PickupScale.Size / ModelSize * (1.5f + 3.5f * t));
                Color c = Color.Lerp(f.Color, Color.white, 0.4f * (1f - t));
                // The alpha falls quadratically: at t = 0.5 it is 0.25.
                c.a = (1f - t) * (1f - t);
                f.Renderer.color = c;
            }
        }

        private static bool EnsureRoot()
        {
            if (_root != null) return true;
            ModLog.Step("OrbRenderer: creating the root");
            _root = new GameObject("SpellBrigadeTrinkets.Orbs");
            // DontDestroyOnLoad keeps the root across scene loads, so Clear is the only teardown.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            return true;
        }

        private static View Create(int id)
        {
            GameObject o = new GameObject("Trinket" + id);
            o.transform.SetParent(_root.transform, false);
            var v = new View { Root = o };
            GameObject bb = new GameObject("Billboard");
            bb.transform.SetParent(o.transform, false);
            v.Billboard = bb.transform;
            v.Halo = Layer(bb, "Halo", "glow", 0, 0.02f);
            v.Ball = Layer(bb, "Ball", "orb", 1, 0f);
            v.Icon = Layer(bb, "Icon", "disc", 2, -0.02f);
            v.Icon.transform.localScale = Vector3.one * 0.62f;
            // The view stays hidden, and out of Census, until Render first places it.
            o.SetActive(false);
            return v;
        }

        // ---- the item model: a copy of the item standing in the world, with the orb's colour behind it ----

        private static void SetModel(View v, Models.Model model)
        {
            DropModel(v);
            // The ball shows only for the plain drawing. The icon hides whenever a model stands
            // in.
            v.Ball.enabled = model == null && !v.Art;
            v.Icon.enabled = model == null;
            // The painted icon is the fallback when there's no model, so it gets the model's scale.
            v.Icon.transform.localScale = Vector3.one * (v.Art ? ModelSize : 0.62f);
            if (model == null) return;

            var (mesh, mat) = model.NewInstance();
            var go = new GameObject("Model");
            go.transform.SetParent(v.Root.transform, false);
            go.transform.localScale = Vector3.one * ModelSize;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;

            v.Model = go;
            v.Mesh = mesh;
            v.Material = mat;
            v.Sorter = new Models.Sorter(model);
            v.Alpha = -1f;                     // forces the first alpha write
            v.Pitch = model.Pitch;
            // The glow is pushed back, behind the model.
            v.Halo.transform.localPosition = new Vector3(0f, 0f, 0.35f);
        }

        private static void DropModel(View v)
        {
            // The mesh and material are destroyed with the model, so the view owns them and they
            // must not be shared with other views.
            if (v.Model != null) UnityEngine.Object.Destroy(v.Model);
            if (v.Mesh != null) UnityEngine.Object.Destroy(v.Mesh);
            if (v.Material != null) UnityEngine.Object.Destroy(v.Material);
            v.Model = null;
            v.Mesh = null;
            v.Material = null;
            v.Sorter = null;
        }

        private static void PoseModel(View v, Camera cam, float now, float phase, float alpha)
        {
            Transform m = v.Model.transform;
            float yaw = now * PickupScale.SpinSpeed + phase * 40f;
            // Tilted slightly toward the camera, spinning about its own up axis.
            Vector3 up = cam != null ? Vector3.Slerp(Vector3.up, -cam.transform.forward, 0.22f) : Vector3.up;
            m.rotation = Quaternion.FromToRotation(Vector3.up, up) * Quaternion.Euler(0f, yaw, 0f);

            // Re-sort the mesh for back-to-front drawing along the viewing axis.
            if (cam != null && v.Sorter != null && v.Mesh != null)
            {
                long t0 = Timing.Begin();
                // The view direction is given in the model's local space, matching the mesh's
                // vertex space.
                v.Sorter.Apply(v.Mesh, m.InverseTransformDirection(cam.transform.forward), now);
                Timing.End("orbs/sort", t0, now);
            }
            // The material colour is only written when alpha moves by more than 0.002. Materials
            // without _Color are left alone.
            if (v.Material != null && Mathf.Abs(alpha - v.Alpha) > 0.002f)
            {
                v.Alpha = alpha;
                if (v.Material.HasProperty(ColorId)) v.Material.SetColor(ColorId, new Color(1f, 1f, 1f, alpha));
            }
        }

        /// <summary>The soft shadow and the spinning glow ring under an orb.</summary>
        private static void Ground(View v, Vector3 ground, float size, float bob, Color color, float alpha, float now, float phase)
        {
            // The shadow and ring sit under the shared root, not the orb's Root, so they don't
            // pick up its bob or pop-in scale. That is why they are destroyed separately.
            if (v.Shadow == null) v.Shadow = Flat("TrinketShadow", "glow", -1);
            if (v.GroundRing == null) v.GroundRing = Flat("TrinketGroundRing", "groundring", 0);

            // They are lifted 0.03 off the ground, with the ring a further 0.01 up, to keep them
            // from fighting the ground and each other in depth.
            Vector3 g = ground + new Vector3(0f, 0.03f, 0f);
            // This is the bob as a fraction of its peak, clamped to 0..1. The shadow shrinks from
            // 1.25 to 1.13 × size as the orb rises.
            float hovering = Mathf.Clamp01(bob / Mathf.Max(0.01f, 0.15f * size));

            Transform sh = v.Shadow.transform;
            sh.position = g;
            sh.localScale = Vector3.one * (size * (1.25f - 0.12f * hovering));
            v.Shadow.color = new Color(0f, 0f, 0f, 0.5f * alpha);

            Transform gr = v.GroundRing.transform;
            gr.position = g + new Vector3(0f, 0.01f, 0f);
            // The 90° about x lays the ring flat. The y term spins it at 25°/s with a per-orb
            // offset.
            gr.rotation = Quaternion.Euler(90f, now * 25f + phase * 30f, 0f);
            gr.localScale = Vector3.one * (size * (1.45f + 0.08f * Mathf.Sin(now * 2.4f + phase)));
            Color rc = color;
            rc.a = (0.55f + 0.15f * Mathf.Sin(now * 2.4f + phase)) * alpha;
            v.GroundRing.color = rc;
        }

        private static SpriteRenderer Flat(string name, string sprite, int order)
        {
            GameObject o = new GameObject(name);
            o.transform.SetParent(_root.transform, false);
            o.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            SpriteRenderer s = o.AddComponent<SpriteRenderer>();
            s.sprite = Art.Get(sprite, sprite == "groundring" ? 256 : 128);
            s.shadowCastingMode = ShadowCastingMode.Off;
            s.receiveShadows = false;
            s.sortingOrder = order;
            return s;
        }

        private static SpriteRenderer Layer(GameObject parent, string name, string sprite, int order, float z)
        {
            GameObject o = new GameObject(name);
            o.transform.SetParent(parent.transform, false);
            o.transform.localPosition = new Vector3(0f, 0f, z);
            SpriteRenderer s = o.AddComponent<SpriteRenderer>();
            s.sprite = Art.Get(sprite, 128);
            s.shadowCastingMode = ShadowCastingMode.Off;
            s.receiveShadows = false;
            s.sortingOrder = order;
            return s;
        }

        // One View per live orb: the transform group (Root > Billboard), then the flat Halo/Ball/Icon, then the
        // model copy and its sorter. The shadow and the ground ring are separate objects. Kind and Alpha start
        // at -1 to force their first write.
        private sealed class View
        {
            public GameObject Root;
            public SpriteRenderer Halo;     // colour glow, a touch behind the ball/icon on the same plane
            public SpriteRenderer Ball;     // the orb body
            public SpriteRenderer Icon;     // the painted item stamp in the middle
            public Transform Billboard;     // faces the camera
            public GameObject Model;        // the real item: a world-space copy of its model
            public Mesh Mesh;
            public Material Material;
            public Models.Sorter Sorter;
            public float Pitch;
            public bool Art;
            public TrinketKind Kind = (TrinketKind)(-1);
            public float Alpha = -1f;       // forces the first alpha write
            public SpriteRenderer Shadow;       // the soft blob underneath
            public SpriteRenderer GroundRing;   // glow ring under the orb, in its colour
        }

        private sealed class Flash
        {
            public Vector3 Position;
            public Color Color;
            public float Start;
            public SpriteRenderer Renderer;
            public SpriteRenderer Ring;  // ground glow, spawned alongside the bloom
            public float GroundY;        // ground Y taken at Burst time (the orb may be gone by now)
        }
    }
}
