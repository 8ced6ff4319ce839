using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RockyCompanion;

/// <summary>
/// HostUpdate picks at most one enemy per pass to shout at; ApplyShout plays the shout and stuns
/// it.
/// </summary>
internal static class Fend
{
    /// <summary>How long each one stays stopped, on the shout that gets it.</summary>
    private static readonly Dictionary<string, float> Unkillable = new()
    {
        ["SpringManAI"] = 6f, ["JesterAI"] = 4f, ["BlobAI"] = 6f,
        ["ForestGiantAI"] = 4f, ["RadMechAI"] = 4f, ["ClaySurgeonAI"] = 4f,
    };

    /// <summary>Enemies he only warns about and doesn't shout at while tactics are on.</summary>
    private static readonly HashSet<string> WarnOnly = new()
    {
        "SandWormAI", "RedLocustBees", "DoublewingAI", "DocileLocustBeesAI",
        "PufferAI",
        "CentipedeAI",
        "FlowerSnakeEnemy",
    };
    private static readonly HashSet<string> Warned = new();
    private static float _nextShout, _nextKillable, _nextCheck, _nextGhost;
    /// <summary>
    /// Looked up once; if the method isn't found this stays null and LocalGhost does nothing.
    /// </summary>
    private static readonly MethodInfo StopChasing =
        AccessTools.Method(typeof(DressGirlAI), "StopChasing");

    /// <summary>
    /// Turning to a new level means everyone there is new, so any wait left over from the old one goes.
    /// </summary>
    public static void Reset()
    {
        // Warned is left alone, so an unstunnable enemy is logged only once per session.
        _nextGhost = _nextCheck = _nextKillable = _nextShout = 0;
    }

    public static void HostUpdate(Rocky rocky)
    {
        // The 0.25 s check rate is kept apart from the shout cooldown, so a stun that didn't take
        // can be retried after 0.5 s.
        if (Time.time < _nextCheck) return;
        _nextCheck = Time.time + 0.25f;
        if (Time.time < _nextShout) return;
        if (Tactics.DogsNear) return;
        var rm = RoundManager.Instance; var ss = StartOfRound.Instance;
        if (rm == null || ss == null || rm.SpawnedEnemies == null) return;
        var me = rocky.transform.position;
        var players = ss.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead
            && Vector3.Distance(p.transform.position, me) < 15f).ToList();
        if (players.Count == 0) return;

