/*
 * Adds Rocky to the ship-upgrade store through LethalLib and reports his position and bought state
 * in the game's unlockables list. A Harmony postfix on the terminal's sentence parser sends
 * "rocky", "buy rocky" and "info rocky" to this mod's own nodes. The buy node is either found
 * among existing nodes or built from another store upgrade's confirm/deny nouns, and it is cached.
 * When DawnLib is loaded, its unlockable save is patched so that Rocky's index has a GameObject
 * entry while the save runs, and that entry is removed afterwards.
 */
using System;
using System.Linq;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;

namespace RockyCompanion;

/// <summary>Registers Rocky as a purchasable upgrade, so he is his own exclusive unlockable.</summary>
internal static class Store
{
    internal const string Name = "Rocky";
    /// <summary>
    /// Kept so that later price updates can target the same registered object; it stays null until
    /// Register runs.
    /// </summary>
    private static UnlockableItem _unlockable;
    /// <summary>
    /// Returns -1 both when there is no round or list and when FindIndex finds no entry named
    /// Rocky, so callers only need to check for a negative value.
    /// </summary>
    public static int Index => StartOfRound.Instance == null || StartOfRound.Instance.unlockablesList == null ? -1
        : StartOfRound.Instance.unlockablesList.unlockables.FindIndex(u => u != null && u.unlockableName == Name);
    /// <summary>
    /// Index is computed twice here; the second lookup happens only when the first one is not
    /// negative.
    /// </summary>
    public static bool Unlocked => Index >= 0 && StartOfRound.Instance.unlockablesList.unlockables[Index].hasBeenUnlockedByPlayer;
    private static int _price = -1; // last price applied; -1 until first set

    /// <summary>
    /// Info is built once in Register, while buy and confirm are built lazily by BuyNode and then
    /// reused.
    /// </summary>
    private static TerminalNode _info, _buy, _confirm;

    public static void Register()
    {
        // No prefab is set and nothing is spawned, so buying only flips the unlock flag; maxNumber
        // 1 allows a single purchase.
        _unlockable = new UnlockableItem
        {
            unlockableName = Name,
            unlockableType = 1,
            prefabObject = null,
            spawnPrefab = false,
            IsPlaceable = false,
            alwaysInStock = true,   // every moon, not the random one-per-quota sale rotation
            canBeStored = false,
            maxNumber = 1,
            alreadyUnlocked = false,
            hasBeenUnlockedByPlayer = false,
        };
        var info = _info = ScriptableObject.CreateInstance<TerminalNode>();
        info.name = "RockyInfo";
        info.clearPreviousText = true;
        info.displayText =
            "ROCKY\n\n" +
            "An Eridian engineer. Hears everything. Fist my bump.\n\n" +
            "He sleeps in the ship and wakes when you land. Press [E] on him to fist-bump: he follows you, inside and " +
            "out. Press [E] again and he stays.\n\n" +
            "He hears monsters through walls and warns you with his chords, keeps you company so you don't go mad " +
            "alone, and shouts down the ones you can't kill.\n\n" +
            "He can't be hurt, and he always comes home.\n\n";

        // The configured price is only the starting value; ApplyPrice can change it later.
        Unlockables.RegisterUnlockable(_unlockable, StoreType.ShipUpgrade, null, null, info, Plugin.Price.Value);
    }

    public static void ApplyPrice(int price)
    {
        // Negative prices become 0. The value is stored even before registration so that BuyNode
        // can use it.
        _price = Mathf.Max(0, price);
        // Before Register has run there is nothing to update, so only the stored price changes.
        if (_unlockable == null) return;
        try { Unlockables.UpdateUnlockablePrice(_unlockable, _price); }
        catch (Exception e) { Plugin.Log.LogWarning("Rocky: couldn't set the price: " + e.Message); }
    }

