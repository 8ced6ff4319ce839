// Stand-in for the game's player, PlayerControllerB (the game, not available here).
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff;

/// <summary>A crew member. The local one looks through <see cref="gameplayCamera"/>: each frame a ray from the
/// eyes finds what they hover (an InteractTrigger or an item) and fills <see cref="cursorTip"/>; E interacts
/// with it or grabs it. The host's commands move them (WalkTo, Teleport, LookAt, Crouch, Die).</summary>
public class PlayerControllerB : NetworkBehaviour
{
    public ulong actualClientId;
    public string playerUsername = "Player";
    public bool isPlayerControlled, isPlayerDead, isCrouching, isInsideFactory;
    public bool isPlayerAlone;
    public float insanityLevel, maxInsanityLevel = 50f, insanitySpeedMultiplier = 1f;
    public GrabbableObject currentlyHeldObjectServer;
    // A field by this name: src reads it through AccessTools.
    public GrabbableObject currentlyGrabbingObject;
    public bool isGrabbingObjectAnimation;
    public bool inTerminalMenu, isTypingChat, inSpecialMenu, inSpecialInteractAnimation;
    public InteractTrigger hoveringOverTrigger;
    public TextMeshProUGUI cursorTip;
    public Transform upperSpine, localItemHolder;
    public AudioSource movementAudio;
    public QuickMenuManager quickMenuManager;
    public DeadBodyInfo deadBody;
    public Camera gameplayCamera;
    public float grabDistance = 3f, movementSpeed = 4.5f;

    bool _local;
    InputAction _interact;
    GrabbableObject _hoveredItem;
    Vector3? _walkTo;
    float _grabDone;

    const float EyeHeight = 1.6f, CrouchEyeHeight = 1.0f;

    /// <summary>The player of this machine: E is theirs, the HUD's hover line is theirs. The moon (G1) lists
    /// players in StartOfRound.allPlayerScripts and sets GameNetworkManager's localPlayerController.</summary>
    public static PlayerControllerB CreateLocal(ulong clientId, string name, Vector3 at)
    {
        PlayerControllerB p = Create(clientId, name, at);
        p._local = true;
        var tip = new GameObject("CursorTip");
        tip.transform.SetParent(p.transform, false);
        p.cursorTip = tip.AddComponent<TextMeshProUGUI>();
        p.cursorTip.text = "";
        p.quickMenuManager = p.gameObject.AddComponent<QuickMenuManager>();
        p._interact = new InputActionMap("Movement").AddAction("Interact", InputActionType.Button, "<Keyboard>/e");
        p._interact.performed += p.Interact_performed;
        p._interact.Enable();
        return p;
    }

    /// <summary>Another crew member, as this machine sees them.</summary>
    public static PlayerControllerB CreateOther(ulong id, string name, Vector3 at) => Create(id, name, at);

    static PlayerControllerB Create(ulong id, string name, Vector3 at)
    {
        var go = new GameObject("Player (" + name + ")") { layer = 3 };
        go.transform.position = at;
        PlayerControllerB p = go.AddComponent<PlayerControllerB>();
        p.actualClientId = id;
        p.playerUsername = name;
        p.isPlayerControlled = true;
        p.movementAudio = go.AddComponent<AudioSource>();
        p.upperSpine = Moon.Point("Spine", go.transform, new Vector3(0f, 1.45f, 0f));
        Transform eyes = Moon.Point("Eyes", go.transform, new Vector3(0f, EyeHeight, 0f));
        p.gameplayCamera = eyes.gameObject.AddComponent<Camera>();
        // Held items ride in front of the eyes, so they go where the player looks.
        p.localItemHolder = Moon.Point("ItemHolder", eyes, new Vector3(0.3f, -0.45f, 0.5f));
        p.isInsideFactory = at.y < -80f;
        return p;
    }

    // -- the host's hands ----------------------------------------------------------------

