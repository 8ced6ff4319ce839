using System;
using System.IO;
using Example;
using GameNetcodeStuff;
using RockyCompanion;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Every test that touches the plug-in joins this collection: it is static, so they run one at a time.</summary>
[CollectionDefinition("game", DisableParallelization = true)]
public class GameCollection : ICollectionFixture<Game> { }

/// <summary>
/// The plug-in loaded once per test run, exactly as the example loads it, with every optional plug-in
/// installed (InputUtils, the mod menu, DawnLib), hosting alone; and the moon, fresh for each test.
/// </summary>
public sealed class Game
{
    public Game()
    {
        Capture(() => Host.Start(new[] { "inpututils", "modmenu", "dawnlib" }));
    }

    // What the tests look at most: this machine's player, Rocky, and a place as the commands take it.
    internal static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;
    internal static Rocky R => Rocky.Instance;
    internal static string At(Vector3 v) => FormattableString.Invariant($"{v.x} {v.y} {v.z}");

    /// <summary>Runs the example's commands, one a line, and returns what they printed.</summary>
    public string Run(params string[] lines) => Capture(() => { foreach (string l in lines) Host.Run(l); });

    /// <summary>A fresh round on a fresh moon with default settings and nothing bought: the old round
    /// ends (its scene unloads, which removes Rocky) and a new one opens, ship in orbit. With
    /// <paramref name="bought"/>, Rocky is unlocked and has spawned asleep in the ship.</summary>
    public string Reset(bool bought = false) => Capture(() =>
    {
        Enemies.Clear();
        StandIn.LoadScene();
        foreach (var kv in Host.Plugin.Config) kv.Value.BoxedValue = kv.Value.DefaultValue;
        // The Give key's binding is built from its setting at start; a rebind in a test is undone here.
        Keys.Set(Plugin.GiveKey.Value);
        Moon.Open();
        // The upgrade list is the game's asset: a new game starts with nothing bought.
        foreach (var u in StartOfRound.Instance.unlockablesList.unlockables) u.hasBeenUnlockedByPlayer = false;
        Tactics.Hp = 100f;
        Host.Frames(1);
        if (!bought) return;
        Store.HostUnlockFree();
        for (int i = 0; i < 120 && Rocky.Instance == null; i++) Host.Frames(1);
        Host.Frames(2);
    });

    /// <summary>Runs it and returns what it printed.</summary>
    public static string Capture(Action a)
    {
        var old = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try { a(); }
        finally { Console.SetOut(old); }
        return text.ToString();
    }
}
