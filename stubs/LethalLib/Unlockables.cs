// Stand-in for LethalLib's Modules.Unlockables (LethalLib, not available here): registered unlockables join each round's list.
using System.Collections.Generic;

namespace LethalLib.Modules;

public enum StoreType { None, ShipUpgrade }

public static class Unlockables
{
    /// <summary>One registration: the unlockable, where it is sold and its price now.</summary>
    public sealed class Registered
    {
        public UnlockableItem Item;
        public StoreType Type;
        public int Price;
    }

    public static readonly List<Registered> All = new();
    private static bool _hooked;

    public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType = StoreType.None,
        TerminalNode itemBuyNode1 = null, TerminalNode itemBuyNode2 = null, TerminalNode itemInfoNode = null, int price = -1)
    {
        All.Add(new Registered { Item = unlockable, Type = storeType, Price = price });
        if (_hooked) return;
        _hooked = true;
        // A round's list is built when the round wakes, so that is when registered unlockables join it.
        StartOfRound.StandInAwake += round =>
        {
            foreach (var r in All)
                if (!round.unlockablesList.unlockables.Contains(r.Item)) round.unlockablesList.unlockables.Add(r.Item);
        };
    }

    public static void UpdateUnlockablePrice(UnlockableItem unlockable, int price)
    {
        foreach (var r in All)
            if (r.Item == unlockable) r.Price = price;
    }
}
