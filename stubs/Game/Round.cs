// Stand-in for the game's round (StartOfRound, RoundManager, GameNetworkManager) and its ship upgrades (the game, not available here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

/// <summary>One ship upgrade or decoration the store sells.</summary>
[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public int unlockableType;
    public GameObject prefabObject;
    public bool spawnPrefab;
    public bool IsPlaceable;
    public bool alwaysInStock;
    public bool canBeStored;
    public int maxNumber;
    public bool alreadyUnlocked;
    public bool hasBeenUnlockedByPlayer;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

/// <summary>The round: the ship, its phase (orbit, landed, leaving), the crew and the bought upgrades.</summary>
public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    /// <summary>Stand-in-only: raised in Awake, once the round's upgrade list exists (LethalLib adds to it here).</summary>
    public static event Action<StartOfRound> StandInAwake;

    public UnlockablesList unlockablesList;
    public Transform elevatorTransform;
    public Collider shipInnerRoomBounds;
    public Collider shipBounds;
    public Transform shipDoorNode;
    public Transform outsideShipSpawnPosition;
    public Transform[] playerSpawnPositions;
    public Transform propsContainer;
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool inShipPhase = true;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Dictionary<int, GameObject> SpawnedShipUnlockables = new Dictionary<int, GameObject>();

    private void Awake()
    {
        Instance = this;
        // The game's own upgrade list, as its asset holds it; the terminal sells index 0.
        unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Loud horn", unlockableType = 1, alwaysInStock = true, maxNumber = 1 });
        StandInAwake?.Invoke(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (Instance == this) Instance = null; }

    // The ship's flight (landing, taking off) is the moon's part.
    private void Update() => Moon.Fly(this, Time.deltaTime);

    /// <summary>Unlocks an upgrade and sets the group's credits to what is left after paying for it.
    /// Each side keeps its own game state here, so it applies where it is called.</summary>
    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        if (unlockableID < 0 || unlockableID >= unlockablesList.unlockables.Count) return;
        UnlockableItem u = unlockablesList.unlockables[unlockableID];
        u.hasBeenUnlockedByPlayer = true;
        Terminal term = FindObjectOfType<Terminal>();
        if (term != null) term.groupCredits = newGroupCreditsAmount;
        Console.WriteLine($"ship: {u.unlockableName} unlocked, credits {newGroupCreditsAmount}");
    }
}

/// <summary>The level's side of the round: its enemies, navmesh look-ups and noises.</summary>
public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public bool GotNavMeshPositionResult;

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>The nearest navmesh point within sampleRadius, or pos itself when there is none
    /// (GotNavMeshPositionResult tells which).</summary>
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask);
        return GotNavMeshPositionResult ? navMeshHit.position : pos;
    }

    /// <summary>A noise enemies may hear; the stand-in's enemies don't hunt by ear, so it is only printed.</summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f,
        int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
        => Console.WriteLine($"noise: ({noisePosition.x:F1}, {noisePosition.y:F1}, {noisePosition.z:F1}) range {noiseRange:F0} loudness {noiseLoudness:F2}");

    /// <summary>An enemy of the type appears there, facing yRot; the enemies' part does the spawning.</summary>
    public void SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (enemyType != null) Enemies.SpawnFromType(enemyType, spawnPosition, yRot);
    }
}

/// <summary>The session's game side: which player this machine controls.</summary>
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }
}