    /// <summary>Walks toward <paramref name="goal"/> over the next frames, along the floor.</summary>
    public void WalkTo(Vector3 goal) => _walkTo = goal;

    public void Teleport(Vector3 at)
    {
        _walkTo = null;
        transform.position = at;
        isInsideFactory = at.y < -80f;
    }

    /// <summary>Turns the body toward <paramref name="target"/> and the eyes onto it; the hover line
    /// follows at once.</summary>
    public void LookAt(Vector3 target)
    {
        Vector3 flat = target - transform.position;
        flat.y = 0f;
        if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
        Transform eyes = gameplayCamera.transform;
        if ((target - eyes.position).sqrMagnitude > 1e-6f) eyes.rotation = Quaternion.LookRotation(target - eyes.position);
        Hover();
    }

    public void Crouch(bool crouch)
    {
        isCrouching = crouch;
        gameplayCamera.transform.localPosition = new Vector3(0f, crouch ? CrouchEyeHeight : EyeHeight, 0f);
        upperSpine.localPosition = new Vector3(0f, crouch ? 0.95f : 1.45f, 0f);
    }

    /// <summary>Dies where they stand: what they held drops, and a body lies there.</summary>
    public void Die()
    {
        if (isPlayerDead) return;
        DiscardHeldObject();
        isPlayerDead = true;
        isPlayerControlled = false;
        _walkTo = null;
        hoveringOverTrigger = null;
        if (cursorTip != null) cursorTip.text = "";
        deadBody = DeadBodyInfo.Spawn(this, transform.position);
    }

    // -- the game's own ----------------------------------------------------------------

    /// <summary>The E action. A hovered trigger takes the press; otherwise a hovered item is grabbed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Interact_performed(InputAction.CallbackContext context)
    {
        if (!context.performed || isPlayerDead || !isPlayerControlled || inTerminalMenu || isTypingChat
            || inSpecialMenu || isGrabbingObjectAnimation || (quickMenuManager != null && quickMenuManager.isMenuOpen)) return;
        if (hoveringOverTrigger != null) hoveringOverTrigger.Interact(this);
        else if (_hoveredItem != null) BeginGrab(_hoveredItem);
    }

    /// <summary>Company and insanity, each frame: alone means no other living player within 15 m while the
    /// ship is down; alone, insanity rises by one a second, in company it falls as fast.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerSanityLevel()
    {
        StartOfRound sor = StartOfRound.Instance;
        Vector3 me = transform.position;
        isPlayerAlone = !isPlayerDead && sor != null && !sor.inShipPhase && !(sor.allPlayerScripts ?? new PlayerControllerB[0])
            .Any(p => p != null && p != this && p.isPlayerControlled && !p.isPlayerDead && Vector3.Distance(p.transform.position, me) < 15f);
        insanitySpeedMultiplier = isPlayerAlone ? 1f : -1f;
        insanityLevel = Mathf.Clamp(insanityLevel + Time.deltaTime * insanitySpeedMultiplier, 0f, maxInsanityLevel);
    }

    /// <summary>Lets go of the held item: set down at <paramref name="placePosition"/> when
    /// <paramref name="placeObject"/>, else dropped to the floor below the hand.</summary>
    public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
    {
        GrabbableObject g = currentlyHeldObjectServer;
        if (g == null) return;
        currentlyHeldObjectServer = currentlyGrabbingObject = null;
        isGrabbingObjectAnimation = false;
        Vector3 floor = placeObject ? placePosition : g.GetItemFloorPosition(localItemHolder.position);
        g.FallTo(floor, parentObjectTo != null ? parentObjectTo.transform : null);
    }

    /// <summary>Marks where a dropped item is: in the ship's room, and in the ship (it leaves with it).</summary>
    public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
    {
        if (gObject == null) return;
        gObject.isInShipRoom = droppedInShipRoom;
        gObject.isInElevator = droppedInElevator;
        if (droppedInElevator) gObject.isInFactory = false;
    }