    /// <summary>Host/dev button: unlock it now without spending credits. Clients get theirs from ours.</summary>
    public static void HostUnlockFree()
    {
        int index = Index;
        if (index < 0) { Plugin.Log.LogWarning("Rocky: not in the unlockables list yet."); return; }
        var term = UnityEngine.Object.FindObjectOfType<Terminal>();
        // Passes the terminal's current credits, or 0 when no terminal exists, as the balance
        // argument.
        StartOfRound.Instance.BuyShipUnlockableServerRpc(index, term != null ? term.groupCredits : 0);
    }

    internal static TerminalNode Override(Terminal term, TerminalNode result)
    {
        // Any missing terminal piece leaves the game's own parse result unchanged.
        if (term == null || term.screenText == null || term.terminalNodes == null) return result;
        var screen = term.screenText.text;
        // Work from the text the player actually typed.
        int added = Mathf.Clamp(term.textAdded, 0, screen.Length);
        // Example: the screen ends "Buy Rocky!" with textAdded 10, so the substring is "Buy
        // Rocky!", which becomes "Buy Rocky" once punctuation is dropped and then "buy rocky".
        var alias = new string(screen.Substring(screen.Length - added).Where(c => !char.IsPunctuation(c)).ToArray())
            .Trim().ToLowerInvariant();
        // A bare "rocky" counts as a buy, the same as "buy rocky"; any other text falls through to
        // the game's result.
        string noun = alias == Name.ToLowerInvariant() ? "buy" : alias == "buy " + Name.ToLowerInvariant() ? "buy"
            : alias == "info " + Name.ToLowerInvariant() ? "info" : null;
        if (noun == null) return result;
        int index = Index;
        if (index < 0) { Plugin.Log.LogWarning("Rocky: terminal: not in the unlockables list yet."); return result; }
        var replacement = noun == "info" ? _info : BuyNode(index);
        if (replacement == null) { Plugin.Log.LogWarning($"Rocky: terminal: no {noun} node for unlockable {index}."); return result; }
        // When the game already picked the same node, it is returned without logging.
        if (replacement == result) return result;
        Plugin.Log.LogInfo($"Rocky: terminal \"{alias}\" -> {replacement.name} (was {(result != null ? result.name : "none")}).");
        return replacement;
    }

    /// <summary>Build our own buy node from the game's confirm/deny ones, so the bundle is the normal one the
    /// store uses.</summary>
    private static TerminalNode BuyNode(int index)
    {
        // Uses the last applied price, or the config value if ApplyPrice has never run.
        int price = _price >= 0 ? _price : Plugin.Price.Value;
        // On the cached path, costs are refreshed on every call so that price changes show up on
        // the next purchase.
        if (_buy != null && _buy.shipUnlockableID == index)
        {
            _buy.itemCost = price;
            if (_confirm != null) _confirm.itemCost = price;
            return _buy;
        }

        var nodes = Resources.FindObjectsOfTypeAll<TerminalNode>();
        // Prefer one an earlier caller built for this unlockable: it is exactly right.
        _buy = nodes.FirstOrDefault(n => n != null && n.shipUnlockableID == index && !n.buyUnlockable && n.isConfirmationNode && n.terminalOptions != null && n.terminalOptions.Length > 0);
        // A node found here is cached in _buy, so its cost is updated on the next call through the
        // cached path.
        if (_buy != null) { Plugin.Log.LogInfo($"Rocky: terminal: using existing buy node {_buy.name}."); return _buy; }

        // Otherwise borrow the confirm/deny nouns from another store unlockable's node.
        var source = nodes.FirstOrDefault(n => n != null && n.shipUnlockableID >= 0 && n.shipUnlockableID != index && !n.buyUnlockable
            && n.isConfirmationNode && n.terminalOptions != null
            && n.terminalOptions.Any(o => o != null && o.noun != null && o.noun.word == "confirm")
            && n.terminalOptions.Any(o => o != null && o.noun != null && o.noun.word == "deny"));
        // With no node to borrow from, Override logs the problem and keeps the game's result.
        if (source == null) return null;

        // First cannot fail here, because the chosen source has both a confirm and a deny option.
        var yes = source.terminalOptions.First(o => o.noun.word == "confirm");
        var no = source.terminalOptions.First(o => o.noun.word == "deny");

        var confirm = _confirm = ScriptableObject.CreateInstance<TerminalNode>();
        confirm.name = "RockyBuyConfirm";
        confirm.clearPreviousText = true;
        confirm.displayText = "Ordered Rocky! He's asleep in the ship. Your new balance is [playerCredits].\n\nFist my bump.\n\n";
        confirm.shipUnlockableID = index;
        confirm.buyUnlockable = true;
        confirm.itemCost = price;
        // Takes the source's confirm sound, or -1 when its confirm option has no result node.
        confirm.playSyncedClip = yes.result != null ? yes.result.playSyncedClip : -1;

        var buy = _buy = ScriptableObject.CreateInstance<TerminalNode>();
        buy.name = "RockyBuy";
        buy.clearPreviousText = true;
        buy.displayText = "You have requested to order Rocky. Total cost of item: [totalCost].\n\nPlease CONFIRM or DENY.\n\n";
        buy.shipUnlockableID = index;
        buy.isConfirmationNode = true; // footer "confirm or deny"
        buy.overrideOptions = true;
        buy.itemCost = price;
        // Confirm leads to our node, whose buyUnlockable flag makes the purchase happen; deny
        // reuses the source's own deny result.
        buy.terminalOptions = new[] { new CompatibleNoun(yes.noun, confirm), new CompatibleNoun(no.noun, no.result) };
        Plugin.Log.LogInfo($"Rocky: terminal: built buy node from {source.name}.");
        return _buy;
    }
}

