// Stand-in for DawnLib's unlockable save (DawnLib, not available here): a library of its own, loaded only when installed.
using System;
using System.Collections.Generic;

namespace Dawn.Internal;

public static class UnlockableSaveDataHandler
{
    /// <summary>What the last save wrote: the names of the unlocked unlockables it found a live object for.</summary>
    public static readonly List<string> Saved = new();

    /// <summary>
    /// Saves every unlocked unlockable by the object spawned for it, read from the round's
    /// SpawnedShipUnlockables; one with nothing spawned for it is left out of the save.
    /// </summary>
    public static void SaveAllUnlockables()
    {
        var round = StartOfRound.Instance;
        if (round == null) return;
        Saved.Clear();
        var list = round.unlockablesList.unlockables;
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] == null || !list[i].hasBeenUnlockedByPlayer && !list[i].alreadyUnlocked) continue;
            if (!round.SpawnedShipUnlockables.TryGetValue(i, out var live)) continue;
            // The live object is what gets saved, so a destroyed one fails the whole save.
            if (live == null) throw new NullReferenceException($"unlockable {list[i].unlockableName}: its object is destroyed");
            Saved.Add(list[i].unlockableName);
        }
        Console.WriteLine("save: unlockables " + (Saved.Count > 0 ? string.Join(", ", Saved) : "none"));
    }
}
