using System.Collections.Generic;
using UnityEngine;

namespace RockyCompanion;

/// <summary>
/// Polled every frame but does its work at most every half second; warns only about the single
/// nearest living enemy on his own level.
/// </summary>
internal sealed class Senses
{
    /// <summary>Enemies he never warns about.</summary>
    private static readonly HashSet<string> Ignore = new(System.StringComparer.Ordinal)
    {
        "DoublewingAI",
        "DocileLocustBeesAI",
    };

    private float _next;
    private EnemyAI _last;
    /// <summary>The tier we last said anything at, and how far off the nearest enemy was on the last pass.</summary>
    private float _lastDist = -1f;
    private int _lastTier = -1;
    /// <summary>When he last gave a warning.</summary>
    private float _lastSaid = -100f;
    /// <summary>When the same warning may be given again.</summary>
    private float _repeatAt;

    internal static int Count;
    internal static string LastWord;

    public void Update(Rocky rocky)
    {
        if (!Plugin.Warnings.Value || Time.time < _next) return;
        _next = Time.time + 0.5f;
        var rm = RoundManager.Instance;
        if (rm == null || rm.SpawnedEnemies == null) return;
        var me = rocky.transform.position;
        // One check for whether we're in the dungeon, rather than one per enemy.
        var inside = me.y < -80f;
        var radius = Mathf.Max(4f, Plugin.WarningRadius.Value);
        EnemyAI nearest = null; var dist = radius;
        foreach (var ai in rm.SpawnedEnemies)
        {
            if (ai == null || ai.isEnemyDead || Ignore.Contains(ai.GetType().Name)) continue;
            // An enemy counts only when it's on the same side of y = -80 as him, so one in the
            // dungeon never sets him off outside.
            if (ai.transform.position.y < -80f != inside) continue;
            var d = Vector3.Distance(ai.transform.position, me);
            // With tactics on, a Forest Giant is worth hearing about from further off.
            var r = ai is ForestGiantAI && Plugin.Tactics.Value ? Mathf.Max(radius, 30f) : radius;
            // Since dist starts at the radius, the first enemy found only has to be inside its own
            // range; a Forest Giant at 25 m can be picked with a 15 m radius.
            if (d >= r || (nearest != null && d >= dist)) continue;
            nearest = ai; dist = d;
        }
        if (nearest == null) { _last = null; _lastTier = -1; return; }
        // Needs the same enemy as last pass, at least 0.5 m nearer; the -1 start rules out the
        // first pass.
        var approaching = nearest == _last && _lastDist > 0 && dist < _lastDist - 0.5f;
        var dogs = Tactics.DogsNear;
        // Example: 5 m gives warn_near, 10 m warn_mid, 14 m warn_far; dogs nearby turn any of them
        // into danger.
        var word = Lethal(nearest) || dogs ? "danger" : dist < 7f ? "warn_near" : dist < 12f ? "warn_mid" : "warn_far";
        var tier = word == "danger" ? 3 : word == "warn_near" ? 2 : word == "warn_mid" ? 1 : 0;
        var escalated = nearest != _last || tier > _lastTier;
        // A new enemy or a higher tier is said after a short gap since his last warning;
        // anything else waits for the repeat time.
        var since = Time.time - _lastSaid;
        // Held-back passes keep _last and _lastTier at the enemy and tier last said, so a new
        // enemy or a rise is measured against what he actually said.
        if (!(escalated ? since >= 1.5f * Voice.Scale : Time.time >= _repeatAt))
        {
            _next = Time.time + 0.5f;
            if (nearest == _last) _lastDist = dist;
            return;
        }
        _last = nearest; _lastDist = dist; _lastTier = tier;
        // Example: warn_mid closing in repeats after 2.5 × 0.7 = 1.75 s, times Voice.Scale; dogs
        // always make it 4 s.
        var rep = word == "danger" || word == "warn_near" ? 1.5f : word == "warn_mid" ? 2.5f : 4f;
        if (approaching) rep *= 0.7f;     // a thing closing in warrants prompter notice
        if (dogs) rep = 4f;
        _repeatAt = Time.time + rep * Voice.Scale;
        _lastSaid = Time.time;
        _next = Time.time + 0.5f;
        Count++; LastWord = word; Voice.NoteLocal(warning: true);
        rocky.Speak(word, Random.Range(0, int.MaxValue), warning: true, quiet: dogs);
    }

    /// <summary>Enemies that always get the "danger" warning.</summary>
    private static bool Lethal(EnemyAI ai) => ai.GetType().Name switch
    {
        "ForestGiantAI" or "RadMechAI" or "SandWormAI" => true,
        "MaskedPlayerEnemy" => Plugin.Tactics.Value,
        "JesterAI" => ai.currentBehaviourStateIndex >= 1,
        "NutcrackerEnemyAI" => ai.currentBehaviourStateIndex == 2,
        _ => false,
    };
}