    void BeginGrab(GrabbableObject g)
    {
        if (g == null || g.isHeld || !g.grabbable || currentlyHeldObjectServer != null) return;
        currentlyGrabbingObject = g;
        isGrabbingObjectAnimation = true;
        _grabDone = Time.time + 0.25f;   // the reach: the item is held, the hands are busy until then
        NetworkManager net = NetworkManager.Singleton;
        // Taken from whatever held it: an enemy holding it has lost it.
        g.isHeld = true;
        g.isHeldByEnemy = false;
        g.heldByPlayerOnServer = net != null && net.IsServer;
        g.isPocketed = false;
        g.parentObject = localItemHolder;
        g.EnablePhysics(false);
        currentlyHeldObjectServer = g;
    }

    void Update()
    {
        if (isPlayerDead) return;
        if (_walkTo.HasValue) Walk(_walkTo.Value);
        if (isGrabbingObjectAnimation && Time.time >= _grabDone) isGrabbingObjectAnimation = false;
        if (_local) SetPlayerSanityLevel();
    }

    // After everyone's Update, so tips and positions set this frame (Rocky's hover tip) show.
    void LateUpdate()
    {
        if (_local) Hover();
    }

    void OnDestroy() => _interact?.Disable();

    int Floors() => StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : (1 << 0) | (1 << 8) | (1 << 11);

    void Walk(Vector3 goal)
    {
        Vector3 pos = transform.position;
        Vector3 flat = new Vector3(goal.x - pos.x, 0f, goal.z - pos.z);
        float step = movementSpeed * (isCrouching ? 0.5f : 1f) * Time.deltaTime;
        bool last = flat.magnitude <= step;
        if (flat.sqrMagnitude < 1e-8f) { _walkTo = null; return; }
        transform.rotation = Quaternion.LookRotation(flat);
        if (!last) flat = flat.normalized * step;
        // A wall (anything above a 0.6 m step) stops the walk.
        if (Physics.Raycast(pos + Vector3.up * 0.6f, flat.normalized, flat.magnitude + 0.3f, Floors(), QueryTriggerInteraction.Ignore))
        {
            _walkTo = null;
            return;
        }
        Vector3 next = pos + flat;
        // Feet on the floor under the step: up at most 0.6 m, down any drop.
        if (Physics.Raycast(next + Vector3.up * 0.6f, Vector3.down, out RaycastHit hit, 300f, Floors(), QueryTriggerInteraction.Ignore))
            next.y = hit.point.y;
        transform.position = next;
        isInsideFactory = next.y < -80f;
        if (last) _walkTo = null;
    }

    void Hover()
    {
        hoveringOverTrigger = null;
        _hoveredItem = null;
        string tip = "";
        if (!isPlayerDead)
        {
            Transform eyes = gameplayCamera.transform;
            // Walls, floors and ceilings cut the reach short.
            float reach = grabDistance;
            if (Physics.Raycast(eyes.position, eyes.forward, out RaycastHit wall, reach, Floors(), QueryTriggerInteraction.Ignore))
                reach = wall.distance;
            // Interactable layer (triggers) and props (items).
            if (Physics.Raycast(eyes.position, eyes.forward, out RaycastHit hit, reach, (1 << 9) | (1 << 6), QueryTriggerInteraction.Collide))
            {
                InteractTrigger t = hit.collider.GetComponent<InteractTrigger>();
                GrabbableObject g = hit.collider.GetComponent<GrabbableObject>();
                if (t != null)
                {
                    hoveringOverTrigger = t;
                    tip = t.interactable ? t.hoverTip : t.disabledHoverTip;
                }
                else if (g != null && g.grabbable && !g.isHeld && currentlyHeldObjectServer == null)
                {
                    _hoveredItem = g;
                    tip = "Grab " + (g.itemProperties != null ? g.itemProperties.itemName : g.name) + " : [E]";
                }
            }
        }
        if (cursorTip != null) cursorTip.text = tip;
    }
}