        // The names the player has listed to be fended off, read only when needed.
        HashSet<string> listed = null;
        foreach (var ai in rm.SpawnedEnemies)
        {
            if (ai == null || ai.isEnemyDead || ai.enemyType == null) continue;
            var fromMe = Vector3.Distance(ai.transform.position, me);
            if (fromMe > 12f) continue;
            var cls = ai.GetType().Name;
            // The Ghost Girl is handled in LocalGhost.
            if (cls == "DressGirlAI") continue;
            // With tactics on, these are only warned about.
            if (Plugin.Tactics.Value && WarnOnly.Contains(cls)) continue;
            if (cls == "HoarderBugAI" && ai.currentBehaviourStateIndex != 2) continue; // not at us yet

            // Anything not in the list is shouted at only if it's named in the config or fighting killable ones is on.
            var killable = !Unkillable.TryGetValue(cls, out var stun);
            if (killable)
            {
                // Built at most once per pass and only if such an enemy gets this far; matching
                // ignores case and blank entries are dropped, so "Thumper, ,Bunker Spider" gives
                // two names.
                listed ??= new(Plugin.FendOffNames.Value.Split(',')
                    .Select(s => s.Trim()).Where(s => s.Length > 0), System.StringComparer.OrdinalIgnoreCase);
                // A name from the config bypasses both FightKillable and the killable cooldown.
                if (!listed.Contains(ai.enemyType.enemyName)
                    && (!Plugin.FightKillable.Value || Time.time < _nextKillable)) continue;
                stun = cls == "HoarderBugAI"
                    ? 2f
                    : 4f;
            }

            if (!ai.enemyType.canBeStunned)
            {
                if (Warned.Add(ai.enemyType.enemyName))
                    Plugin.Log.LogInfo($"Rocky: {ai.enemyType.enemyName} can't be stunned, so he won't shout at it.");
                continue;
            }
            // Skips one already stunned, or whose post-stun invincibility timer hasn't dropped
            // below zero.
            if (ai.stunNormalizedTimer > 0 || ai.postStunInvincibilityTimer >= 0) continue;

            // Only when it's hunting one of us, or it's close to him and near or heading for one of us.
            if (!players.Any(p => Hunting(ai, cls, p) || fromMe <= 8f
                && (Vector3.Distance(ai.transform.position, p.transform.position) < 6f
                    || ai.targetPlayer == p && ai.movingTowardsTargetPlayer)))
                continue;
            // The config cooldown is floored at 3 s: a setting of 1 still waits 3 s.
            _nextShout = Time.time + Mathf.Max(3f, Plugin.FendCooldown.Value);
            if (killable) _nextKillable = Time.time + Mathf.Max(3f, Plugin.FendCooldown.Value);
            Plugin.Log.LogInfo($"Rocky: shouts at {ai.enemyType.enemyName} ({stun:0} s stun).");
            rm.PlayAudibleNoise(me, 25f, 0.8f);
            Net.Shout(ai.NetworkObjectId, stun);
            // If the stun didn't take, try again soon rather than waiting out the cooldown.
            if (ai.stunNormalizedTimer <= 0)
            {
                Plugin.Log.LogInfo($"Rocky: the stun on {ai.enemyType.enemyName} didn't take; he'll shout again.");
                // Clearing _nextKillable lets an unlisted enemy be tried again on the retry as
                // well.
                _nextShout = Time.time + 0.5f;
                if (killable) _nextKillable = 0;
            }
            // One shout per pass, at the first enemy that qualifies.
            break;
        }
    }

    /// <summary>Whether the enemy is actively after the given player.</summary>
    private static bool Hunting(EnemyAI ai, string cls, PlayerControllerB p)
    {
        // Only these classes can count as hunting; any other is shouted at only when it's within 8
        // m of him and near or heading for a player.
        int s = ai.currentBehaviourStateIndex; var dist = Vector3.Distance(ai.transform.position, p.transform.position);
        return cls switch
        {
            "SpringManAI" => s == 1 && (ai.targetPlayer == p || dist < 12f),
            "JesterAI" => s >= 1 && dist < 15f,
            "ForestGiantAI" => ai.inSpecialAnimationWithPlayer == p || (s == 1 && dist < 15f),
            "MaskedPlayerEnemy" => ai.inSpecialAnimationWithPlayer == p,
            "ButlerEnemyAI" => s == 2 && dist < 12f,
            _ => false,
        };
    }

    /// <summary>Plays his shout and stuns the enemy it was aimed at.</summary>
    public static void ApplyShout(ulong enemyId, float seconds)
    {
        // The shout plays even if the enemy can no longer be found.
        Rocky.Instance?.Shout();
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(enemyId, out var no)) return;
        var ai = no.GetComponentInChildren<EnemyAI>();
        if (ai == null || ai.isEnemyDead) return;
        ai.SetEnemyStunned(true, seconds);

        // Only a client retries here, and only while Rocky exists to run the coroutine.
        if (ai.stunNormalizedTimer <= 0 && !nm.IsServer && Rocky.Instance != null)
            Rocky.Instance.StartCoroutine(StunSoon(ai, seconds));
    }

    /// <summary>
    /// Waits up to a second for the enemy to come out of its post-stun invincibility, then stuns it.
    /// Stops early if it's gone, dead or already stunned.
    /// </summary>
    private static System.Collections.IEnumerator StunSoon(EnemyAI ai, float seconds)
    {
        // Checks come after each yield, so the first is a frame later; at most about a second's
        // worth of frames.
        for (float t = 0; t < 1f; t += Time.deltaTime)
        {
            yield return null;
            if (ai == null || ai.isEnemyDead || ai.stunNormalizedTimer > 0) yield break;
            if (ai.postStunInvincibilityTimer < 0) { ai.SetEnemyStunned(true, seconds); yield break; }
        }
    }

    /// <summary>Shouts away a Ghost Girl chasing the local player while he's close by.</summary>
    public static void LocalGhost(Rocky rocky)
    {
        // Runs for the local player with its own cooldown, also floored at 3 s.
        if (Time.time < _nextGhost || StopChasing == null) return;
        var p = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        var rm = RoundManager.Instance;
        if (p == null || p.isPlayerDead || rm == null || rm.SpawnedEnemies == null) return;
        if (Vector3.Distance(p.transform.position, rocky.transform.position) > 10f) return;
        foreach (var ai in rm.SpawnedEnemies)
        {
            if (ai is not DressGirlAI dress || dress.hauntingPlayer != p) continue;
            // Only a ghost in state 1, within 12 m of the player, while the player is within 10 m
            // of him.
            if (dress.currentBehaviourStateIndex != 1) continue;
            if (Vector3.Distance(dress.transform.position, p.transform.position) > 12f) continue;

            _nextGhost = Time.time + Mathf.Max(3f, Plugin.FendCooldown.Value);
            Plugin.Log.LogInfo("Rocky: shouts the Ghost Girl away.");
            rocky.Shout();
            StopChasing.Invoke(dress, null);
            return;
        }
    }
}

/// <summary>
/// A player who is alone but near an awake Rocky outside the ship phase isn't treated as alone,
/// and their insanity eases back towards zero instead of rising.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), "SetPlayerSanityLevel")]
internal static class CompanyPatch
{
    /// <summary>
    /// Saves insanity before the game's update so Postfix can replace that update.
    /// </summary>
    private static void Prefix(PlayerControllerB __instance, out float __state) => __state = __instance.insanityLevel;

    private static void Postfix(PlayerControllerB __instance, float __state)
    {
        if (!Plugin.Company.Value || !__instance.isPlayerAlone || __instance.insanitySpeedMultiplier <= 0) return;
        var rocky = Rocky.Instance;
        if (rocky == null || !rocky.IsAwake
            || Vector3.Distance(rocky.transform.position, __instance.transform.position) > 10f) return;
        var ss = StartOfRound.Instance;
        if (ss == null || ss.inShipPhase) return;

        __instance.isPlayerAlone = false;
        __instance.insanitySpeedMultiplier = -1f;
        // Insanity falls by one per second from its value before the call; e.g. 20 becomes 19.98
        // over a 0.02 s frame.
        __instance.insanityLevel = Mathf.MoveTowards(__state, 0f, Time.deltaTime);
    }
}
