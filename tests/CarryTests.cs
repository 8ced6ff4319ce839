/*
 * xUnit tests for Rocky's item carrying, driven through text commands sent to the shared Game
 * fixture. They cover giving a held item with the Give key, taking it back, putting items down,
 * rebinding the key, and the host-side rules in Carry. Ready resets to a bought Rocky, optionally
 * lands, and stands you 2 m from him. Grab spawns an item beside you and picks it up, and Give
 * looks at him and presses J. All tests share one game through the "game" collection, so each
 * starts with Ready, and those that change keys, settings or private fields put them back in
 * finally blocks.
 */
using System;
using System.Collections;
using System.Reflection;
using GameNetcodeStuff;
using RockyCompanion;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Tests.Game;

namespace Tests;

/// <summary>Issue 8: carrying items on his shell, and the Give key.</summary>
[Collection("game")]
public class CarryTests
{
    readonly Game _g;
    public CarryTests(Game g) { _g = g; }

    /// <summary>
    /// Takes the first GrabbableObject in the scene with that name; First throws when none exists,
    /// which fails the test.
    /// </summary>
    static GrabbableObject Item(string name) => System.Linq.Enumerable.First(UnityEngine.Object.FindObjectsOfType<GrabbableObject>(), x => x.name == name);
    /// <summary>
    /// An item counts as on his shell when its parentObject's name starts with RockyCarry; a null
    /// parentObject counts as not on it.
    /// </summary>
    static bool OnShell(GrabbableObject g) => g.parentObject != null && g.parentObject.name.StartsWith("RockyCarry");
    /// <summary>
    /// Reads a private static field of Carry by reflection, such as the pending-give list _gives;
    /// an unknown name makes GetField give null, so the GetValue call throws.
    /// </summary>
    static T Field<T>(string name) => (T)typeof(Carry).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    // Landed (or in orbit), standing 2 m from him toward the room's middle (+x).
    void Ready(bool land = true)
    {
        _g.Reset(bought: true);
        if (land) _g.Run("land");
        // At formats the target position: 2 m along +x from wherever Rocky stands after the reset.
        _g.Run("at " + At(R.transform.position + new Vector3(2f, 0f, 0f)));
    }

    // An item appears 1.2 m to the side of you and you pick it up.
    GrabbableObject Grab(string name, bool twoHanded = false)
    {
        Vector3 at = Me.transform.position + new Vector3(0f, 0f, 1.2f);
        // The item is spawned first, then 30 frames let it settle before you look just above it.
        _g.Run($"item {name} {At(at)}{(twoHanded ? " two-handed" : "")}", "frames 30");
        // The hover must offer Grab on E before the press, so a look that misses fails here rather
        // than at the held-item check.
        Assert.Contains($"hover: Grab {name} : [E]", _g.Run($"look {At(at + Vector3.up * 0.2f)}"));
        _g.Run("press e", "frames 20");
        Assert.Equal(name, Me.currentlyHeldObjectServer.itemProperties.itemName);
        return Me.currentlyHeldObjectServer;
    }

    /// <summary>
    /// Looks at Rocky and presses the default J binding, returning what the game printed over the
    /// ten frames.
    /// </summary>
    string Give() => _g.Run("look rocky", "press <Keyboard>/j", "frames 10");

    // ---- one test a job, as the example drives it

    [Fact]
    public void Giving_HandsItOver_HeCarriesItOnHisShellAndItFollowsHim()
    {
        Ready();
        GrabbableObject bolt = Grab("bolt");
        // Holding an item and looking at him adds a Give line bound to J.
        Assert.Contains("Give bolt : [J]", _g.Run("look rocky"));
        string said = Give();
        // One small item fills one of the two small-item slots, which the text shows as 1/2.
        Assert.Contains("Rocky: carries bolt (1/2).", said);
        Assert.Contains("audio: Rocky_bump", said);
        Assert.Null(Me.currentlyHeldObjectServer);
        Assert.True(OnShell(bolt) && bolt.isHeldByEnemy);
        Assert.Contains("carries bolt", _g.Run("status"));

        // He follows you out of the ship, the bolt on top of him.
        _g.Run("crouch", "look rocky", "press e", "stand", "walk 7 0 0", "frames 120", "walk 12 0 6", "frames 240");
        Assert.False(R.InShip);
        Vector3 d = bolt.transform.position - R.transform.position;
        // Under 0.5 m of horizontal offset and more than 0.5 m above his root means the bolt rides
        // on top of him.
        Assert.True(new Vector2(d.x, d.z).magnitude < 0.5f && d.y > 0.5f, $"bolt at {d} from him");
        Assert.False(bolt.isInShipRoom || bolt.isInElevator);
    }

