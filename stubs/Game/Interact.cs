// Stand-in for the game's InteractTrigger and its events (the game, not available here).
using System;
using GameNetcodeStuff;
using UnityEngine;

/// <summary>Something on the interactable layer a player can hover and press E on. The player's hover ray
/// shows <see cref="hoverTip"/> (or <see cref="disabledHoverTip"/> when not interactable); E calls
/// <see cref="Interact"/>.</summary>
public class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "", disabledHoverTip = "";
    public Sprite hoverIcon, disabledHoverIcon;
    public bool interactable = true, oneHandedItemAllowed = true, twoHandedItemAllowed, interactCooldown = true;
    public float cooldownTime = 1f;
    public InteractEvent onInteract = new InteractEvent(), onInteractEarly = new InteractEvent(),
        onInteractEarlyOtherClients = new InteractEvent(), onStopInteract = new InteractEvent(),
        onCancelAnimation = new InteractEvent();
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();

    float _readyAt;

    /// <summary>The player pressed E on it: refused while not interactable, cooling down, or when the
    /// trigger doesn't allow what the player holds.</summary>
    public void Interact(PlayerControllerB player)
    {
        if (!interactable || Time.time < _readyAt || player == null) return;
        GrabbableObject held = player.currentlyHeldObjectServer;
        if (held != null && !(held.itemProperties != null && held.itemProperties.twoHanded ? twoHandedItemAllowed : oneHandedItemAllowed)) return;
        if (interactCooldown) _readyAt = Time.time + cooldownTime;
        onInteractEarly?.Invoke(player);
        onInteract?.Invoke(player);
    }
}

/// <summary>A UnityEvent of the player who interacted: listeners run in the order added.</summary>
[Serializable]
public class InteractEvent
{
    event Action<PlayerControllerB> _calls;
    public void AddListener(Action<PlayerControllerB> call) => _calls += call;
    public void Invoke(PlayerControllerB player) => _calls?.Invoke(player);
}

/// <summary>A UnityEvent of the time a hold-interaction has been held.</summary>
[Serializable]
public class InteractEventFloat { }
