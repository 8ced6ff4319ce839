/*
 * Sets up the companion mod when BepInEx loads it. Awake binds every setting into static
 * ConfigEntry fields that the rest of the mod reads, then builds a hidden Runner object that
 * survives scene loads. It then initialises keys, assets and the store upgrade, and applies all
 * Harmony patches. A settings listener lets the host re-send price, sound frequency and item
 * carrying to clients whenever one of them changes. Optional integrations are switched on only
 * when their plugins are installed.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RockyCompanion;

/// <summary>
/// The GUID here matches the Harmony id below. The hard dependency keeps BepInEx from loading this
/// plugin without LethalLib. The soft ones only make it load after those plugins when they are
/// present.
/// </summary>
[BepInPlugin("zenlebex.lethalcompany.rockycompanion", "Rocky Companion", "0.5.1")]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("zenlebex.lethalcompany.modmenu", BepInDependency.DependencyFlags.SoftDependency)] // unlock/interact/coil test
[BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.SoftDependency)] // remappable Give key
public class Plugin : BaseUnityPlugin
{
    // ---------------------------------------------------------- config -----
    internal static ManualLogSource Log = null!;

    // Host settings (synced to all clients).
    internal static ConfigEntry<int> Price = null!;
    /// <summary>
    /// Walk and run speeds are in metres per second. The run speed applies once he is more than 10
    /// m behind.
    /// </summary>
    internal static ConfigEntry<float> WalkSpeed = null!;
    internal static ConfigEntry<float> RunSpeed = null!;
    internal static ConfigEntry<float> FollowDistance = null!;
    internal static ConfigEntry<float> CatchUpDistance = null!;
    internal static ConfigEntry<float> Size = null!;
    internal static ConfigEntry<float> FendCooldown = null!;
    internal static ConfigEntry<string> FendOffNames = null!;
    internal static ConfigEntry<bool> FightKillable = null!;
    internal static ConfigEntry<bool> Tactics = null!;
    internal static ConfigEntry<bool> ClearMines = null!;
    internal static ConfigEntry<float> SoundFrequency = null!;
    internal static ConfigEntry<bool> Fighting = null!;      // v0.4 proactive fighting
    internal static ConfigEntry<bool> CoilPits = null!;      // v0.4 Coil-heads into pits
    internal static ConfigEntry<bool> KeeperMines = null!;   // v0.4 leading Keepers onto mines
    internal static ConfigEntry<bool> CarryItems = null!;    // v0.5 carry items on the shell
    internal static ConfigEntry<string> GiveKey = null!;     // v0.5 key: Give (look at Rocky)
    /// <summary>
    /// This flag is set in Awake from the loaded-plugin table, not from the config file. It is
    /// filled in before Keys.Init runs.
    /// </summary>
    internal static bool InputUtilsLoaded;

    // Client-side (each player decides for themselves).
    internal static ConfigEntry<bool> Warnings = null!;
    /// <summary>
    /// These per-player entries are not among the settings the change handler below broadcasts, so
    /// each client keeps its own values.
    /// </summary>
    internal static ConfigEntry<float> WarningRadius = null!;
    internal static ConfigEntry<float> Volume = null!;
    internal static ConfigEntry<bool> ThroughWalkie = null!;
    internal static ConfigEntry<bool> Company = null!;
    internal static ConfigEntry<bool> VerboseLog = null!;

    /// <summary>
    /// The same Harmony instance is passed to DawnSaveFix.TryPatch, so all of the mod's patches
    /// share this id.
    /// </summary>
    private readonly Harmony _harmony = new("zenlebex.lethalcompany.rockycompanion");

    /// <summary>
    /// Runs once, when BepInEx creates the plugin component. The order below matters where later
    /// steps read earlier results.
    /// </summary>
    private void Awake()
    {
        // Log is assigned first so that anything called later in Awake can already write to
        // Plugin.Log.
        Log = Logger;

        // Bind returns the value saved in the cfg file if there is one, otherwise the default.
        // Sections marked "(host)" hold the values the host decides.
        Price = Config.Bind("Store (host)", "Price", 400,
            "Ship upgrade price in credits (Zenlebex, q_483a9582693d4ee9).");
        WalkSpeed = Config.Bind("Rocky (host)", "Walk speed", 4.5f, "Metres per second while following.");
        RunSpeed = Config.Bind("Rocky (host)", "Run speed", 7f, "Metres per second when he's more than 10 m behind.");
        FollowDistance = Config.Bind("Rocky (host)", "Follow distance", 3f, "He stops this far from the player he follows.");
        CatchUpDistance = Config.Bind("Rocky (host)", "Catch-up distance", 40f,
            "Further than this, or stuck, he warps to just behind the player.");
        Size = Config.Bind("Rocky (host)", "Size", 0.75f,
            "Model scale (1 = the Blender model, 1.56 m tall). 0.75 is about a large dog next to a player.");
        FendCooldown = Config.Bind("Rocky (host)", "Fend-off cooldown", 25f,
            "Seconds between shouts at monsters you can't kill.");
        FightKillable = Config.Bind("Rocky (host)", "Fight killable monsters", true,
            "v0.2: also shout at monsters you can kill (Thumper, Hoarding bug, Bracken and so on), at most once per fend-off cooldown (Zenlebex, q_e68cd5d5756a431e).");
        Tactics = Config.Bind("Rocky (host)", "Smart tactics", true,
            "v0.2: a counter per monster: watches Coil-heads still, stares Brackens down, knocks fleas off, goes quiet near dogs, freezes for Nutcrackers, keeps Butlers from finding you alone, leads you out from a Jester.");
        ClearMines = Config.Bind("Rocky (host)", "Clear landmines", true,
            "v0.2: he warns about a landmine, waits until everyone is 6 m away, then sets it off on purpose (it costs him 15 of his 100 HP).");
        // The range keeps the value between 0.05 and 1. Repeating sounds wait 1/value as long, so
        // 0.25 gives four times the gap and 0.05 gives at most twenty times.
        SoundFrequency = Config.Bind("Rocky (host)", "Sound frequency", 0.25f, new ConfigDescription(
            "v0.4: how often he makes sounds, as a share of v0.3 (1 = as before, 0.25 = 75% fewer, Zenlebex q_de76a51abae94d40). Repeating sounds wait 1/this as long; one-off chatter is thinned; landmine and monster warnings still come first but are spaced out too. Replies to your E always play. The host's value counts for everyone.",
            new AcceptableValueRange<float>(0.05f, 1f)));
        Fighting = Config.Bind("Rocky (host)", "Proactive fighting", true,
            "v0.4: he goes after monsters near the crew (Zenlebex, q_de76a51abae94d40): picks up small ones (Hoarding bug, flea, lizard, snake) and throws them into a pit, onto a landmine, off a ledge or far away; trips charging Thumpers; shouts angry Brackens down and aiming Nutcrackers off; lures roaming Forest Keepers away with drumming, and hangs on to a chasing one's ankle (half speed) then trips it. Needs Smart tactics.");
        CoilPits = Config.Bind("Rocky (host)", "Coil-heads into pits", true,
            "v0.4: a Coil-head he grabs can go into a bottomless pit, which removes it (Zenlebex, q_6d5bc23697374c4f). Off: he only drags it away or off a ledge.");
        KeeperMines = Config.Bind("Rocky (host)", "Lead Forest Keepers onto mines", true,
            "v0.4: when luring a Forest Keeper, he drums just past an armed landmine nobody is near, and sets it off under the Keeper (it burns and dies, Zenlebex, q_6d5bc23697374c4f).");
        CarryItems = Config.Bind("Rocky (host)", "Carry items", true,
            "v0.5: he carries 2 small items or 1 big one on his shell (Zenlebex, q_399eec1487154d8f). Look at him and press the Give key to hand him what you hold; E on an item on his shell takes it back. He drops them when knocked out or when the ship leaves; in the ship they count as ship scrap.");
        GiveKey = Config.Bind("Keys", "Give key", "<Keyboard>/j",
            "v0.5: look at Rocky and press it to hand him your item, or with empty hands to have him put his items down. With LethalCompany InputUtils it's also in the game's keybind menu (this entry, when changed from J, wins at start).");
        // The empty default adds no extra names. Entries are read as a comma-separated list.
        FendOffNames = Config.Bind("Rocky (host)", "Extra monsters to fend off", "",
            "Comma-separated enemy names as the game shows them (for modded unkillable monsters).");

        Warnings = Config.Bind("Rocky (this player)", "Monster warnings", true,
            "He plays a warning chord when he hears a monster nearby.");
        WarningRadius = Config.Bind("Rocky (this player)", "Warning radius", 18f,
            "How far he hears monsters, through walls (metres).");
        Volume = Config.Bind("Rocky (this player)", "Volume", 1f, "Volume of his chords (0 to 1).");
        ThroughWalkie = Config.Bind("Rocky (this player)", "Through walkie-talkie", true,
            "Crew with a walkie-talkie on hear his warnings too.");
        Company = Config.Bind("Rocky (this player)", "Counts as company", true,
            "Being within 10 m of him (awake) keeps you from going mad alone.");
        VerboseLog = Config.Bind("Testing", "Verbose log", false, "Log his leg grips. Unlocking him free, interacting and a test Coil-head are in the F6 Mod Menu.");

        // Infrastructure that must survive scene loads.
        var runner = new GameObject("RockyCompanion.Runner");
        // Without DontDestroyOnLoad the runner and its component would be destroyed on the next
        // scene change.
        DontDestroyOnLoad(runner);
        // HideAndDontSave hides the object from the hierarchy and keeps it out of saved scenes.
        runner.hideFlags = HideFlags.HideAndDontSave;
        runner.AddComponent<Runner>();
        // This checks the same GUID as the soft dependency above, so the flag is true only when
        // InputUtils actually loaded.
        InputUtilsLoaded = Chainloader.PluginInfos.ContainsKey("com.rune580.LethalCompanyInputUtils");
        Keys.Init();
        Assets.Load();
        Store.Register();
        // PatchAll scans this plugin's assembly for Harmony patch classes and applies them all at
        // once.
        _harmony.PatchAll(typeof(Plugin).Assembly);
        // This save patch is tried separately on the same Harmony instance, after the
        // assembly-wide patches.
        DawnSaveFix.TryPatch(_harmony);

        // The event fires for every setting in this config file, client-side ones included, so the
        // handler filters first.
        Config.SettingChanged += (_, a) =>
        {
            // Only these three settings matter across the network. Any other change returns at
            // once.
            if (a.ChangedSetting != Price && a.ChangedSetting != SoundFrequency && a.ChangedSetting != CarryItems) return;
            // On clients the change is ignored here, so only the host's value spreads.
            if (!Net.IsHost) return;
            // A price change is applied to the store before the broadcast, so the host's own store
            // matches what it sends.
            if (a.ChangedSetting == Price) Store.ApplyPrice(Price.Value);
            Net.BroadcastConfig();
        };

        // MenuHooks is only registered when the menu plugin is present, so its code is not touched
        // otherwise.
        if (Chainloader.PluginInfos.ContainsKey("zenlebex.lethalcompany.modmenu")) MenuHooks.Register();

        Log.LogInfo("Rocky Companion 0.5.1 loaded.");
    }
}