    [Fact]
    public void Giving_RefusalsShowTheirTips()
    {
        // Still in orbit, he is asleep, so the give is refused with a tip and the nut stays in
        // your hand.
        Ready(land: false);
        Grab("nut");
        Assert.Contains("tip: Rocky: He's asleep until you land.", Give());
        Assert.Equal("nut", Me.currentlyHeldObjectServer.itemProperties.itemName);   // kept

        // A crew member's body.
        Ready();
        Vector3 at = Me.transform.position + new Vector3(0f, 0f, 1.2f);
        // A second player is spawned beside you and killed, then you pick up the body; it is held
        // as a RagdollGrabbableObject.
        _g.Run($"player 1 Bob {At(at)}", "player 1 die", "frames 30", $"look {At(at + Vector3.up * 0.2f)}", "press e", "frames 20");
        Assert.IsType<RagdollGrabbableObject>(Me.currentlyHeldObjectServer);
        Assert.Contains("tip: Rocky: He won't carry bodies.", Give());
        // The refusal takes nothing onto his shell.
        Assert.Equal(0, Carry.Count);
    }

    [Fact]
    public void TakingBack_EOnHisShellTakesIt_AndTheHostStopsCountingIt()
    {
        Ready();
        GrabbableObject bolt = Grab("bolt");
        Give();
        // An item on his shell shows the ordinary Grab prompt, so E takes it back.
        Assert.Contains("hover: Grab bolt : [E]", _g.Run($"look {At(bolt.transform.position)}"));
        Assert.Contains("Rocky: bolt was taken off his shell.", _g.Run("press e", "frames 20"));
        Assert.Same(bolt, Me.currentlyHeldObjectServer);
        Assert.Equal(0, Carry.Count);
        Assert.False(bolt.isHeldByEnemy);
        Assert.Contains("carries nothing", _g.Run("status"));
        // A taken-back item can be given again at once, and the count starts again from one.
        Assert.Contains("carries bolt (1/2)", Give());   // and it can go straight back
    }

    [Fact]
    public void PuttingDown_EmptyHandsPutsThemInFrontOfYouSideBySide_AsShipScrap()
    {
        Ready();
        GrabbableObject a = Grab("bolt"); Give();
        GrabbableObject b = Grab("cog"); Give();
        Assert.Equal(2, Carry.Count);
        // With empty hands and items on his shell, the J line becomes Put his items down instead
        // of Give.
        Assert.Contains("hover: Pick up Rocky : [E]\nPut his items down : [J]", _g.Run("look rocky"));
        Assert.Contains("Rocky: puts his items down.", _g.Run("press <Keyboard>/j", "frames 60"));
        Assert.Equal(0, Carry.Count);
        foreach (GrabbableObject g in new[] { a, b })
        {
            Assert.True(g.reachedFloorTarget && !OnShell(g) && !g.isHeldByEnemy);
            // Equal to two decimal places, so any height from 0.195 to 0.205 passes.
            Assert.Equal(0.2f, g.transform.position.y, 2);   // on the ship's floor
            Assert.True(g.isInShipRoom && g.isInElevator);
            Assert.Same(StartOfRound.Instance.elevatorTransform, g.transform.parent);
        }
        // Two items sit 0.7 m apart, 0.35 m each side of the drop point, as the HostDropAll test
        // below also checks.
        Assert.Equal(0.7f, Vector3.Distance(a.transform.position, b.transform.position), 2);
    }

    [Fact]
    public void PuttingDown_HeDropsThemWhenKnockedOut_WhenTheShipLeaves_AndWhenCarryingIsSwitchedOff()
    {
        // Each way of dropping runs from a fresh Ready, and how is passed as the assertion message
        // to show which way failed.
        foreach (string how in new[] { "out", "leave", "off" })
        {
            Ready();
            GrabbableObject g = Grab("bolt");
            Give();
            Assert.True(OnShell(g), how);
            if (how == "out") R.KnockOut();
            else _g.Run(how == "leave" ? "leave" : "set Carry items = false");
            _g.Run("frames 60");
            Assert.Equal(0, Carry.Count);
            Assert.False(OnShell(g) || g.isHeldByEnemy, how);
            Assert.True(g.reachedFloorTarget, how);
        }
    }

