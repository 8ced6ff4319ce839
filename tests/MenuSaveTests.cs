/*
 * Tests Rocky's tab of the mod menu and how his upgrade is saved. The menu tests read the text the
 * menu prints and check Store, credits, the spawned Coil-head and the Carry items setting. The
 * unlock test removes him from the store list and clears the local player to reach each refusal.
 * The save tests check that the temporary SpawnedShipUnlockables entry for his index is gone after
 * a save, including one that fails part way.
 */
using System.Linq;
using Example;
using RockyCompanion;
using Xunit;

namespace Tests;

/// <summary>Rocky's tab of the mod menu, and DawnLib's save of his upgrade.</summary>
[Collection("game")]
public class MenuSaveTests
{
    readonly Game _game;
    public MenuSaveTests(Game game) { _game = game; }

    [Fact]
    public void TheTabUnlocksHimInteractsAndSpawnsACoilHead()
    {
        _game.Reset();
        var term = UnityEngine.Object.FindObjectOfType<Terminal>();
        int credits = term.groupCredits;
        // Before he is unlocked, Interact has no Rocky to act on.
        Assert.Contains("menu: no Rocky", _game.Run("menu Interact"));
        Assert.Contains("menu: unlocked Rocky for free", _game.Run("menu Unlock Rocky free"));
        Assert.True(Store.Unlocked);
        // A free unlock leaves the group's credits unchanged.
        Assert.Equal(credits, term.groupCredits);
        Assert.Contains("menu: land first", _game.Run("menu Spawn Coil-head"));

        // Standing at z = 10 and looking toward z = 20, the Coil-head is expected at (0, 0, 17),
        // within 1 m.
        _game.Run("land", "at 0 0 10", "look 0 0 20");
        Assert.Contains("menu: spawned a Coil-head", _game.Run("menu Spawn Coil-head"));
        var coil = RoundManager.Instance.SpawnedEnemies.Single(e => e is SpringManAI);
        Assert.InRange(UnityEngine.Vector3.Distance(coil.transform.position, new UnityEngine.Vector3(0, 0, 17)), 0f, 1f);
        Assert.Contains("Rocky follows you", _game.Run("menu Interact"));

        // Facing the pit's edge from the rim, there is no floor 7 m ahead.
        Assert.Contains("tip: Rocky: No floor 7 m ahead", _game.Run("at 0 0 19", "look 0 0 30", "menu Spawn Coil-head"));

        Assert.Contains("menu: Rocky won't carry items", _game.Run("menu Carry items off"));
        Assert.False(Plugin.CarryItems.Value);
    }

    [Fact]
    public void UnlockChecksThePlayerFirstThenTheStore()
    {
        _game.Reset();
        var list = StartOfRound.Instance.unlockablesList.unlockables;
        var rocky = list[Store.Index];
        // With Rocky removed from the store list and you alive, the store check is what fails.
        list.Remove(rocky);
        Assert.Contains("menu: not in the store yet", _game.Run("menu Unlock Rocky free"));
        _game.Run("die");
        // Dead, the player check answers first, even though he is still missing from the store.
        Assert.Contains("menu: you're dead", _game.Run("menu Unlock Rocky free"));
        list.Add(rocky);
        var me = GameNetworkManager.Instance.localPlayerController;
        // With no local player controller, the reply is "not in a game"; finally puts the
        // controller back for later tests.
        GameNetworkManager.Instance.localPlayerController = null;
        try { Assert.Contains("menu: not in a game", _game.Run("menu Unlock Rocky free")); }
        finally { GameNetworkManager.Instance.localPlayerController = me; }

        _game.Reset(bought: true);
        Assert.Contains("menu: already unlocked", _game.Run("menu Unlock Rocky free"));
    }

    [Fact]
    public void DawnSavesHisUpgradeAndLeavesNoEntryBehind()
    {
        _game.Reset(bought: true);
        var round = StartOfRound.Instance;
        Assert.Contains("save: unlockables Rocky", _game.Run("save"));
        // His index must not stay in SpawnedShipUnlockables after the save.
        Assert.False(round.SpawnedShipUnlockables.ContainsKey(Store.Index));
    }

    [Fact]
    public void ASaveThatThrowsStillDropsHisTemporaryEntry()
    {
        _game.Reset(bought: true);
        var round = StartOfRound.Instance;
        // Another unlocked upgrade whose object is gone makes the save fail part way.
        var other = round.unlockablesList.unlockables.FindIndex(u => u.unlockableName != Store.Name);
        round.unlockablesList.unlockables[other].hasBeenUnlockedByPlayer = true;
        var gone = new UnityEngine.GameObject("gone");
        UnityEngine.Object.DestroyImmediate(gone);
        round.SpawnedShipUnlockables[other] = gone;
        Assert.Contains("save: failed", _game.Run("save"));
        Assert.False(round.SpawnedShipUnlockables.ContainsKey(Store.Index));
    }
}
