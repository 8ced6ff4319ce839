using GameNetcodeStuff;
using HarmonyLib;

namespace RockyCompanion;

/// <summary>
/// Put it down: the interact key, while carrying Rocky and with nothing else
/// under the cursor, asks to put Rocky down.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
static class PutDownPatch
{
    /// <summary>
    /// Returns nothing, so the game's own interact handling still runs afterwards.
    /// </summary>
    static void Prefix(PlayerControllerB __instance, UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        var rocky = Rocky.Instance;
        // Acts only on the local player's presses.
        if (rocky == null || !context.performed || __instance != GameNetworkManager.Instance?.localPlayerController) return;
        if (!rocky.CarriedBy(__instance)) return;
        if (__instance.isPlayerDead || __instance.inTerminalMenu || __instance.isTypingChat
            || __instance.inSpecialMenu || __instance.isGrabbingObjectAnimation) return;
        // A hovered trigger takes the interact press.
        if (__instance.hoveringOverTrigger != null) return;
        // Only when no prompt is showing.
        if (__instance.cursorTip != null && !string.IsNullOrWhiteSpace(__instance.cursorTip.text)) return;

        Net.RequestInteract(Net.Act.PutDown);
    }
}

[HarmonyPatch]
static class NetPatches
{
    /// <summary>
    /// Runs at every round start. The host applies its own price, and clients take the price from
    /// the MsgConfig reply.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    static void StartOfRoundStart()
    {
        Net.Register();
        if (Net.IsHost) Store.ApplyPrice(Plugin.Price.Value);
    }

    /// <summary>
    /// Unregister clears _registered, so the next Start registers the handlers again.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
    [HarmonyPrefix]
    static void StartOfRoundDestroy() { Net.Unregister(); Rocky.Despawn(); }
}
