// Stand-in for the game's enemy assets and RoundManager's enemy spawning, plus the host's commands that place enemies (the game, not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// The game's enemy kinds, loaded once (Resources.FindObjectsOfTypeAll&lt;EnemyType&gt;() finds them),
/// each with an inactive prefab; spawning clones the prefab as RoundManager.SpawnEnemyGameObject does.
/// Enemies placed here are numbered in spawn order from 0 for the example's `enemy N ...` commands.
/// </summary>
public static class Enemies
{
    private static readonly (Type Cls, string Name, bool Dies, bool Stuns, EnemySize Size, float Height)[] Kinds =
    {
        (typeof(SpringManAI), "Spring", false, true, EnemySize.Medium, 2.6f),
        (typeof(CrawlerAI), "Thumper", true, true, EnemySize.Medium, 1.2f),
        (typeof(ForestGiantAI), "Forest Keeper", true, true, EnemySize.Giant, 9f),
        (typeof(FlowermanAI), "Bracken", true, true, EnemySize.Medium, 2.2f),
        (typeof(NutcrackerEnemyAI), "Nutcracker", true, true, EnemySize.Medium, 2.5f),
        (typeof(HoarderBugAI), "Hoarding bug", true, true, EnemySize.Tiny, 0.8f),
        (typeof(CentipedeAI), "Snare flea", true, true, EnemySize.Tiny, 0.4f),
        (typeof(PufferAI), "Spore lizard", true, true, EnemySize.Tiny, 0.9f),
        (typeof(FlowerSnakeEnemy), "Tulip snake", true, true, EnemySize.Tiny, 0.5f),
        (typeof(DressGirlAI), "Ghost Girl", false, false, EnemySize.Medium, 1.4f),
        (typeof(MouthDogAI), "Eyeless dog", true, true, EnemySize.Medium, 1.4f),
        (typeof(ButlerEnemyAI), "Butler", true, true, EnemySize.Medium, 2.4f),
        (typeof(JesterAI), "Jester", false, true, EnemySize.Medium, 2.2f),
        (typeof(BlobAI), "Hygrodere", false, true, EnemySize.Medium, 1f),
        (typeof(RadMechAI), "Old Bird", false, true, EnemySize.Giant, 8f),
        (typeof(ClaySurgeonAI), "Barber", false, true, EnemySize.Medium, 2.4f),
        (typeof(SandWormAI), "Earth Leviathan", false, false, EnemySize.Giant, 6f),
        (typeof(RedLocustBees), "Circuit bees", false, false, EnemySize.Tiny, 1f),
        (typeof(DoublewingAI), "Manticoil", true, true, EnemySize.Tiny, 0.6f),
        (typeof(DocileLocustBeesAI), "Roaming locusts", false, false, EnemySize.Tiny, 1f),
        (typeof(MaskedPlayerEnemy), "Masked", true, true, EnemySize.Medium, 1.8f),
        (typeof(LassoManAI), "Lasso", true, true, EnemySize.Medium, 2.4f),
        (typeof(ButlerBeesEnemyAI), "Mask hornets", false, false, EnemySize.Tiny, 1f),
    };
    private static Dictionary<string, EnemyType> _types;
    private static readonly List<EnemyAI> Placed = new();

    /// <summary>The game loads its enemy assets at start; the moon calls this (again is harmless).</summary>
    public static void LoadTypes()
    {
        if (_types != null && _types.Values.All(t => t != null && t.enemyPrefab != null)) return;
        _types = new();
        foreach (var k in Kinds)
        {
            var t = ScriptableObject.CreateInstance<EnemyType>();
            t.name = t.enemyName = k.Name;
            t.canDie = k.Dies; t.canBeStunned = k.Stuns; t.EnemySize = k.Size;
            var go = new GameObject(k.Cls.Name);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.layer = 19;   // Enemies
            go.AddComponent<NetworkObject>();
            var box = go.AddComponent<BoxCollider>();
            var w = Mathf.Min(k.Height, 1.2f);
            box.size = new Vector3(w, k.Height, w);
            box.center = new Vector3(0f, k.Height / 2f, 0f);
            go.AddComponent<NavMeshAgent>().speed = k.Size == EnemySize.Tiny ? 3.5f : 5f;
            ((EnemyAI)go.AddComponent(k.Cls)).enemyType = t;
            t.enemyPrefab = go;
            _types[k.Cls.Name] = t;
        }
    }