/// <summary>Lets the player buy or read about Rocky by his name at the terminal.</summary>
[HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
internal static class TerminalParsePatch
{
    /// <summary>
    /// Runs last so it sees, and can replace, whatever earlier postfixes chose; exceptions are only
    /// logged, so parsing keeps its result.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Postfix(Terminal __instance, ref TerminalNode __result)
    {
        try { __result = Store.Override(__instance, __result); }
        catch (Exception e) { Plugin.Log.LogWarning("Rocky: terminal override: " + e.Message); }
    }
}

/// <summary>
/// When DawnLib is around, make sure its unlockable save sees Rocky's upgrade: while it saves, his index is
/// mapped to a live GameObject if nothing is spawned for it yet, and that entry is removed again afterwards.
/// </summary>
internal static class DawnSaveFix
{
    public static void TryPatch(Harmony harmony)
    {
        // When DawnLib is not loaded the type lookup yields null and no patch is applied.
        var handler = AccessTools.TypeByName("Dawn.Internal.UnlockableSaveDataHandler");
        var method = handler != null ? AccessTools.Method(handler, "SaveAllUnlockables") : null;
        if (method == null) return;
        harmony.Patch(method,
            prefix: new HarmonyMethod(typeof(DawnSaveFix), nameof(Prefix)),
            finalizer: new HarmonyMethod(typeof(DawnSaveFix), nameof(Finalizer)));
        Plugin.Log.LogInfo("Rocky: DawnLib found; his upgrade is kept saveable.");
    }

    /// <summary>
    /// __state carries the inserted index to the finalizer, where -1 means nothing was added.
    /// </summary>
    private static void Prefix(out int __state)
    {
        __state = -1;
        var round = StartOfRound.Instance;
        int index = Store.Index;
        // An existing entry is left alone, so the finalizer will not remove something it did not
        // add.
        if (round == null || index < 0 || round.SpawnedShipUnlockables.ContainsKey(index)) return;
        // If Rocky is not spawned, the StartOfRound object stands in as a live GameObject.
        round.SpawnedShipUnlockables[index] = Rocky.Instance != null ? Rocky.Instance.gameObject : round.gameObject;
        __state = index;
    }

    private static Exception Finalizer(Exception __exception, int __state)
    {
        // Finalizers run even when the save throws, and returning __exception rethrows it
        // unchanged.
        if (__state >= 0) StartOfRound.Instance?.SpawnedShipUnlockables.Remove(__state);
        return __exception;
    }
}
