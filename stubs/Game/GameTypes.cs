// Stand-in for the game's own types (its Assembly-CSharp, global namespace), written from the mod's
// calls: the wizards and their stats, the player manager, the buff applier and the wizard's buff
// effects, the pickups and their sounds, the map's free spots, the health bar, the enemies and the
// run's elite types. The mission that the game would build from them is built by whoever plays the
// game's part (see StandInMission).
using System;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public enum StatType { MaxHealth, MovementSpeed, FireRate, Size, XPGain, Rerolls, MoveSpeedModifier, CriticalChance }

public enum EnemyType { Skeleton, Golem = 3, Wraith, Ogre }

/// <summary>The one live instance of a game manager.</summary>
public class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    public static T Instance => FindObjectOfType<T>();
}

public class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
{
    public static T Instance => FindObjectOfType<T>();
}

public class HealthContainer : MonoBehaviour
{
    public float MaxHealth = 100f;
    public float CurrentHealth = 100f;

    public void Damage(float amount) => CurrentHealth = Mathf.Max(0f, CurrentHealth - amount);
}

public class EnemyHealthContainer : HealthContainer { }

public class Enemy : NetworkBehaviour
{
    public EnemyType EnemyType;
    private float _diedAt = -1f;

    /// <summary>A dead enemy lies a moment before the game takes its body away.</summary>
    public void Update()
    {
        var health = GetComponent<EnemyHealthContainer>();
        if (health == null || health.CurrentHealth > 0f) return;
        if (_diedAt < 0f) _diedAt = Time.time;
        else if (Time.time - _diedAt >= 1f) Destroy(gameObject);
    }
}

/// <summary>One wizard's stats: base values, lasting modifiers, and timed percent buffs.</summary>
public class PlayerStats : MonoBehaviour
{
    private readonly Dictionary<StatType, float> _base = new()
    {
        [StatType.MaxHealth] = 100f, [StatType.MovementSpeed] = 5f, [StatType.FireRate] = 1f, [StatType.Size] = 1f,
        [StatType.XPGain] = 1f, [StatType.Rerolls] = 2f, [StatType.MoveSpeedModifier] = 1f, [StatType.CriticalChance] = 0.05f,
    };

    private readonly List<StaticStatModifier> _modifiers = new();
    private readonly List<(StatType Stat, float Percent, float Until)> _timed = new();

    public float InvulnerableUntil;
    public bool IsInvulnerable => Time.time < InvulnerableUntil;

    public void AddModifier(StaticStatModifier modifier) => _modifiers.Add(modifier);

    internal void AddTimed(StatType stat, float percent, float seconds) => _timed.Add((stat, percent, Time.time + seconds));

    public float Get(StatType stat)
    {
        var flat = _base.TryGetValue(stat, out var b) ? b : 0f;
        foreach (var m in _modifiers) if (m.StatType == stat) flat += m.Value;
        var percent = 0f;
        foreach (var t in _timed) if (t.Stat == stat && Time.time < t.Until) percent += t.Percent;
        return flat * (1f + percent / 100f);
    }
}

public class StaticStatModifier : Il2CppSystem.Object
{
    public StatType StatType;
    public float Value;
}

/// <summary>A wizard's body.</summary>
public class GameplayPlayer : NetworkBehaviour
{
    public int Gold;

    public HealthContainer HealthContainer => GetComponent<HealthContainer>();
    public PlayerStats Stats => GetComponent<PlayerStats>();

    public void AddGold(int amount) => Gold += amount;
}

/// <summary>A player in the session, and the body they play now.</summary>
public class GameplayPlayerIdentity : NetworkBehaviour
{
    public NetworkObject currentGameplayPlayer;
}

public class GameplayPlayerManager : Singleton<GameplayPlayerManager>
{
    public Il2CppSystem.Collections.Generic.List<GameplayPlayerIdentity> Identities = new();

    public GameplayPlayer PlayerFor(ulong client)
    {
        foreach (var id in Identities)
            if (id != null && id.OwnerClientId == client && id.currentGameplayPlayer != null)
                return id.currentGameplayPlayer.GetComponent<GameplayPlayer>();
        return null;
    }

