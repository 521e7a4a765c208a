/*
 * Runs the mod's per-frame work from a Unity component, in a fixed order. Player tracking comes
 * first, then networking setup, the host-side director, the client view, preloading, effect
 * bindings and pickup sizing. The orb, glow, pickup-effect and HUD drawing follow, then a timing
 * summary and the test hotkeys. Each stage is bracketed by Timing.Begin and Timing.End under its
 * own label. WizardGlow reads ClientView.Buffs each frame, groups the buffs by client, and keeps
 * one glow sprite and one ground ring per buffed wizard, creating, moving and destroying them to
 * match.
 */
using System;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using SpellBrigadeTrinkets.Core;

namespace SpellBrigadeTrinkets.Game
{
    // Drives every part of the mod once per frame. Each stage is timed and guarded
    // on its own, so one failing stage cannot stop the others.
    public class TrinketsRunner : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop builds injected MonoBehaviour wrappers through this pointer constructor,
        /// so it has to exist even though nothing here calls it.
        /// </summary>
        public TrinketsRunner(IntPtr ptr) : base(ptr) { }

        public void Update()
        {
            // Unscaled time keeps running when the game's time scale changes; the host director
            // and pickup effects are fed Time.time, the scaled clock, instead.
            float now = Time.unscaledTime;

            try
            {
                long started = Timing.Begin();
                // Runs first so every later stage this frame sees the current Players.Local.
                Players.Update(now);
                Timing.End("players", started, now);
            }
            catch (Exception ex) { ModLog.ErrorThrottled("players", ex, now, 10f); }

            try
            {
                long started = Timing.Begin();
                Net.EnsureHandler(Net.Manager);
                Timing.End("net", started, now);
            }
            catch (Exception ex) { ModLog.ErrorThrottled("net", ex, now, 10f); }

            try
            {
                long started = Timing.Begin();
                // Only the authority runs the director; a peer that isn't the authority resets it,
                // and the Active check calls Reset only while it is still active.
                if (Net.IsAuthority(Net.Manager)) HostDirector.Update(Time.time);
                else if (HostDirector.Active) HostDirector.Reset();
                Timing.End("host", started, now);
            }
            catch (Exception ex) { ModLog.ErrorThrottled("host", ex, now, 10f); }

            try
            {
                long started = Timing.Begin();
                // With no local player, leftover orbs, buffs or shown HUD entries are cleared
                // before the view updates; the count checks skip Clear when there is nothing to
                // remove.
                if (Players.Local == null
                    && (ClientView.Orbs.Count > 0 || ClientView.Buffs.Count > 0 || TrinketsBuffApi.Shown.Count > 0))
                    ClientView.Clear();
                ClientView.Update();
                Timing.End("view", started, now);
            }
            catch (Exception ex) { ModLog.ErrorThrottled("view", ex, now, 10f); }

            try
            {
                long started = Timing.Begin();
                // Preloading advances one step per frame only while no local player exists, and
                // stops once Done is set.
                if (!Preload.Done && Players.Local == null) Preload.Step();
                Timing.End("preload", started, now);
            }
            catch (Exception ex) { ModLog.ErrorThrottled("preload", ex, now, 10f); }

            try
            {
                long started = Timing.Begin();
                EffectBindings.Update(now);
                Timing.End("bindings", started, now);
            }
            catch (Exception ex) { ModLog.ErrorThrottled("bindings", ex, now, 10f); }

            try
            {
                long started = Timing.Begin();
                PickupScale.Update(now);
                Timing.End("pickup-size", started, now);
            }
            catch (Exception ex) { ModLog.ErrorThrottled("pickup-size", ex, now, 10f); }

            try
            {
                long started = Timing.Begin();
                OrbRenderer.Render(now);
                Timing.End("orbs", started, now);
            }
            catch (Exception ex) { ModLog.ErrorThrottled("orbs", ex, now, 10f); }

            try
            {
                long started = Timing.Begin();
                WizardGlow.Render(now);
                Timing.End("glow", started, now);
            }
            catch (Exception ex) { ModLog.ErrorThrottled("glow", ex, now, 10f); }

            try
            {
                long started = Timing.Begin();
                PickupFx.Update(Time.time);
                Timing.End("pickup-fx", started, now);
            }
            catch (Exception ex) { ModLog.ErrorThrottled("pickup-fx", ex, now, 10f); }

            try
            {
                long started = Timing.Begin();
                BuffHud.Render(now);
                Timing.End("hud", started, now);
            }
            catch (Exception ex) { ModLog.ErrorThrottled("hud", ex, now, 10f); }

            Timing.Summary(now);

            try
            {
                long started = Timing.Begin();
                TestHotkeys.Update(now);
                Timing.End("test-hotkeys", started, now);
            }
            catch (Exception ex) { ModLog.ErrorThrottled("hotkeys", ex, now, 10f); }
        }

