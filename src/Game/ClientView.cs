using System.Collections.Generic;
using SpellBrigadeTrinkets.Core;
using Unity.Netcode;
using UnityEngine;

namespace SpellBrigadeTrinkets.Game
{
	/// <summary>What the client is showing of an orb right now.</summary>
	internal sealed class ShownOrb
	{
		public OrbInfo Info;
		public float Since;
		public float BornGameTime;      // game time when it was first seen
	}

	/// <summary>One buff badge: whose, which, until when.</summary>
	internal sealed class ShownBuff
	{
		public ulong Client;
		public TrinketKind Kind;
		public float End;
		// The length the badge's ring drains from. `Key`/`Icon`/`Color` are for
		// buffs this mod doesn't have a kind for.
		public float Full;
		public string Key;
		public UnityEngine.Sprite Icon;
		public UnityEngine.Color Color;
	}

	internal static class ClientView
	{
		/// <summary>Orb snapshots are full state, so a scene change is just an empty dict.</summary>
		public static readonly Dictionary<int, ShownOrb> Orbs = new Dictionary<int, ShownOrb>();

		/// <summary>Timed buffs of every player, as the host reported them.</summary>
		public static readonly List<ShownBuff> Buffs = new List<ShownBuff>();

		/// <summary>
		/// Pickup texts to announce, for my own pickups and for ones that affect the
		/// whole team.
		/// </summary>
		public static readonly Queue<(TrinketKind, string)> Banners =
			new Queue<(TrinketKind, string)>();

		/// <summary>
		/// Reused on every snapshot rather than allocated per message.
		/// </summary>
		private static readonly HashSet<int> Keep = new HashSet<int>();
		private static readonly List<int> Drop = new List<int>();

		public static void Clear()
		{
			Orbs.Clear();
			Buffs.Clear();
			Banners.Clear();
			TrinketsBuffApi.Shown.Clear();
		}

		public static void Handle(TrinketMessage m)
		{
			// Unscaled time stamps orbs and sounds; buff ends use Time.time, which BuffHud
			// compares against.
			float unscaled = Time.unscaledTime;

			ulong me = Net.LocalClientId(Net.Manager);

			switch (m.Type)
			{
				case MessageType.Orbs:
				{
					Keep.Clear();
					foreach (OrbInfo o in m.Orbs)
					{
						Keep.Add(o.Id);
						// A known orb gets new info but keeps its Since and birth time, and makes
						// no spawn sound.
						if (Orbs.TryGetValue(o.Id, out ShownOrb have)) have.Info = o;
						else
						{
							Orbs[o.Id] = new ShownOrb { Info = o, Since = unscaled, BornGameTime = Time.time };
							Sounds.Spawned(new Vector3(o.X, o.Y, o.Z), unscaled);
						}
					}
					// Orbs missing from the snapshot are removed. Ids are collected first, since
					// the dictionary can't change while it is enumerated.
					Drop.Clear();
					foreach (int id in Orbs.Keys)
					{
						if (!Keep.Contains(id)) Drop.Add(id);
					}
					foreach (int id in Drop) Orbs.Remove(id);
					break;
				}
				case MessageType.Taken:
				{
					Orbs.Remove(m.OrbId);
					long fx = Timing.Begin();
					// Burst is the fallback when PickupFx doesn't play anything.
					if (!PickupFx.Play(m.Client, m.Kind, Time.time)) OrbRenderer.Burst(m.OrbId, m.Kind);
					Timing.End("view/pickup-fx", fx, Time.unscaledTime);
					TrinketDef def = Trinkets.Of(m.Kind);
					if (m.Client == me ||
						def.Target == TrinketTarget.Team)
						Banners.Enqueue((m.Kind, def.Name + "  " + TrinketRules.EffectLine(def, ModConfig.Tuning(m.Kind))));
					// My own pickup: let the test hotkeys take a shot of it shortly after.
					if (m.Client == me)
					{
						TestHotkeys.ShootSoon(unscaled, 0.5f, "pickup-" + m.Kind);
					}
					break;
				}
				case MessageType.Buff:
				{
					ShownBuff mine = null;
					// Refreshes update the existing entry, so there is at most one per client and
					// kind.
					foreach (ShownBuff b in Buffs) if (b.Client == m.Client && b.Kind == m.Kind) mine = b;
					if (mine == null) { mine = new ShownBuff { Client = m.Client, Kind = m.Kind }; Buffs.Add(mine); }
					// SecondsLeft is relative, so the end is set on this client's own clock.
					mine.End = Time.time + m.SecondsLeft;
					mine.Full = m.FullSeconds;
					break;
				}
				case MessageType.Permanent:
				{
					if (m.AllClients || m.Client == me)
						Effects.ApplyPermanentLocal(m.Kind, m.Amount, unscaled);
					break;
				}
			}
		}

		public static void Update()
		{
			float now = Time.time;
			// Walks backwards so RemoveAt doesn't skip the next entry.
			for (int i = Buffs.Count - 1; i >= 0; i--)
				if (Buffs[i].End <= now) Buffs.RemoveAt(i);
		}
	}
}
