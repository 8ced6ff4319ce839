// Stand-in for the game's Landmine (the game, not available here).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// An armed mine on the floor. Going off kills every enemy that can die and every living player
/// within KillRadius of it. Each side's world is its own here, so the server RPC runs where it is called.
/// </summary>
public class Landmine : MonoBehaviour
{
    public const float KillRadius = 5f;
    public bool mineActivated = true;
    public bool hasExploded;

    /// <summary>The example's `mine X Y Z`: an armed landmine there.</summary>
    public static Landmine Place(Vector3 at)
    {
        var go = new GameObject("Landmine");
        go.layer = 21;   // MapHazards
        go.transform.position = at;
        return go.AddComponent<Landmine>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExplodeMineServerRpc()
    {
        if (hasExploded) return;
        hasExploded = true;
        mineActivated = false;
        var at = transform.position;
        Console.WriteLine($"landmine: explodes at {at}");
        var rm = RoundManager.Instance;
        if (rm != null && rm.SpawnedEnemies != null)
            foreach (var ai in rm.SpawnedEnemies.ToList())
                if (ai != null && !ai.isEnemyDead && Vector3.Distance(ai.transform.position, at) < KillRadius)
                    ai.KillEnemyOnOwnerClient();
        var sor = StartOfRound.Instance;
        if (sor != null && sor.allPlayerScripts != null)
            foreach (var p in sor.allPlayerScripts)
                if (p != null && p.isPlayerControlled && Vector3.Distance(p.transform.position, at) < KillRadius)
                    KillLocalPlayer.Kill(p);
    }
}
