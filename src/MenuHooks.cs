/*
 * Adds Rocky's controls to the mod menu's "Rocky" tab. Register adds buttons, toggles and a
 * give-key choice; RegisterTuning adds numeric settings when the menu supports a tuning page. Each
 * action returns the status text for the user. Each availability callback returns a message such
 * as "not in a game", or null when nothing blocks the control; NoPlayer is checked first.
 * HostSwitch and Switch differ only in the first bool they pass to MenuApi.Toggle.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using ModMenu;

namespace RockyCompanion;

/// <summary>Rocky's tab in the mod menu, registered only when that mod is loaded.</summary>
internal static class MenuHooks
{
    internal const string ModMenuGuid = "daniel.lethalcompany.modmenu";
    private const string Tab = "Rocky";

    /// <summary>
    /// Kept out of line, like RegisterTuning, so ModMenu types are resolved only when this is
    /// called.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        MenuApi.Button(Tab, "Unlock Rocky free", () =>
            {
                Store.HostUnlockFree();
                return "unlocked Rocky for free";
            }, true, true,
            () => NoPlayer() ?? (Store.Index < 0 ? "not in the store yet"
                : Store.Unlocked ? "already unlocked" : null),
            null);
        MenuApi.Button(Tab, "Interact", () =>
            {
                Net.RequestInteract(Net.Act.Auto);
                return "Rocky follows you (or stays)";
            }, false, false,
            () => NoPlayer() ?? (Rocky.Instance == null ? "no Rocky" : null),
            "same as E on him");
        MenuApi.Button(Tab, "Spawn Coil-head",
            () => Runner.SpawnEnemy(GameNetworkManager.Instance.localPlayerController), true, true,
            () => NoPlayer() ?? Runner.SpawnUnavailable(),
            "7 m ahead, to try his shout");
        MenuApi.Toggle(Tab, "Carry items", () => Plugin.CarryItems.Value, on =>
            {
                Plugin.CarryItems.Value = on;
                // The new carry setting is sent out at once, after the config value changes.
                Net.BroadcastConfig();
                return on ? "Rocky carries items" : "Rocky won't carry items (drops what he has)";
            }, true, false, null, "2 small items or 1 big one on his shell");
        MenuApi.Choice(Tab, "Give key", new[] { "J", "K", "U", "Y", "N" },
            i => Keys.Set(Keys.Choices[i]), false, false, null,
            "look at Rocky and press it to hand him your item");

        HostSwitch("Fight killable monsters", Plugin.FightKillable);
        HostSwitch("Proactive fighting", Plugin.Fighting);
        HostSwitch("Smart tactics", Plugin.Tactics);
        HostSwitch("Clear landmines", Plugin.ClearMines);
        HostSwitch("Coil-heads into pits", Plugin.CoilPits);
        HostSwitch("Lead Forest Keepers onto mines", Plugin.KeeperMines);
        Switch("Monster warnings", Plugin.Warnings);
        Switch("Through walkie-talkie", Plugin.ThroughWalkie);
        Switch("Counts as company", Plugin.Company);
        Switch("Verbose log", Plugin.VerboseLog);

        // Older menu versions have no tuning page.
        try
        {
            // RegisterTuning is not inlined, so a missing Tuning method fails on its call inside
            // this try; every exception is swallowed and the rest of the tab stays registered.
            RegisterTuning();
        }
        catch (Exception)
        {
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RegisterTuning()
    {
        MenuApi.Tuning(() =>
        {
            MenuApi.Setting(Tab, Plugin.Price, "Price ($)", true, null, null);
            MenuApi.Setting(Tab, Plugin.WalkSpeed, "Walk speed (m/s)", true, null, null);
            MenuApi.Setting(Tab, Plugin.RunSpeed, "Run speed (m/s)", true, null, null);
            MenuApi.Setting(Tab, Plugin.FollowDistance, "Follow distance (m)", true, null, null);
            MenuApi.Setting(Tab, Plugin.CatchUpDistance, "Catch-up distance (m)", true, null, null);
            MenuApi.Setting(Tab, Plugin.Size, "Size", true, "from the next lobby", null);
            MenuApi.Setting(Tab, Plugin.FendCooldown, "Fend-off cooldown (s)", true, null, null);
            MenuApi.Setting(Tab, Plugin.SoundFrequency, "Sound frequency", true, null, null);
            MenuApi.Setting(Tab, Plugin.FendOffNames, "Extra monsters to fend off", true, "names, comma separated", null);
            // These two pass false where the other settings pass true.
            MenuApi.Setting(Tab, Plugin.WarningRadius, "Warning radius (m)", false, null, null);
            MenuApi.Setting(Tab, Plugin.Volume, "Volume", false, null, null);
        });
    }

    private static void HostSwitch(string label, ConfigEntry<bool> entry) =>
        MenuApi.Toggle(Tab, label, () => entry.Value, on =>
        {
            entry.Value = on;
            // The message is the label in lower case plus on or off, for example "clear landmines
            // on".
            return label.ToLowerInvariant() + " " + (on ? "on" : "off");
        }, true, false, null, null);

    private static void Switch(string label, ConfigEntry<bool> entry) =>
        MenuApi.Toggle(Tab, label, () => entry.Value, on =>
        {
            entry.Value = on;
            return label.ToLowerInvariant() + " " + (on ? "on" : "off");
        }, false, false, null, null);

    private static string NoPlayer()
    {
        // Handles a missing GameNetworkManager as well as a missing local player.
        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null)
            return "not in a game";
        return player.isPlayerDead ? "you're dead" : null;
    }
}