    /// <summary>RoundManager.SpawnEnemyGameObject's work: clone the prefab there, facing yaw, spawn it on the network and list it.</summary>
    public static EnemyAI SpawnFromType(EnemyType type, Vector3 at, float yaw)
    {
        var go = UnityEngine.Object.Instantiate(type.enemyPrefab, at, Quaternion.Euler(0f, yaw, 0f));
        go.name = type.enemyPrefab.name;
        go.SetActive(true);
        var ai = go.GetComponent<EnemyAI>();
        ai.enemyType = type;
        ai.agent = go.GetComponent<NavMeshAgent>();
        ai.serverPosition = at;
        go.GetComponent<NetworkObject>().Spawn(true);
        RoundManager.Instance?.SpawnedEnemies.Add(ai);
        return ai;
    }

    /// <summary>The example's `enemy CLASS X Y Z [state N] [target ID]`: numbered from 0 in spawn order.</summary>
    public static EnemyAI Spawn(string className, Vector3 at, int state = 0, ulong? target = null)
    {
        LoadTypes();
        if (!_types.TryGetValue(className, out var type))
            throw new ArgumentException($"no enemy class '{className}' (known: {string.Join(", ", _types.Keys)})");
        var ai = SpawnFromType(type, at, 0f);
        Placed.Add(ai);
        ai.SwitchToBehaviourState(state);
        if (target.HasValue) Target(ai, target);
        return ai;
    }

    /// <summary>Enemy number n (in spawn order); null if there is none or it is gone.</summary>
    public static EnemyAI Get(int n) => n >= 0 && n < Placed.Count && Placed[n] != null ? Placed[n] : null;

    /// <summary>The example's `status`: a line for each placed enemy still there.</summary>
    public static IEnumerable<string> Status() => Placed.Select((ai, n) => ai == null ? null : FormattableString.Invariant(
        $"enemy {n}: {ai.GetType().Name} state {ai.currentBehaviourStateIndex} at ({ai.transform.position.x:F1}, {ai.transform.position.y:F1}, {ai.transform.position.z:F1})")
        + (ai.isEnemyDead ? ", dead" : ai.stunNormalizedTimer > 0f ? FormattableString.Invariant($", stunned {ai.stunNormalizedTimer:F1} s") : ""))
        .Where(l => l != null);

    /// <summary>`enemy N at X Y Z`: it stands there at once.</summary>
    public static void MoveTo(EnemyAI ai, Vector3 at)
    {
        ai.transform.position = at;
        ai.serverPosition = at;
        if (ai.agent != null && ai.agent.enabled) ai.agent.Warp(at);
    }

    /// <summary>`enemy N target ID`: it goes after that crew member (null: nobody).</summary>
    public static void Target(EnemyAI ai, ulong? id)
    {
        var p = id.HasValue && StartOfRound.Instance != null
            ? StartOfRound.Instance.allPlayerScripts.FirstOrDefault(x => x != null && x.actualClientId == id.Value) : null;
        if (id.HasValue && p == null) throw new ArgumentException($"no player {id}");
        ai.targetPlayer = p;
        ai.movingTowardsTargetPlayer = p != null;
        if (ai is ForestGiantAI g) g.chasingPlayer = p;
        if (ai is DressGirlAI d) d.hauntingPlayer = p;
    }

    /// <summary>Removes every placed enemy and landmine, for a fresh start (tests).</summary>
    public static void Clear()
    {
        var all = Placed.Concat(RoundManager.Instance?.SpawnedEnemies ?? new List<EnemyAI>()).Distinct();
        foreach (var ai in all.ToList())
            if (ai != null) UnityEngine.Object.Destroy(ai.gameObject);
        Placed.Clear();
        RoundManager.Instance?.SpawnedEnemies.Clear();
        foreach (var lm in UnityEngine.Object.FindObjectsOfType<Landmine>()) UnityEngine.Object.Destroy(lm.gameObject);
    }
}
