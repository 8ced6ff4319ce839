/*
 * Drives a whole round through the Game harness. Run feeds it text commands and returns what was
 * logged, Reset restores a fresh round with or without Rocky bought, and R and Me reach him and
 * the local player. The first tests each follow one job as a player sees it, from buying at the
 * terminal to live settings. The later ones pin down rules such as alias matching, buy-node reuse,
 * HostInteract's branches and where he sleeps. Each test starts from Reset because the collection
 * shares one game, and those that tear down state reset again at the end.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Example;
using GameNetcodeStuff;
using HarmonyLib;
using RockyCompanion;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static Tests.Game;

namespace Tests;

/// <summary>Issue 5: buying Rocky, his price, spawning, sleep and wake, interacting, company, live settings.</summary>
[Collection("game")]
public class RoundTests
{
    readonly Game _g;
    public RoundTests(Game g) { _g = g; }

    static Terminal Term => UnityEngine.Object.FindObjectOfType<Terminal>();

    // The local player steps up beside him, on the room's side.
    void Beside()
    {
        Vector3 p = R.transform.position, c = StartOfRound.Instance.shipInnerRoomBounds.bounds.center;
        // The room's center is lowered to his height so the step is level. With him at (0, 1, 0)
        // and the center at (3, 5, 4), the direction is (0.6, 0, 0.8) and the player stands at
        // (0.9, 1, 1.2), 1.5 units away.
        _g.Run("at " + At(p + (new Vector3(c.x, p.y, c.z) - p).normalized * 1.5f));
    }

    // ---- one test a job, as the example drives it

    [Fact]
    public void Buying_OrderDenyConfirmInfo()
    {
        _g.Reset();
        // $400 is the default Price; the round starts with 1000 credits, which deny leaves
        // untouched.
        Assert.Contains("You have requested to order Rocky. Total cost of item: $400.", _g.Run("type buy rocky"));
        Assert.Contains("Cancelled order.", _g.Run("type deny"));
        Assert.False(Store.Unlocked);
        Assert.Equal(1000, Term.groupCredits);
        // The bare word rocky reaches the same order prompt as buy rocky.
        Assert.Contains("order Rocky", _g.Run("type rocky"));
        // Confirming takes the $400: 1000 - 400 = 600.
        Assert.Contains("Your new balance is $600.", _g.Run("type confirm"));
        Assert.True(Store.Unlocked);
        Assert.Equal(600, Term.groupCredits);
        Assert.Contains("An Eridian engineer", _g.Run("type info rocky"));
    }

    [Fact]
    public void Price_AppliesAtOnceAndNegativeIsZero()
    {
        _g.Reset();
        // The new price applies as soon as it is set, without a new round, and the negative value
        // is shown as a cost of $0.
        _g.Run("set Price = -5");
        Assert.Contains("Total cost of item: $0.", _g.Run("type buy rocky"));
    }

    [Fact]
    public void Price_RoundStartAppliesTheHostPrice()
    {
        _g.Reset();
        Store.ApplyPrice(123);   // stale, as a client keeps its last host's price
        _g.Reset();              // a new round starts on the host, price 400
        Assert.Contains("Total cost of item: $400.", _g.Run("type buy rocky"));
    }

    [Fact]
    public void Spawning_AsleepInTheShipOnceBought_GoneWithTheUpgradeOrRound()
    {
        _g.Reset();
        // Before he is bought, running frames never spawns him.
        _g.Run("frames 60");
        Assert.Null(R);
        // Buying spawns him within 40 frames without choosing his sleep spot again for a room
        // change.
        Assert.DoesNotContain("the ship's room changed", _g.Run("type buy rocky", "type confirm", "frames 40"));
        Assert.NotNull(R);
        Assert.Equal(Mode.Sleep, R.Mode);
        Assert.True(R.InShip);
        // Revoking the unlock by hand makes him notice within 40 frames that the upgrade is gone,
        // and he despawns.
        StartOfRound.Instance.unlockablesList.unlockables[Store.Index].hasBeenUnlockedByPlayer = false;
        Assert.Contains("upgrade gone, removing him", _g.Run("frames 40"));
        Assert.Null(R);

        _g.Reset(bought: true);
        Assert.NotNull(R);
        StandIn.LoadScene();   // the round ends
        Assert.Null(R);
        // Back to an unbought round, so the next test does not inherit this scene.
        _g.Reset();
    }

    [Fact]
    public void SleepAndWake_LandWakesHim_LeaveBringsHimHomeToSleep_HeRidesTheShip()
    {
        Assert.Contains("audio: Rocky_sleep", _g.Reset(bought: true));   // he hums in his sleep
        Transform ship = StartOfRound.Instance.elevatorTransform;
        // Kept in the ship's local frame, so that after the ship moves the same point can be
        // compared with where he ends up.
        Vector3 spot = ship.InverseTransformPoint(R.transform.position);
        _g.Run("land");
        Assert.Equal(Mode.Idle, R.Mode);
        Assert.Equal(0f, ship.position.y);
        Assert.True(Vector3.Distance(ship.TransformPoint(spot), R.transform.position) < 0.05f);   // rode down

        Beside();
        // A fist bump sets him following, then the player walks out of the ship for long enough
        // that he follows outside.
        _g.Run("crouch", "look rocky", "press e", "stand", "walk 7 0 0", "frames 120", "walk 12 0 6", "frames 240");
        Assert.False(R.InShip);
        // Leaving sends him back to his spot, asleep, as the ship rises to Moon.OrbitHeight.
        _g.Run("leave");
        Assert.Equal(Mode.Sleep, R.Mode);
        Assert.Equal(Moon.OrbitHeight, ship.position.y);
        Assert.True(R.InShip);
        Assert.True(Vector3.Distance(ship.TransformPoint(spot), R.transform.position) < 0.05f);   // home, and rode up
    }

    [Fact]
    public void Interacting_BumpStayPickUpPutDown()
    {
        _g.Reset(bought: true);
        Beside();
        _g.Run("crouch");
        // Crouched beside him, the hover text says why he will not respond while asleep.
        Assert.Contains("hover: Asleep until you land", _g.Run("look rocky"));
        _g.Run("press e");
        Assert.Equal(Mode.Sleep, R.Mode);   // asleep he can't be clicked

        _g.Run("land");
        Assert.Contains("hover: Fist bump : [E]", _g.Run("look rocky"));
        _g.Run("press e");
        Assert.Equal(Mode.Follow, R.Mode);
        // Once he follows, the same look offers Stay instead of a bump.
        Assert.Contains("hover: Stay here : [E]", _g.Run("frames 60", "look rocky"));
        _g.Run("press e");
        Assert.Equal(Mode.Stay, R.Mode);
        // After the player stands, the prompt on a staying Rocky is to pick him up.
        Assert.Contains("hover: Pick up Rocky : [E]", _g.Run("stand", "frames 60", "look rocky"));
        _g.Run("press e");
        Assert.Equal(Mode.Carried, R.Mode);
        Assert.True(R.CarriedBy(Me));
        _g.Run("frames 60", "look 4 0 0", "press e");   // nothing hovered: E puts him down
        Assert.Equal(Mode.Follow, R.Mode);
    }

    [Fact]
    public void Company_InsanityFallsNearHimAwake_RisesWithoutHim()
    {
        _g.Reset(bought: true);
        _g.Run("land");
        Beside();
        // Sets the local player's insanity to 20, runs 60 frames and returns the change: negative
        // when he calms the player, positive otherwise.
        float Change()
        {
            Me.insanityLevel = 20f;
            _g.Run("frames 60");
            return Me.insanityLevel - 20f;
        }
        Assert.True(Change() < -0.9f);
        // With the setting off, his company no longer counts even when he is near.
        _g.Run("set Counts as company = false");
        Assert.True(Change() > 0.9f);
        _g.Run("set Counts as company = true", "at 30 0 -10");   // far from him
        Assert.True(Change() > 0.9f);
    }

    /// <summary>
    /// Counts Net.BroadcastConfig calls through the Harmony postfix Counted.
    /// </summary>
    static int _sent;
    static void Counted() => _sent++;

    [Fact]
    public void LiveSettings_HostAppliesAndResendsItsThree_ClientSendsNothing()
    {
        _g.Reset();
        // Harmony patches outlive a test, so patching only once keeps a repeat run from adding a
        // second postfix that would count each broadcast twice.
        if (!Harmony.HasAnyPatches("tests.round"))
            new Harmony("tests.round").Patch(AccessTools.Method(typeof(Net), nameof(Net.BroadcastConfig)),
                postfix: new HarmonyMethod(typeof(RoundTests), nameof(Counted)));
        _sent = 0;
        // Price, Sound frequency and Carry items are the three settings the host applies and
        // broadcasts, one call each.
        _g.Run("set Price = 300", "set Sound frequency = 0.5", "set Carry items = false");
        Assert.Equal(3, _sent);
        Assert.Contains("$300", _g.Run("type buy rocky", "type deny"));
        // Walk speed and Volume change only locally, so the count stays at 3.
        _g.Run("set Walk speed = 3", "set Volume = 0.5");
        Assert.Equal(3, _sent);

        // As a client of another host: the change stays local and nothing is applied or sent.
        NetworkManager nm = NetworkManager.Singleton;
        // Binding to port 0 lets the operating system pick a free port; the listener is stopped at
        // once so the other host can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var other = new GameObject("OtherHost").AddComponent<NetworkManager>();
        try
        {
            Assert.True(other.StartHost(port));
            // The test's manager must stop hosting before it can join the other host as a client.
            nm.Shutdown();
            Assert.True(nm.StartClient(port));
            _g.Run("set Price = 100");
            // As a client, the new price is neither broadcast nor applied, so the store still
            // shows $300.
            Assert.Equal(3, _sent);
            Assert.Contains("$300", _g.Run("type buy rocky"));
        }
        finally
        {
            // Restores the test's manager as host and starts a fresh round, whether or not the
            // asserts passed.
            nm.Shutdown();
            UnityEngine.Object.Destroy(other.gameObject);
            nm.StartHost();
            _g.Reset();
        }
    }

    // ---- the rules

    [Theory]
    [InlineData("  ROCKY. ", "RockyBuy")]
    [InlineData("buy horn", "LoudHornBuy")]      // other words are the game's
    public void Store_OverrideAliases(string typed, string node)
    {
        _g.Reset();
        // The first case shows that capitals, outer spaces and a trailing period still reach
        // RockyBuy; the second shows that words for other items keep the game's own node.
        _g.Run("type " + typed);
        Assert.Equal(node, Term.currentNode.name);
    }

    [Fact]
    public void Store_NotInTheListYet_LeavesTheGamesResult()
    {
        _g.Reset();
        // With his entry removed, the override logs that and leaves the game's ParserError in
        // place; Reset afterwards puts the list back.
        StartOfRound.Instance.unlockablesList.unlockables.RemoveAt(Store.Index);
        Assert.Contains("not in the unlockables list yet", _g.Run("type buy rocky"));
        Assert.Equal("ParserError", Term.currentNode.name);
        _g.Reset();
    }

    [Fact]
    public void Store_BuyNodeIsReusedAndItsCostRefreshed()
    {
        _g.Reset();
        _g.Run("type buy rocky");
        TerminalNode first = Term.currentNode;
        _g.Run("type deny");
        // A second buy after a price change reuses the node built the first time, logs no rebuild,
        // and shows the new cost.
        string again = _g.Run("set Price = 50", "type buy rocky");
        Assert.DoesNotContain("built buy node", again);
        Assert.Same(first, Term.currentNode);
        Assert.Contains("$50", again);
        // Confirming charges the refreshed price too: 1000 - 50 = 950.
        Assert.Contains("balance is $950", _g.Run("type confirm"));   // the confirm node's cost too
    }

    [Fact]
    public void HostInteract_Branches()
    {
        _g.Reset(bought: true);
        // Landing wakes him to Idle, and a second player with id 1 joins, so clicks from someone
        // other than player 0 can be tried.
        _g.Run("land", "player 1 Crew 2 0 1");
        R.HostInteract(0, Net.Act.PutDown);
        Assert.Equal(Mode.Idle, R.Mode);                 // nothing to put down
        R.HostInteract(0, Net.Act.Stay);
        Assert.Equal(Mode.Follow, R.Mode);               // Stay while not following this player follows
        R.HostInteract(0, Net.Act.Bump);
        Assert.Equal(Mode.Follow, R.Mode);               // Bump always follows
        R.HostInteract(0);
        Assert.Equal(Mode.Stay, R.Mode);                 // Auto when following this player: stay
        R.HostInteract(1);
        Assert.Equal((Mode.Follow, 1UL), (R.Mode, R.Target));   // Auto from another: follows them
        R.HostInteract(0, Net.Act.PickUp);
        Assert.Equal((Mode.Carried, 0UL), (R.Mode, R.Target));
        R.HostInteract(1, Net.Act.PutDown);
        Assert.Equal((Mode.Carried, 0UL), (R.Mode, R.Target));   // only the carrier puts him down
        R.HostInteract(0, Net.Act.PickUp);
        Assert.Equal((Mode.Follow, 0UL), (R.Mode, R.Target));   // the carrier's PickUp puts him down
        _g.Run("die");
        R.HostInteract(0, Net.Act.PickUp);
        Assert.Equal(Mode.Follow, R.Mode);               // a dead player's click is ignored
        R.KnockOut();
        R.HostInteract(1, Net.Act.Bump);
        Assert.Equal(Mode.Out, R.Mode);                  // knocked out he can't be clicked
    }

    [Fact]
    public void SleepSpot_KeepsOffTheDoorSpawnsAndInteractables()
    {
        _g.Reset(bought: true);
        var round = StartOfRound.Instance;
        Vector3 spot = R.transform.position;
        // His first spot is more than 3 units from the door and more than 1.5 units from every
        // player spawn.
        Assert.True(Vector3.Distance(spot, round.shipDoorNode.position) > 3f);
        Assert.All(round.playerSpawnPositions, s => Assert.True(Vector3.Distance(spot, s.position) > 1.5f));

        // Something to click put where he sleeps: the next spawn picks another spot, clear of it.
        var blocker = new GameObject("Blocker") { layer = 9 };
        // Parented to the ship, then moved a unit above his spot, and given a trigger collider and
        // an InteractTrigger so it counts as something to interact with.
        blocker.transform.SetParent(round.elevatorTransform, false);
        blocker.transform.position = spot + Vector3.up;
        blocker.AddComponent<BoxCollider>().isTrigger = true;
        blocker.AddComponent<InteractTrigger>();
        // Despawned while still bought, he respawns within 40 frames at a new spot that keeps
        // clear of both the blocker and the door.
        Rocky.Despawn();
        _g.Run("frames 40");
        Assert.True(Vector3.Distance(R.transform.position, spot) > 1.5f);
        Assert.True(Vector3.Distance(R.transform.position, round.shipDoorNode.position) > 3f);

        // Only a real change of the room's size or place in the ship chooses the spot again.
        round.shipInnerRoomBounds.transform.position += Vector3.forward;
        Assert.Contains("the ship's room changed", _g.Run("frames 2"));
    }
}