        public void OnApplicationQuit()
        {
            // Unity calls OnApplicationQuit on a normal shutdown; the step logged here records
            // that exit.
            ModLog.Step(ModLog.CleanExit);
        }
    }

    // The wizard glow: a soft, pulsing aura under the picker while a timed buff is
    // active, plus a spinning ring on the ground — both wearing the colour of the
    // buff in effect.
    internal static class WizardGlow
    {
        /// <summary>
        /// Seconds before a buff's end over which the glow and ring fade from full strength to
        /// nothing.
        /// </summary>
        private const float FadeSeconds = 2f;
        private const float TurnSeconds = 0.9f; // seconds of cycling per displayed buff

        private static readonly System.Collections.Generic.Dictionary<ulong, SpriteRenderer> Glows
            = new System.Collections.Generic.Dictionary<ulong, SpriteRenderer>();
        private static readonly System.Collections.Generic.Dictionary<ulong, SpriteRenderer> Rings
            = new System.Collections.Generic.Dictionary<ulong, SpriteRenderer>();
        /// <summary>
        /// Per-client lists of shown buffs, rebuilt each frame; the lists are cleared rather than
        /// removed, so a client's list is reused the next frame.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ulong, System.Collections.Generic.List<ShownBuff>> ByClient
            = new System.Collections.Generic.Dictionary<ulong, System.Collections.Generic.List<ShownBuff>>();
        /// <summary>
        /// Scratch list of clients whose sprites are destroyed after the loop over Glows, so Glows
        /// isn't changed while it is being enumerated.
        /// </summary>
        private static readonly System.Collections.Generic.List<ulong> Unused = new System.Collections.Generic.List<ulong>();
        private static GameObject _root;

        /// <summary>
        /// Destroys every glow and ring object and empties both maps; the per-client buff lists
        /// stay and are refilled by the next Render.
        /// </summary>
        public static void Clear()
        {
            foreach (SpriteRenderer r in Glows.Values) if (r != null) UnityEngine.Object.Destroy(r.gameObject);
            Glows.Clear();
            foreach (SpriteRenderer r in Rings.Values) if (r != null) UnityEngine.Object.Destroy(r.gameObject);
            Rings.Clear();
        }

        public static void Render(float now)
        {
            // The lists are emptied first, so with the config option off every list stays empty
            // and the loop below destroys all glows and rings.
            foreach (System.Collections.Generic.List<ShownBuff> list in ByClient.Values) list.Clear();
            if (ModConfig.WizardGlow.Value)
                foreach (ShownBuff b in ClientView.Buffs)
                {
                    if (!ByClient.TryGetValue(b.Client, out System.Collections.Generic.List<ShownBuff> list))
                        ByClient[b.Client] = list = new System.Collections.Generic.List<ShownBuff>();
                    list.Add(b);
                }

            float timeNow = Time.time;
            Unused.Clear();
            // A client loses its glow and ring once it has no shown buffs; the ring is removed by
            // the same key because the two are created together.
            foreach (System.Collections.Generic.KeyValuePair<ulong, SpriteRenderer> pair in Glows)
                if (!ByClient.TryGetValue(pair.Key, out System.Collections.Generic.List<ShownBuff> list) || list.Count == 0)
                    Unused.Add(pair.Key);
            foreach (ulong client in Unused)
            {
                if (Glows[client] != null) UnityEngine.Object.Destroy(Glows[client].gameObject);
                Glows.Remove(client);
                if (Rings.TryGetValue(client, out SpriteRenderer ring) && ring != null) UnityEngine.Object.Destroy(ring.gameObject);
                Rings.Remove(client);
            }

            foreach (System.Collections.Generic.KeyValuePair<ulong, System.Collections.Generic.List<ShownBuff>> pair in ByClient)
            {
                System.Collections.Generic.List<ShownBuff> list = pair.Value;
                if (list.Count == 0) continue;
                PlayerInfo player = Players.Find(pair.Key);
                if (player?.Body == null) continue;

                // The glow cycles through each of the picker's active buffs, turning
                // every TurnSeconds, and tracks the buff on screen for color and fade.
                ShownBuff buff = list[(int)(now / TurnSeconds) % list.Count];
                // Example for the pick above: three buffs at now 10 give 10 / 0.9 = 11.1,
                // truncated to 11, and 11 % 3 = 2, so the third buff sets the colour.
                Color color = Art.ColorOf(buff.Kind);

                // Fades out over its last seconds so expiry is never a sudden pop.
                float fade = Mathf.Clamp01((buff.End - timeNow) / FadeSeconds);

                // A slow breathing swell keeps the aura alive without stealing focus.
                float breath = 0.8f + 0.2f * Mathf.Sin(now * 4f);
                // The fade compares buff.End with Time.time, so a buff with 1 s left gives 0.5;
                // breath swings from 0.8 to 1.0, so glow alpha tops out at 0.7 and ring alpha at
                // 0.85.
                float strength = 0.7f * fade * breath;
                color.a = strength;

                if (!Glows.TryGetValue(pair.Key, out SpriteRenderer r) || r == null)
                {
                    r = Create();
                    Glows[pair.Key] = r;
                }
                r.color = color;
                Transform t = r.transform;
                // The glow sits 0.08 above the body and the ring 0.1, so the ring lies just over
                // the glow.
                t.position = player.Body.position + new Vector3(0f, 0.08f, 0f);
                // A 90-degree turn about X lays the sprite flat on the ground.
                t.rotation = Quaternion.Euler(90f, 0f, 0f);
                // The scale pulses between 2.45 and 2.75 with a period of π seconds.
                t.localScale = Vector3.one * (2.6f + 0.15f * Mathf.Sin(now * 2f));

                // A ring of the same colour, spinning slowly on the ground.
                if (!Rings.TryGetValue(pair.Key, out SpriteRenderer ringRenderer) || ringRenderer == null)
                {
                    ringRenderer = Create("groundring");
                    Rings[pair.Key] = ringRenderer;
                }
                Color ringColor = color;
                ringColor.a = 0.85f * fade * breath;
                ringRenderer.color = ringColor;
                Transform tr = ringRenderer.transform;
                tr.position = player.Body.position + new Vector3(0f, 0.1f, 0f);
                // A yaw of now × 60 turns the ring 60 degrees a second, one full turn every 6
                // seconds.
                tr.rotation = Quaternion.Euler(90f, now * 60f, 0f);
                tr.localScale = Vector3.one * (1.7f + 0.06f * Mathf.Sin(now * 4f));
            }
        }

        /// <summary>
        /// Sprite objects hang under one root, created on first use and kept across scene loads by
        /// DontDestroyOnLoad, so they last until Clear or Render destroys them.
        /// </summary>
        private static SpriteRenderer Create(string sprite = "glow")
        {
            if (_root == null)
            {
                _root = new GameObject("SpellBrigadeTrinkets.Glows");
                UnityEngine.Object.DontDestroyOnLoad(_root);
            }
            var go = new GameObject("WizardGlow");
            go.transform.SetParent(_root.transform, false);
            var r = go.AddComponent<SpriteRenderer>();
            r.sprite = Art.Get(sprite, sprite == "groundring" ? 256f : 128f);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }
    }
}