    [Fact]
    public void HoverLine_ShowsTheKeyAsBound()
    {
        Ready();
        // Crouching with nothing in hand, the EndsWith check proves the fist-bump line is the last
        // one and no give line follows; the \r removal makes line endings compare the same on
        // every platform.
        _g.Run("crouch");   // nothing in hand and nothing on him: no line
        Assert.EndsWith("hover: Fist bump : [E]\n", _g.Run("look rocky").Replace("\r", ""));
        _g.Run("stand");
        Grab("bolt");
        // The menu rebind must be undone in finally, or later tests in the shared game would find
        // K instead of J.
        _g.Run("menu Give key K");
        try { Assert.Contains("hover: Pick up Rocky : [E]\nGive bolt : [K]", _g.Run("look rocky")); }
        finally { _g.Run("menu Give key J"); }
    }

    [Fact]
    public void GiveKey_FromInputUtils_RebindsAtOnce_ListensOnlyWhileTheRoundIsEnabled()
    {
        Ready();
        Assert.Equal("J", Keys.Binding());
        Grab("bolt");
        // Keys.Set returns the confirmation text and writes the new path into the Plugin.GiveKey
        // setting.
        Assert.Equal("give key K", Keys.Set("<Keyboard>/k"));
        try
        {
            Assert.Equal("<Keyboard>/k", Plugin.GiveKey.Value);
            // After the rebind, the old J key no longer gives.
            _g.Run("look rocky", "press <Keyboard>/j", "frames 10");
            Assert.Equal(0, Carry.Count);
            // With StartOfRound disabled, even the new K key is ignored; re-enabling it lets the
            // same press give the bolt.
            StartOfRound.Instance.enabled = false;
            _g.Run("press <Keyboard>/k", "frames 10");
            Assert.Equal(0, Carry.Count);
            StartOfRound.Instance.enabled = true;
            _g.Run("press <Keyboard>/k", "frames 10");
            Assert.Equal(1, Carry.Count);
        }
        finally { Keys.Set(Keys.DefaultGive); StartOfRound.Instance.enabled = true; }
    }

    [Fact]
    public void GiveKey_WithoutInputUtils_ThePrivateActionTakesTheSetting()
    {
        // The private _give action and _fromInputUtils flag of Keys are reached by reflection, and
        // the current action is kept so it can be put back.
        FieldInfo give = typeof(Keys).GetField("_give", BindingFlags.NonPublic | BindingFlags.Static);
        FieldInfo fromIu = typeof(Keys).GetField("_fromInputUtils", BindingFlags.NonPublic | BindingFlags.Static);
        var old = (InputAction)give.GetValue(null);
        Ready();
        Grab("bolt");
        // Listening is switched off before the fields are swapped, so the old action is not left
        // enabled once it is replaced.
        Keys.Enable(false);
        try
        {
            // Clearing the action and both InputUtils flags makes Keys.Init build its own action
            // from the GiveKey setting, here U.
            give.SetValue(null, null);
            fromIu.SetValue(null, false);   // as at a start without InputUtils
            Plugin.InputUtilsLoaded = false;
            Plugin.GiveKey.Value = "<Keyboard>/u";
            Keys.Init();
            Keys.Enable(true);
            Assert.Equal("U", Keys.Binding());
            Assert.Contains("carries bolt", _g.Run("look rocky", "press <Keyboard>/u", "frames 10"));
        }
        finally
        {
            // Restores, in order: stop listening, put back the saved action and flags, reset the
            // key setting, then listen again.
            Keys.Enable(false);
            give.SetValue(null, old);
            fromIu.SetValue(null, true);
            Plugin.InputUtilsLoaded = true;
            Plugin.GiveKey.Value = Keys.DefaultGive;
            Keys.Enable(true);
        }
    }

    // ---- the rules

    [Fact]
    public void CantTake_ChecksInOrder_AndOneSmallPlusOneTwoHandedIsTooMuch()
    {
        Ready();
        GrabbableObject crate = Grab("crate", twoHanded: true);
        // A null result means he would take the two-handed crate onto an empty shell.
        Assert.Null(Carry.CantTake(R, crate));
        _g.Run("set Carry items = false");
        // The off setting is checked first, so it is returned even with a null Rocky and a null
        // item.
        Assert.Equal("Item carrying is off in the host's settings.", Carry.CantTake(null, null));
        _g.Run("set Carry items = true");
        // With carrying on and a null item, the result is an empty string rather than null.
        Assert.Equal("", Carry.CantTake(R, null));
        // Drops the crate behind you so your hands are free to grab the bolt.
        Me.DiscardHeldObject(true, null, Me.transform.position + Vector3.back, false);

        Grab("bolt");
        Give();
        // With one small item on him, a two-handed crate is too much, while a second small cog
        // still fits.
        Assert.Contains("His shell is full: 2 small items or 1 big one.", Carry.CantTake(R, crate));
        Assert.Null(Carry.CantTake(R, Grab("cog")));
        R.KnockOut();
        // Knocked out, he refuses even before the shell is checked as full.
        Assert.Equal("He's knocked out until the ship leaves.", Carry.CantTake(R, crate));
    }

