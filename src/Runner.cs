using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace RockyCompanion;

/// <summary>
/// The bit that watches the world each half-second: keeps Rocky spawned while his upgrade is bought, or out of the game,
/// and answers the Mod Menu's "spawn enemy" actions. Worst-case under half a second late, one cheap scan.
/// </summary>
internal class Runner : MonoBehaviour
{
    private const string TestEnemy = "Spring";
    private float _nextCheck;

    private void Update()
    {
        // Time.unscaledTime keeps the half-second check running while the game is paused or the
        // time scale is zero.
        if (Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + 0.5f;

        var round = StartOfRound.Instance;
        // If any condition fails, such as leaving the round or losing the upgrade, a spawned Rocky
        // is removed on the next check.
        bool wanted = round != null && Net.Online && Assets.Model != null && Store.Unlocked;
        if (wanted && Rocky.Instance == null) Rocky.Spawn();
        else if (!wanted && Rocky.Instance != null)
        {
            Plugin.Log.LogInfo("Rocky: upgrade gone, removing him.");
            Rocky.Despawn();
        }
        // Runs on every check while a round exists, whether or not Rocky is wanted.
        if (round != null) Net.Register();
    }

    /// <summary>Null if spawning is possible now, else the reason - no surface can be found from orbit.</summary>
    internal static string SpawnUnavailable()
    {
        var round = StartOfRound.Instance;
        return RoundManager.Instance == null || round == null || round.inShipPhase || !round.shipHasLanded
            ? "land first" : null;
    }

    internal static string SpawnEnemy(PlayerControllerB player)
    {
        var rm = RoundManager.Instance;
        var round = StartOfRound.Instance;
        if (rm == null || round == null || round.inShipPhase || !round.shipHasLanded)
        {
            Plugin.Log.LogWarning("Rocky spawn: land first.");
            return null;
        }
        var type = (from t in Resources.FindObjectsOfTypeAll<EnemyType>() where t != null && t.enemyName == TestEnemy && t.enemyPrefab != null select t).FirstOrDefault();
        if (type == null)
        {
            Plugin.Log.LogWarning($"Rocky spawn: no '{TestEnemy}' enemy type.");
            return null;
        }
        // Flattening the facing means looking up or down still aims at a point level with the
        // player.
        var ahead = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
        // Searches within 4 m of the point 7 m ahead for a navmesh spot.
        var spot = rm.GetNavMeshPosition(player.transform.position + ahead * 7f, default(NavMeshHit), 4f, -1);
        if (!rm.GotNavMeshPositionResult)
        {
            Plugin.Log.LogWarning("Rocky spawn: no floor 7 m ahead.");
            if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip("Rocky", "No floor 7 m ahead. Face open floor and try again.");
            return null;
        }
        // Only the yaw of the reversed direction is used, so the enemy spawns facing back toward
        // the player.
        rm.SpawnEnemyGameObject(spot, Quaternion.LookRotation(-ahead).eulerAngles.y, -1, type);
        Plugin.Log.LogInfo($"Rocky: {TestEnemy} spawned at {spot} (Mod Menu).");
        return "spawned a Coil-head";
    }
}
