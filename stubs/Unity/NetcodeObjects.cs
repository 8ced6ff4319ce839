// Stand-in for Unity Netcode's NetworkObject and NetworkBehaviour (Unity Netcode, not available here).
using System;
using UnityEngine;

namespace Unity.Netcode;

/// <summary>
/// Spawn numbers the object from the manager's counter and lists it in SpawnedObjects. Either side
/// spawns what its own commands make (nothing is replicated), so the same spawns in the same order
/// get the same ids on the host and a client.
/// </summary>
public class NetworkObject : MonoBehaviour
{
    public ulong NetworkObjectId { get; private set; }
    public bool IsSpawned { get; private set; }
    /// <summary>The server (0) owns what it spawns.</summary>
    public ulong OwnerClientId { get; private set; }
    public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

    public void Spawn(bool destroyWithScene = false)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null) throw new InvalidOperationException("NetworkObject.Spawn: no NetworkManager yet");
        if (IsSpawned) throw new InvalidOperationException($"NetworkObject {NetworkObjectId} is already spawned");
        NetworkObjectId = nm.SpawnManager.NextId++;
        OwnerClientId = NetworkManager.ServerClientId;
        IsSpawned = true;
        nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
    }

    public void Despawn(bool destroy = true)
    {
        if (!IsSpawned) throw new InvalidOperationException("NetworkObject.Despawn: not spawned");
        Unlist();
        if (destroy) Destroy(gameObject);
    }

    void Unlist()
    {
        IsSpawned = false;
        var nm = NetworkManager.Singleton;
        if (nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var o) && o == this)
            nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
    }

    // A copy made by Instantiate is a new, unspawned object, as in Unity, though its fields were copied.
    void Awake() { IsSpawned = false; NetworkObjectId = 0; }

    // Destroying a spawned object despawns it, as in Unity.
    void OnDestroy() { if (IsSpawned) Unlist(); }
}

public abstract class NetworkBehaviour : MonoBehaviour
{
    NetworkObject _networkObject;

    /// <summary>
    /// The NetworkObject on this object or a parent. The game's prefabs always carry one; the
    /// stand-ins build objects in code, so a behaviour without one is given one here.
    /// </summary>
    public NetworkObject NetworkObject
    {
        get
        {
            if (_networkObject == null) _networkObject = GetComponentInParent<NetworkObject>();
            if (_networkObject == null) _networkObject = gameObject.AddComponent<NetworkObject>();
            return _networkObject;
        }
    }

    public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
    public bool IsOwner => NetworkObject.IsOwner;
}