    [Fact]
    public void HostTick_PendingGives_WaitWhileHeld_LapseAfter2Point5s_AtMostFive_NeverTwice()
    {
        Ready();
        GrabbableObject held = Grab("bolt");
        ulong heldId = held.NetworkObject.NetworkObjectId;
        // A host-side give request from player 0 for the bolt still in your hand.
        Carry.HostRequest(0, Net.CarryOp.Give, heldId);
        // At 60 frames a second, 140 frames is 2.33 s.
        _g.Run("frames 140");   // 2.33 s: still waiting, never taken from your hands
        Assert.Equal(0, Carry.Count);
        Assert.Single(Field<IList>("_gives"));
        // 152 frames in all is about 2.53 s, past the 2.5 s limit, so the request is dropped.
        _g.Run("frames 12");    // past 2.5 s: lapsed
        Assert.Empty(Field<IList>("_gives"));
        // Dropping the bolt onto him after the request lapsed gives nothing.
        Me.DiscardHeldObject(true, null, R.transform.position, false);
        _g.Run("frames 10");
        Assert.Equal(0, Carry.Count);

        // Four pending, then a fifth is taken; with five pending a sixth is dropped.
        _g.Run($"item cog {At(R.transform.position + Vector3.right)}", "frames 30");
        ulong cog = Item("cog").NetworkObject.NetworkObjectId;
        Grab("nut");
        ulong nut = Me.currentlyHeldObjectServer.NetworkObject.NetworkObjectId;
        // Five requests for the nut you still hold fill the queue, so the sixth, for the cog, is
        // dropped and nothing is carried.
        for (int i = 0; i < 5; i++) Carry.HostRequest(0, Net.CarryOp.Give, nut);
        Carry.HostRequest(0, Net.CarryOp.Give, cog);
        _g.Run("frames 5");
        Assert.Equal(0, Carry.Count);
        Carry.ResetAll();
        // Four nut requests plus one for the cog make five, so the cog gets in; the repeated cog
        // request adds nothing, leaving a count of 1.
        for (int i = 0; i < 4; i++) Carry.HostRequest(0, Net.CarryOp.Give, nut);
        Carry.HostRequest(0, Net.CarryOp.Give, cog);
        Carry.HostRequest(0, Net.CarryOp.Give, cog);   // the same item again
        Assert.Contains("carries cog (1/2)", _g.Run("frames 5"));
        Assert.Equal(1, Carry.Count);
    }

    [Fact]
    public void HostDropAll_InFrontOfThePlayer_OrAlongHisRight()
    {
        Ready();
        Grab("bolt"); Give();
        Vector3 r = R.transform.position;
        Carry.HostDropAll(Me);
        GrabbableObject bolt = Item("bolt");
        // targetFloorPosition is in the parent's space, so it is carried into world space before
        // being compared.
        Vector3 floor = bolt.transform.parent.TransformPoint(bolt.targetFloorPosition);
        // You stand 2 m along +x from him, so one item lands 0.6 m his way along x with z
        // unchanged.
        Assert.Equal(r.x + 0.6f, floor.x, 2);   // one item: 0.6 m toward you (+x), not to a side
        Assert.Equal(r.z, floor.z, 2);

        _g.Run("frames 30");
        Grab("cog"); Give();
        // Picks the dropped bolt back up and gives it again, so he carries both.
        _g.Run($"look {At(bolt.transform.position)}", "press e", "frames 20", "look rocky", "press <Keyboard>/j", "frames 10");
        Assert.Equal(2, Carry.Count);
        // Standing on his position leaves no direction toward you, so the items go along his
        // right, 0.35 m each side and not forward.
        _g.Run("at " + At(R.transform.position));   // on top of him
        Carry.HostDropAll(Me);
        Vector3 right = R.transform.right;
        foreach (string n in new[] { "bolt", "cog" })
        {
            GrabbableObject g = Item(n);
            Vector3 d = g.transform.parent.TransformPoint(g.targetFloorPosition) - R.transform.position;
            Assert.Equal(0.35f, Mathf.Abs(Vector3.Dot(d, right)), 2);
            Assert.Equal(0f, Vector3.Dot(d, R.transform.forward), 2);
        }
    }
}
