using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SpellBrigadeTrinkets.Core;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace SpellBrigadeTrinkets.Game
{
	/// <summary>
	/// A little round badge per timed buff the local player holds. Each is a dark disc
	/// with a ring that drains counter-clockwise, the buff's icon, and a small chip with
	/// the whole seconds left.
	/// Badges pop in, and flash during their last three seconds; a banner announces
	/// pickups.
	/// Screen-space overlay on its own canvas, sitting in front of the game UI.
	/// </summary>
	internal static class BuffHud
	{
		private const int UiLayer = 5;
		private const int SortingOrder = 2000;
		// HUD Scale multiplies the whole row.
		private const float IconSize = 64f;
		private const float Gap = 14f;

		private const float BannerSeconds = 2.6f;
		private const float PunchSeconds = 0.25f;
		private const float WarnSeconds = 3f;

		private static GameObject _root;
		private static RectTransform _row;
		private static Canvas _canvas;
		private static Vector2 _at;
		private static bool _placed;
		private static TextMeshProUGUI _banner;
		private static TMP_FontAsset _font;
		private static float _nextFontTry;
		private static int _fontTries;
		private sealed class Slot
		{
			public GameObject Root;
			public Image Back;
			public Image Track;
			public Image Ring;
			public Image Icon;
			/// <summary>Tens digit of the seconds left; disabled for 0–9.</summary>
			public Image Tens;
			/// <summary>Ones digit, or the whole number for 0–9.</summary>
			public Image Ones;
			/// <summary>
			/// -1 matches no kind, so a new slot always loads its icon on first use.
			/// </summary>
			public TrinketKind Kind = (TrinketKind)(-1);
			/// <summary>
			/// Empty never equals a number, so the first frame always draws the digits.
			/// </summary>
			public string Shown = "";
		}

		/// <summary>
		/// When each kind's badge last popped, keyed by kind only. StartedEnd holds that buff's end
		/// at the time, and both are always written and removed together.
		/// </summary>
		private static readonly Dictionary<TrinketKind, float> Started = new Dictionary<TrinketKind, float>();
		private static readonly Dictionary<TrinketKind, float> StartedEnd = new Dictionary<TrinketKind, float>();
		private static readonly List<TrinketKind> Ended = new List<TrinketKind>();
		private static readonly List<Slot> Slots = new List<Slot>();
		private static readonly List<ShownBuff> Mine = new List<ShownBuff>();
		/// <summary>
		/// Starts far in the past, so the banner begins hidden and the first queued text is taken
		/// at once.
		/// </summary>
		private static float _bannerStart = -10f;
		private static Color _bannerColor = Color.white;
		private static Vector2 _bannerBase = new Vector2(0f, 80f);
		private static readonly Vector2 BadgeAt = new Vector2(IconSize * 0.36f, -IconSize * 0.34f);
		private const float DigitHeight = 20f;

		/// <summary>Tests: the win banner is up right now.</summary>
		public static bool BannerShown
		{
			get { return _banner != null && _banner.enabled; }
		}

		/// <summary>Tests: what the badges would show: kind, label, seconds left.</summary>
		public static List<(TrinketKind Kind, string Text, float Left)> Counters()
		{
			List<(TrinketKind, string, float)> all = new List<(TrinketKind, string, float)>();
			float now = Time.time;
			// Mine and Slots line up by index, as Render fills them.
			for (int i = 0; i < Math.Min(Mine.Count, Slots.Count); i++)
			{
				if (Slots[i].Root.activeSelf) all.Add((Mine[i].Kind, Slots[i].Shown, Mine[i].End - now));
			}
			return all;
		}

		/// <summary>Nothing should float across a scene change.</summary>
		public static void Clear()
		{
			if (_root != null) _root.SetActive(false);
		}

		public static void Render(float now)
		{
			PlayerInfo local = Players.Local;
			if (!ModConfig.ShowHud.Value || local == null)
			{
				if (_root != null && _root.activeSelf) _root.SetActive(false);
				ClientView.Banners.Clear();    // don't say "+15%" into an arena nobody's in
				return;
			}
			if (!Ensure(now)) return;
			if (!_root.activeSelf) _root.SetActive(true);
			// At most five font tries, spaced by TryGameFont: 2s apart, or 30s after an exception.
			if (_font == null && now >= _nextFontTry && _fontTries < 5) { _fontTries++; TryGameFont(now); }
			float scale = ModConfig.HudScale.Value;
			_row.localScale = Vector3.one * scale;

			Mine.Clear();
			// Buff ends are game time (Time.time), as ClientView writes them; `now` drives only
			// the animations.
			float t = Time.time;
			foreach (ShownBuff b in ClientView.Buffs)
				if (b.Client == local.Client && b.End > t) Mine.Add(b);
			// And the ones registered through TrinketsBuffApi.
			TrinketsBuffApi.Expire(t);
			foreach (ShownBuff b in TrinketsBuffApi.Shown) Mine.Add(b);
			// Sorting by kind keeps each kind in the same slot from frame to frame, so icons are
			// not reloaded.
			Mine.Sort((a, b) => ((int)a.Kind).CompareTo((int)b.Kind));

			// Three badges: 3*64 + 2*14 = 220 units.
			float width = Mine.Count * IconSize + Math.Max(0, Mine.Count - 1) * Gap;
			bool inBanner = now - _bannerStart <= BannerSeconds || ClientView.Banners.Count > 0;
			// Placing scans the game's UI, so only do it while something is shown.
			if (Mine.Count > 0 || inBanner) Place(now, width, scale);
			// Slots are reused and never destroyed; extra ones are hidden. When i reaches
			// Slots.Count, NewSlot appends exactly at index i.
			for (int i = 0; i < Math.Max(Mine.Count, Slots.Count); i++)
			{
				if (i >= Mine.Count)
				{
					if (Slots[i].Root.activeSelf) Slots[i].Root.SetActive(false);
					continue;
				}
				Slot s = i < Slots.Count ? Slots[i] : NewSlot();
				ShownBuff b = Mine[i];
				// A buff without a kind of its own still shows: its own art, its
				// own colour, and just its time.
				Color color = b.Key != null ? b.Color : Art.ColorOf(b.Kind);
				if (s.Kind != b.Kind || (b.Key != null && s.Icon.sprite != b.Icon))
				{
					s.Kind = b.Kind;
					s.Icon.sprite = b.Key == null
						? Art.Get("buff_" + Trinkets.Of(b.Kind).Icon, 128f) ?? Art.Get(Trinkets.Of(b.Kind).Icon, 128f)
						: b.Icon;
				}
				// Centres step by IconSize+Gap = 78. Three badges: -78, 0, 78.
				s.Root.GetComponent<RectTransform>().anchoredPosition = new Vector2(-width / 2f + IconSize / 2f + i * (IconSize + Gap), 0f);

				float left = b.End - t;
				s.Ring.fillAmount = TrinketRules.Fraction(t, b.End, b.Full);
				s.Ring.color = color;
				Color dim = color * 0.3f;
				dim.a = 0.55f;
				s.Track.color = dim;

				// Pop in at 140% and shrink into place. When a buff is refreshed its
				// end moves on, so it pops again then too.
				if (!Started.TryGetValue(b.Kind, out float since) || StartedEnd[b.Kind] < b.End - 0.5f)
				{
					Started[b.Kind] = since = now;
					StartedEnd[b.Kind] = b.End;
				}
				float age = now - since;
				// Scale is 1.4 at age 0, 1.1 at 0.125s, and 1 from 0.25s.
				float pop = age < PunchSeconds
					? 1f + 0.4f * Mathf.Pow(1f - age / PunchSeconds, 2f)
					: 1f;
				// Three seconds before one runs out, its badge starts to flash.
				float flash = 1f;
				if (left < WarnSeconds)
				{
					// Speeds up from 4 to 10 as time runs out. The cosine starts at 0, so the
					// flash begins at full brightness with no jump; alpha swings between 0.45 and
					// 1.
					float hz = Mathf.Lerp(10f, 4f, left / WarnSeconds);
					float breath = 0.5f + 0.5f * Mathf.Cos((WarnSeconds - left) * hz);
					pop *= 1f + 0.1f * breath;
					flash = 0.45f + 0.55f * breath;
				}
				s.Root.transform.localScale = Vector3.one * pop;
				Color icon = Color.Lerp(color, Color.white, 0.3f);
				icon.a = flash;
				s.Icon.color = icon;

				// Whole seconds left, drawn as digit sprites on the chip.
				string shown = Mathf.Clamp(Mathf.CeilToInt(left), 0, 99).ToString(CultureInfo.InvariantCulture);
				if (s.Shown != shown)
				{
					s.Shown = shown;
					ShowNumber(s, shown);
				}
				if (!s.Root.activeSelf) s.Root.SetActive(true);
			}

			// A buff that ran out shouldn't pop again the next time it's picked up.
			Ended.Clear();
			// Keys are gathered into Ended first, because a dictionary can't be changed while it
			// is enumerated.
			foreach (TrinketKind k in Started.Keys)
			{
				bool held = false;
				foreach (ShownBuff b in Mine) held |= b.Kind == k;
				if (!held) Ended.Add(k);
			}
			foreach (TrinketKind k in Ended) { Started.Remove(k); StartedEnd.Remove(k); }

			Banner(now);
		}

		/// <summary>
		/// Asks HudPlacer for a spot for the row, re-scanning the game's UI whenever the
		/// set of badges changes, and eases towards it. The banner goes above the bar
		/// HudPlacer found, or at a fixed height without one.
		/// </summary>
		private static void Place(float now, float width, float scale)
		{
			// With the scaler matching height at 1080, the fallback is the same factor the canvas
			// would use.
			float f = _canvas != null && _canvas.scaleFactor > 0 ? _canvas.scaleFactor : Screen.height / 1080f;
			// The set of things shown decides where it goes; that can change in a frame
			// the layout itself doesn't.
			int key = Mine.Count;
			// Starts from the count and adds kind+1, so kind 0 still changes the key. The order is
			// fixed by the sort in Render.
			foreach (ShownBuff b in Mine) key = key * 31 + ((int)b.Kind + 1);
			if (key != _rowKey) { _rowKey = key; HudPlacer.Rescan(); }
			HudPlacer.Scan(now, _root.GetComponent<Canvas>().Pointer);
			// The real footprint in pixels: it scales with the window, which the
			// canvas units alone do not.
			float renderScale = f * scale;
			// At least one badge wide, so a banner-only row still gets a footprint. For example,
			// 220 units at f=0.75 and scale 1 is 165px.
			float footprint = Math.Max(width, IconSize) * renderScale;
			float band = IconSize * renderScale;
			// Pixels back to canvas units.
			Vector2 target = HudPlacer.Place(footprint, band, renderScale) / f;
			if (!_placed || Mine.Count == 0)
			{
				// First placement, or nothing shown: jump straight there.
				_placed = true;
				_at = target;
			}
			else _at = Vector2.Lerp(_at, target, 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime));
			_row.anchoredPosition = _at;
			// The banner is a child of the row, so its base is taken relative to the row's
			// position: 190 units above the bar, or 260 without one.
			_bannerBase = new Vector2(Screen.width / 2f / f, HudPlacer.Bar != null ? HudPlacer.Bar.Value.yMax / f + 190f : 260f) - _at;
		}

		/// <summary>Which set of badges `Place` last read the layout for; a change means
		/// re-read.</summary>
		private static int _rowKey;

		/// <summary>Shows the queued pickup texts one after another, fading in and out, and hides them when the label is turned off.</summary>

		private static void Banner(float now)
		{
			if (!ModConfig.ShowPickupText.Value)
			{
				// Turned off: drop what's queued and hide.
				ClientView.Banners.Clear();
				// _banner exists here: Render only gets this far after Ensure has succeeded.
				if (_banner.enabled) _banner.enabled = false;
				return;
			}
			// One that arrives while another is still up waits at least 0.8s — two
			// on top of each other read as nothing.
			if (ClientView.Banners.Count > 0 && now - _bannerStart > 0.8f)
			{
				var (kind, text) = ClientView.Banners.Dequeue();
				_banner.text = text;
				_bannerColor = Color.Lerp(Art.ColorOf(kind), Color.white, 0.35f);
				_bannerStart = now;
			}
			float age = now - _bannerStart;
			if (age > BannerSeconds) { if (_banner.enabled) _banner.enabled = false; return; }
			if (!_banner.enabled) _banner.enabled = true;
			// Fades in over 0.15s and out over the last 0.6s. At age 2.3 the alpha is 0.3/0.6 =
			// 0.5.
			float shown = Mathf.Clamp01(age / 0.15f) * Mathf.Clamp01((BannerSeconds - age) / 0.6f);
			Color c = _bannerColor;
			c.a = shown;
			_banner.color = c;
			// The banner sits inside the scaled row; undo HUD Scale for its position.
			float s = Math.Max(0.01f, ModConfig.HudScale.Value);
			// Rises 10 units over the first 0.3s. The 0.01 floor keeps a zero HUD Scale from
			// dividing by zero.
			_banner.rectTransform.anchoredPosition = (_bannerBase + new Vector2(0f, 10f * Mathf.Clamp01(age / 0.3f))) / s;
		}

		// ---- building ---------------------------------------------------------

		private static bool Ensure(float now)
		{
			if (_root != null) return true;
			try
			{
				ModLog.Step("BuffHud: creating the canvas");
				_root = new GameObject("SpellBrigadeTrinkets.Hud");
				_root.layer = UiLayer;         // UI camera only: it must never light up the level
				// Survives scene loads; Clear only hides it.
				UnityEngine.Object.DontDestroyOnLoad(_root);
				Canvas canvas = _root.AddComponent<Canvas>();
				_canvas = canvas;
				canvas.renderMode = RenderMode.ScreenSpaceOverlay;
				canvas.sortingOrder = SortingOrder;
				CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
				scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
				scaler.referenceResolution = new Vector2(1920, 1080);
				// Height-only matching: scaleFactor = Screen.height / 1080.
				scaler.matchWidthOrHeight = 1f;

				GameObject rowGo = new GameObject("Row") { layer = UiLayer };
				rowGo.transform.SetParent(_root.transform, false);
				_row = rowGo.AddComponent<RectTransform>();
				// Anchored at the canvas's bottom-left, so anchoredPosition is an offset from that
				// corner.
				_row.anchorMin = _row.anchorMax = Vector2.zero;
				_row.pivot = new Vector2(0.5f, 0.5f);
				_row.sizeDelta = new Vector2(10f, IconSize);

				// Parented to the row, so it inherits the row's scale; Banner undoes that.
				_banner = NewText(_row, "Banner", 30f);
				_banner.rectTransform.sizeDelta = new Vector2(900, 44);
				_banner.enabled = false;

				TryGameFont(now);
				ModLog.Step("BuffHud: canvas created");
				return true;
			}
			catch (Exception e)
			{
				ModLog.ErrorThrottled("hud", e, now);
				// A half-built canvas is thrown away, so the next frame builds from scratch.
				if (_root != null) UnityEngine.Object.Destroy(_root);
				_root = null;
				return false;
			}
		}

		private static Slot NewSlot()
		{
			GameObject go = new GameObject("Buff" + Slots.Count) { layer = UiLayer };
			go.transform.SetParent(_row, false);
			RectTransform rt = go.AddComponent<RectTransform>();
			rt.sizeDelta = new Vector2(IconSize, IconSize);

			Slot s = new Slot { Root = go };
			// Sibling order is draw order: disc, track, ring, icon, chip, then digits on top.
			s.Back = NewImage(go, "Back", "disc", 55.04f);
			s.Back.color = new Color(0.02f, 0.02f, 0.03f, 0.96f);
			s.Track = NewImage(go, "Track", "slotring", IconSize);
			s.Ring = NewImage(go, "Ring", "slotring", IconSize);
			s.Ring.type = Image.Type.Filled;
			s.Ring.fillMethod = Image.FillMethod.Radial360;
			s.Ring.fillOrigin = (int)Image.Origin360.Top;
			s.Ring.fillClockwise = false;                           // counter-clockwise from 12
			// The icon, then a small chip at its corner for the seconds left.
			s.Icon = NewImage(go, "Icon", "disc", IconSize * 0.84f);
			Image chip = NewImage(go, "Badge", "disc", 32f);
			chip.color = new Color(0.05f, 0.05f, 0.07f, 0.92f);
			chip.rectTransform.anchoredPosition = BadgeAt;
			s.Tens = NewImage(go, "Tens", "digit0", DigitHeight);
			s.Ones = NewImage(go, "Ones", "digit0", DigitHeight);
			s.Tens.rectTransform.sizeDelta = new Vector2(DigitHeight * 0.75f, DigitHeight);
			s.Ones.rectTransform.sizeDelta = new Vector2(DigitHeight * 0.75f, DigitHeight);
			Slots.Add(s);
			return s;
		}

		private static Image NewImage(GameObject parent, string name, string sprite, float size)
		{
			GameObject go = new GameObject(name) { layer = UiLayer };
			go.transform.SetParent(parent.transform, false);
			Image img = go.AddComponent<Image>();
			img.sprite = Art.Get(sprite, 100f);
			img.raycastTarget = false;
			img.preserveAspect = true;
			img.rectTransform.sizeDelta = new Vector2(size, size);
			return img;
		}

		private static void ShowNumber(Slot slot, string text)
		{
			const float colWidth = DigitHeight * 0.75f;
			// Digit centres are 15 + (-3.4) = 11.6 apart, each 5.8 either side of the chip's
			// centre.
			const float gap = -3.4f;       // the two digits overlap a little
			// Text is 0–99, so it is always one or two digits.
			if (text.Length >= 2)
			{
				slot.Tens.sprite = Art.Get("digit" + text[0].ToString(), 100f);
				slot.Ones.sprite = Art.Get("digit" + text[1].ToString(), 100f);
				slot.Tens.enabled = true;
				slot.Tens.rectTransform.anchoredPosition = BadgeAt + new Vector2(-(colWidth + gap) / 2f, 0f);
				slot.Ones.rectTransform.anchoredPosition = BadgeAt + new Vector2((colWidth + gap) / 2f, 0f);
			}
			else
			{
				slot.Ones.sprite = Art.Get("digit" + text[0].ToString(), 100f);
				slot.Tens.enabled = false;
				slot.Ones.rectTransform.anchoredPosition = BadgeAt;
			}
		}

		/// <summary>
		/// Puts the game's font on the text, with its own material, once one has been
		/// found; outlined on request.
		/// </summary>

		private static void SetFont(TextMeshProUGUI t, bool outline)
		{
			if (_font == null) return;
			t.font = _font;
			if (_font.material != null) t.fontSharedMaterial = _font.material;
			if (outline)
			{
				t.outlineWidth = 0.2f;
				t.outlineColor = new Color32(0, 0, 0, 255);
			}
		}

		private static TextMeshProUGUI NewText(RectTransform parent, string name, float size, bool outline = true)
		{
			GameObject go = new GameObject(name) { layer = UiLayer };
			go.transform.SetParent(parent, false);
			TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
			t.fontSize = size;
			t.color = Color.white;
			t.alignment = TextAlignmentOptions.Center;
			t.textWrappingMode = TextWrappingModes.NoWrap;
			t.overflowMode = TextOverflowModes.Overflow;
			t.richText = false;
			t.raycastTarget = false;
			if (_font != null) SetFont(t, outline);
			else if (outline) { t.outlineWidth = 0.2f; t.outlineColor = new Color32(0, 0, 0, 255); }
			return t;
		}

		/// <summary>
		/// Takes the font most of the game's live text uses, so the HUD looks like the
		/// rest of it. Until one is found the default font stays, and this is tried again.
		/// </summary>
		private static void TryGameFont(float now)
		{
			// Set before trying, so the exception path can push it out to 30s instead.
			_nextFontTry = now + 2f;
			try
			{
				Dictionary<IntPtr, (TMP_FontAsset Font, int Count)> counts = new Dictionary<IntPtr, (TMP_FontAsset Font, int Count)>();
				foreach (TextMeshProUGUI t in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>())
				{
					// The banner's own text is skipped so it can't vote for its current font.
					if (t == null || !t.isActiveAndEnabled || t == _banner) continue;
					TMP_FontAsset f = t.font;
					if (f == null) continue;
					// Keyed by the native object's pointer, so each asset counts once.
					counts.TryGetValue(f.Pointer, out (TMP_FontAsset Font, int Count) have);
					counts[f.Pointer] = (f, have.Count + 1);
				}
				if (counts.Count == 0) return;     // none loaded yet: keep the fallback
				// The most used font wins; on a tie, the stable sort keeps the first one met.
				_font = counts.Values.OrderByDescending(e => e.Count).First().Font;
				if (_banner != null) SetFont(_banner, outline: true);
				ModLog.Info("Trinket HUD uses the game's font '" + _font.name + "'.");
			}
			catch (Exception e) { _nextFontTry = now + 30f; ModLog.ErrorThrottled("font", e, now); }
		}
	}
}
