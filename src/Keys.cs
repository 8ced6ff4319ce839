/*
 * Sets up the single input action that calls Carry.LocalKey when performed, and logs any exception
 * it throws. Init takes the action from the InputUtils-defined RockyInputs when
 * Plugin.InputUtilsLoaded is set, and otherwise builds a private action bound to the configured
 * path. KeyPatches enables the action with StartOfRound's OnEnable and disables it with OnDisable.
 * Set stores a new path in the config and overrides the live binding. Binding reports the key's
 * display text, falling back to "J". Until Init has run, Enable does nothing and Set only writes
 * the config.
 */
using System;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace RockyCompanion;

/// <summary>The key that hands the held item to Rocky. Taken from InputUtils when it is
/// loaded, otherwise a private action bound to the config key.</summary>
internal static class Keys
{
    internal const string DefaultGive = "<Keyboard>/j";

    private static InputAction _give;
    private static bool _fromInputUtils;

    /// <summary>
    /// Listed in the same order as the menu's J, K, U, Y, N labels, so the menu's choice index maps
    /// straight into this array.
    /// </summary>
    internal static readonly string[] Choices =
        { "<Keyboard>/j", "<Keyboard>/k", "<Keyboard>/u", "<Keyboard>/y", "<Keyboard>/n" };

    internal static bool UsesInputUtils => _fromInputUtils;

    internal static void Init()
    {
        if (Plugin.InputUtilsLoaded)
        {
            try
            {
                _give = FromInputUtils();
                // Counts as coming from InputUtils only when an action actually came back; a null
                // result falls through to the private action below.
                _fromInputUtils = _give != null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Rocky: InputUtils key failed, using the config key: " + e.Message);
            }
        }

        // The private action is built when InputUtils is absent, threw or returned null. An
        // InputUtils action is only overridden when the config differs from DefaultGive, so its
        // own binding stays untouched otherwise.
        if (_give == null)
            _give = new InputActionMap("RockyCompanion")
                .AddAction("RockyCompanion.Give", InputActionType.Button, Plugin.GiveKey.Value);
        else if (Plugin.GiveKey.Value != DefaultGive)
            _give.ApplyBindingOverride(Plugin.GiveKey.Value);

        // The handler is added once per Init call. Errors are caught here so they never escape the
        // input system's callback.
        _give.performed += _ =>
        {
            try
            {
                Carry.LocalKey();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(e);
            }
        };
    }

    // Kept out of line so InputUtils is only loaded when it is there.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static InputAction FromInputUtils() => RockyInputs.Instance.Give;

    internal static void Enable(bool on)
    {
        if (_give == null)
            return;
        if (on)
            _give.Enable();
        else
            _give.Disable();
    }

    internal static string Set(string path)
    {
        Plugin.GiveKey.Value = path;
        if (_give != null)
            _give.ApplyBindingOverride(path);
        return "give key " + Binding();
    }

    internal static string Binding()
    {
        // "J" is shown both when no action exists yet and when it has no bindings.
        if (_give == null || _give.bindings.Count == 0)
            return "J";
        string shown = _give.GetBindingDisplayString();
        return string.IsNullOrEmpty(shown) ? "J" : shown;
    }
}

internal class RockyInputs : LcInputActions
{
    internal static readonly RockyInputs Instance = new();

    [InputActionAttribute("<Keyboard>/j", Name = "Give item to Rocky")]
    public InputAction Give { get; set; }
}

[HarmonyPatch]
internal static class KeyPatches
{
    [HarmonyPatch(typeof(StartOfRound), "OnEnable")]
    [HarmonyPostfix]
    private static void On() => Keys.Enable(true);

    [HarmonyPatch(typeof(StartOfRound), "OnDisable")]
    [HarmonyPostfix]
    private static void Off() => Keys.Enable(false);
}
