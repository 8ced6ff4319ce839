// Stand-in for the game's EntranceTeleport (the game, not available here): a facility door and its pair.
using System;
using System.Linq;
using UnityEngine;

/// <summary>One door of a pair sharing entranceId: the outside one (isEntranceToBuilding) and the one
/// inside the facility. Going through puts the player at the other door's entrancePoint.</summary>
public class EntranceTeleport : MonoBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    /// <summary>Where one stands on this door's side.</summary>
    public Transform entrancePoint;

    /// <summary>The local player goes through (the door's InteractTrigger calls this on E).</summary>
    public void TeleportPlayer()
    {
        var p = GameNetworkManager.Instance?.localPlayerController;
        EntranceTeleport other = FindObjectsOfType<EntranceTeleport>()
            .FirstOrDefault(d => d.entranceId == entranceId && d.isEntranceToBuilding != isEntranceToBuilding);
        if (p == null || other == null || other.entrancePoint == null) return;
        p.Teleport(other.entrancePoint.position);
        p.isInsideFactory = isEntranceToBuilding;
        Console.WriteLine($"door: {p.playerUsername} goes {(isEntranceToBuilding ? "inside" : "outside")}");
    }
}