    public float GetStatFor(ulong client, StatType stat)
    {
        var stats = PlayerFor(client)?.Stats;
        return stats != null ? stats.Get(stat) : 0f;
    }
}

/// <summary>Which effect plays on a wizard for which stat's buff.</summary>
public class PickupBuffEffectPlayer : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<StatEffectBinding> statEffects = new();

    public class StatEffectBinding : Il2CppSystem.ValueType
    {
        public StatType StatType;
        public ParticleSystem Effect;
    }

    /// <summary>Throws when the list has no effect for the stat, as the game does.</summary>
    public void PlayEffectFor(StatType stat)
    {
        foreach (var b in statEffects)
            if (b.StatType == stat && b.Effect != null) { b.Effect.Play(true); return; }
        throw new KeyNotFoundException($"No buff effect for {stat}");
    }
}

/// <summary>Lands buffs on wizards: the stat changes for its seconds and the wizard's effect plays.</summary>
public class BuffApplier : MonoBehaviour
{
    public void ApplyStatBuff(ulong client, StatType stat, float amount, float seconds)
    {
        var player = Singleton<GameplayPlayerManager>.Instance?.PlayerFor(client) ?? throw new ArgumentException($"No wizard for client {client}");
        player.GetComponentInChildren<PickupBuffEffectPlayer>().PlayEffectFor(stat);
        player.Stats.AddTimed(stat, amount, seconds);
    }

    public void ApplyInvincibilityBuff(ulong client, float seconds)
    {
        var player = Singleton<GameplayPlayerManager>.Instance?.PlayerFor(client) ?? throw new ArgumentException($"No wizard for client {client}");
        player.Stats.InvulnerableUntil = Mathf.Max(player.Stats.InvulnerableUntil, Time.time + seconds);
    }
}

/// <summary>The health potion; its model turns on the spot.</summary>
public class HealthPickup : MonoBehaviour
{
    public Transform model;
    public float spinDegrees = 60f;

    public void Update()
    {
        if (model != null) model.localRotation = Quaternion.Euler(0f, spinDegrees * Time.deltaTime, 0f) * model.localRotation;
    }
}
public class MagnetPickup : MonoBehaviour { }

public class HealthPickupSoundPlayer : MonoBehaviour { public EventReference spawnSound; }
public class MagnetPickupSoundPlayer : MonoBehaviour { public EventReference spawnSound; }
public class ArtifactChestSoundPlayer : MonoBehaviour { public EventReference spawnSound; }

/// <summary>Free spots on the map, around a point.</summary>
public class MapPositionProvider : MonoBehaviour
{
    private readonly System.Random _random = new();

    public bool IsReady = true;

    public Vector3 GetRandomPosition(Vector3 around, float minDistance, float maxDistance)
    {
        var angle = (float)(_random.NextDouble() * Math.PI * 2.0);
        var distance = minDistance + (float)_random.NextDouble() * (maxDistance - minDistance);
        return around + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
    }
}

/// <summary>Lives exactly as long as a mission.</summary>
public class PickupSpawner : NetworkSingleton<PickupSpawner>
{
    public MapPositionProvider mapPositionProvider;
}

public class PlayerHealthDisplay : MonoBehaviour
{
    public Image bar;
    public GameObject leftCorner;
    public GameObject rightCorner;
}

public class EliteEnemyConfiguration : Il2CppSystem.Object
{
    public Il2CppSystem.Collections.Generic.List<WeightedEnemy> weightedEnemies = new();
    public Il2CppSystem.Collections.Generic.List<WeightedEnemy> weightedEnemiesAfterFirstCycle = new();

    public class WeightedEnemy : Il2CppSystem.Object
    {
        public EnemyType Enemy;
    }
}

public class RunConfiguration : Il2CppSystem.Object
{
    public Il2CppSystem.Collections.Generic.List<EliteEnemyConfiguration> EliteEnemies = new();
}

/// <summary>The run in progress.</summary>
public class RunManager : Singleton<RunManager>
{
    public RunConfiguration CurrentRunConfiguration;
}
