// Stand-in for the game's items: Item, GrabbableObject, RagdollGrabbableObject, DeadBodyInfo (the game, not available here).
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>What a kind of item is: its name and how it sits in a hand, on a holder and on the floor.</summary>
public class Item : ScriptableObject
{
    public string itemName;
    public bool twoHanded;
    public Vector3 restingRotation, rotationOffset, positionOffset;
    public float verticalOffset;
    public int floorYOffset;
}

/// <summary>An item in the world: held by a player or an enemy (it follows <see cref="parentObject"/>), or
/// lying on the floor, or falling to <see cref="targetFloorPosition"/> (local to its transform parent).</summary>
public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, isHeld, isPocketed, heldByPlayerOnServer, isHeldByEnemy;
    public Transform parentObject, radarIcon;
    public bool hasHitGround = true, reachedFloorTarget = true;
    public float fallTime = 1f;
    public Vector3 startFallingPosition, targetFloorPosition;
    public int floorYRot = -1;
    public bool isInFactory, isInShipRoom, isInElevator;

    /// <summary>Host's part of the example's `item` command: a networked piece of scrap that falls from
    /// <paramref name="at"/> to the floor below it.</summary>
    public static GrabbableObject Place(string name, Vector3 at, bool twoHanded)
    {
        // Layer Props: the player's hover ray sees it, the floor searches (layers 0, 8, 11) don't.
        var go = new GameObject(name) { layer = 6 };
        float size = twoHanded ? 0.8f : 0.4f;
        go.AddComponent<BoxCollider>().size = Vector3.one * size;
        go.AddComponent<NetworkObject>();
        var g = go.AddComponent<GrabbableObject>();
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.twoHanded = twoHanded;
        item.verticalOffset = size / 2f;   // the pivot is the box's centre: it rests on its bottom face
        g.itemProperties = item;
        go.transform.position = at;
        g.isInFactory = at.y < -80f;
        g.FallTo(g.GetItemFloorPosition(at + Vector3.up * 0.5f), null);
        g.NetworkObject.Spawn();
        return g;
    }

    /// <summary>The floor under <paramref name="startPosition"/> (under the item when none is given),
    /// raised so the item rests on it; the start itself when there is no floor within 80 m.</summary>
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position + Vector3.up * 0.15f;
        var sor = StartOfRound.Instance;
        int mask = sor != null ? sor.collidersAndRoomMaskAndDefault : (1 << 0) | (1 << 8) | (1 << 11);
        if (Physics.Raycast(startPosition, Vector3.down, out RaycastHit hit, 80f, mask, QueryTriggerInteraction.Ignore))
            return hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f);
        return startPosition;
    }

    /// <summary>Held items have their colliders off, so rays and grabs pass through them.</summary>
    public void EnablePhysics(bool enable)
    {
        foreach (Collider c in GetComponentsInChildren<Collider>()) c.enabled = enable;
    }

    /// <summary>An enemy lets go of it; whoever called has already set it falling.</summary>
    public virtual void DiscardItemFromEnemy() => isHeldByEnemy = false;

    /// <summary>Lets go of the item and has it fall to <paramref name="floor"/> (world), under
    /// <paramref name="under"/> or, when that's null, under the ship or the props container, as the
    /// game sorts dropped items; the ship flags follow where it lands.</summary>
    internal void FallTo(Vector3 floor, Transform under)
    {
        var sor = StartOfRound.Instance;
        bool ship = sor != null && sor.shipBounds != null && sor.shipBounds.bounds.Contains(floor);
        bool inner = sor != null && sor.shipInnerRoomBounds != null && sor.shipInnerRoomBounds.bounds.Contains(floor);
        if (under == null && sor != null) under = ship ? sor.elevatorTransform : sor.propsContainer;
        if (under != null) transform.SetParent(under, true);
        parentObject = null;
        isHeld = heldByPlayerOnServer = false;
        EnablePhysics(true);
        fallTime = 0f;
        hasHitGround = reachedFloorTarget = false;
        Transform p = transform.parent;
        startFallingPosition = p != null ? p.InverseTransformPoint(transform.position) : transform.position;
        targetFloorPosition = p != null ? p.InverseTransformPoint(floor) : floor;
        isInShipRoom = inner;
        isInElevator = ship;
    }

    public virtual void Update()
    {
        if (parentObject != null || reachedFloorTarget) return;
        // Falls at about 8 m/s; fallTime runs 0..1 from the start to the floor.
        float d = Vector3.Distance(startFallingPosition, targetFloorPosition);
        fallTime = Mathf.Clamp01(fallTime + Time.deltaTime * 8f / Mathf.Max(d, 0.25f));
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime >= 1f) hasHitGround = reachedFloorTarget = true;
    }

    /// <summary>Held (by a hand or an enemy's holder): sits at the parent with the item's own offsets.
    /// After everyone's Update, so it keeps up with a holder that moved this frame.</summary>
    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        Quaternion r = parentObject.rotation;
        Vector3 ro = itemProperties != null ? itemProperties.rotationOffset : Vector3.zero;
        Vector3 po = itemProperties != null ? itemProperties.positionOffset : Vector3.zero;
        transform.SetPositionAndRotation(parentObject.position + r * po, r * Quaternion.Euler(ro));
    }
}

/// <summary>The grabbable part of a dead player's body.</summary>
public class RagdollGrabbableObject : GrabbableObject { }

/// <summary>A dead player's body, where they died; its RagdollGrabbableObject lets it be carried.</summary>
public class DeadBodyInfo : MonoBehaviour
{
    internal static DeadBodyInfo Spawn(PlayerControllerB who, Vector3 at)
    {
        var go = new GameObject("Body (" + who.playerUsername + ")") { layer = 6 };
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.4f, 1.6f);
        // Not spawned on the network: each side's own commands make its bodies.
        go.AddComponent<NetworkObject>();
        var body = go.AddComponent<DeadBodyInfo>();
        var grab = go.AddComponent<RagdollGrabbableObject>();
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = "Body";
        item.twoHanded = true;
        item.verticalOffset = 0.2f;
        grab.itemProperties = item;
        grab.isInFactory = at.y < -80f;
        grab.FallTo(grab.GetItemFloorPosition(at + Vector3.up * 0.5f), null);
        return body;
    }
}
