// Stand-in for the game's KillLocalPlayer volume (the game, not available here).
using GameNetcodeStuff;
using UnityEngine;

/// <summary>
/// Sits on a trigger box (the moon puts one at the bottom of its pit): the local player, or an
/// enemy that can die, whose position is inside the box dies. Checked each frame, as a trigger would.
/// </summary>
public class KillLocalPlayer : MonoBehaviour
{
    private void Update()
    {
        var box = GetComponent<Collider>();
        if (box == null) return;
        var b = box.bounds;
        var gm = GameNetworkManager.Instance;
        var p = gm != null ? gm.localPlayerController : null;
        if (p != null && b.Contains(p.transform.position)) Kill(p);
        var rm = RoundManager.Instance;
        if (rm == null || rm.SpawnedEnemies == null) return;
        foreach (var ai in rm.SpawnedEnemies)
            if (ai != null && !ai.isEnemyDead && b.Contains(ai.transform.position)) ai.KillEnemyOnOwnerClient();
    }

    /// <summary>The one way the hazards kill a player.</summary>
    public static void Kill(PlayerControllerB p)
    {
        if (p != null && !p.isPlayerDead) p.Die();
    }
}
