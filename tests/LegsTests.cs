/*
 * Tests Rocky's legs on the placeholder rig: feet that stay planted and step in turn while he
 * follows, a body that rises and pitches with speed, legs folded asleep or knocked out, and tips
 * that grip whoever carries him. Helpers find bones by name and number (Upper0 to Upper4, Lower,
 * Tip, and Body), and read Legs' private record of each leg by reflection. Following resets to a
 * bought, landed Rocky and fist-bumps him before the movement tests.
 */
using System;
using System.Linq;
using System.Reflection;
using RockyCompanion;
using UnityEngine;
using Xunit;
using static Tests.Game;

namespace Tests;

/// <summary>Issue 6, item 5: his legs on the placeholder rig, through the plug-in as the host loads it.</summary>
[Collection("game")]
public class LegsTests
{
    readonly Game _game;
    public LegsTests(Game game) { _game = game; }

    /// <summary>
    /// Finds private as well as public instance fields, as the reflection in Feet needs.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    static Transform Root => R.transform;
    static Transform Body => R.GetComponentsInChildren<Transform>(true).First(t => t.name == "Body");
    static Transform[] Bones(string name)
    {
        Transform[] all = R.GetComponentsInChildren<Transform>(true);
        // Returns the five bones named with the given prefix, indexed 0 to 4 in rig order; First
        // throws when one is missing.
        return Enumerable.Range(0, 5).Select(i => all.First(t => t.name == name + i)).ToArray();
    }
    /// <summary>
    /// The highest knee, measured in his root's local space so that height does not depend on where
    /// he stands.
    /// </summary>
    static float KneeHeight => Bones("Lower").Max(k => Root.InverseTransformPoint(k.position).y);

    // Legs' own record of each leg, in rig order (neighbours are i and i + 1 round the body).
    static (bool stepping, Vector3 foot)[] Feet()
    {
        // Rocky's private _legs holds a Legs, whose own private _legs array holds one record per
        // leg, each with Stepping and Foot fields.
        object legs = typeof(Rocky).GetField("_legs", Any).GetValue(R);
        var list = (Array)typeof(Legs).GetField("_legs", Any).GetValue(legs);
        return list.Cast<object>().Select(l =>
            ((bool)l.GetType().GetField("Stepping").GetValue(l), (Vector3)l.GetType().GetField("Foot").GetValue(l))).ToArray();
    }

    // Pitch (nose down positive) and height of his body over his root.
    static (float pitch, float height) Pose()
    {
        // eulerAngles gives 0 to 360, so an angle of 355 becomes -5 and a nose-up tilt reads as
        // negative.
        float x = (Quaternion.Inverse(Root.rotation) * Body.rotation).eulerAngles.x;
        return (x > 180f ? x - 360f : x, Root.InverseTransformPoint(Body.position).y);
    }

    // Bought, landed, and following you after a fist bump (a crouching click).
    void Following()
    {
        _game.Reset(bought: true);
        _game.Run("land", "look rocky", "crouch", "press e", "stand");
        Assert.Equal(Mode.Follow, R.Mode);
    }

    // A tip that can reach its planted foot stands on it.
    static void OnItsFoot(int i, Vector3 foot, string when)
    {
        Transform up = Bones("Upper")[i], low = Bones("Lower")[i], tip = Bones("Tip")[i];
        float reach = (low.position - up.position).magnitude + (tip.position - low.position).magnitude;
        // A foot farther than 97% of the two segments' reach cannot be touched exactly, so it is
        // not checked.
        if ((foot - up.position).magnitude > 0.97f * reach) return;
        float miss = (tip.position - foot).magnitude;
        Assert.True(miss < 0.02f, $"{when}: tip {i} is {miss:F3} m off its planted foot");
    }

    [Fact]
    public void FeetStayPlantedAndStepInTurnAsHeFollows()
    {
        Following();
        _game.Run("frames 60");   // standing up from sleep's fold
        // Waits up to 180 frames for every foot to be down before taking the standing pose.
        for (int f = 0; f < 180 && Feet().Any(l => l.stepping); f++) _game.Run("frames 1");
        var still = Feet();
        for (int i = 0; i < 5; i++)
        {
            Assert.InRange(still[i].foot.y, -0.05f, 0.05f);   // on the ship's floor
            OnItsFoot(i, still[i].foot, "standing");
        }

        Vector3 from = Root.position;
        var landings = new int[5];
        var prev = still;
        _game.Run("walk 8 0 0");
        for (int f = 0; f < 420; f++)
        {
            // At frame 200 the walk turns toward z = -15, so he has to change direction
            // mid-stride.
            if (f == 200) _game.Run("walk 8 0 -15");
            _game.Run("frames 1");
            var now = Feet();
            Assert.True(now.Count(l => l.stepping) <= 2, $"frame {f}: more than two feet up");
            for (int i = 0; i < 5; i++)
            {
                // Leg 4's neighbour is leg 0, through the modulo.
                Assert.False(now[i].stepping && now[(i + 1) % 5].stepping, $"frame {f}: neighbours {i} and {(i + 1) % 5} step together");
                if (prev[i].stepping && !now[i].stepping) landings[i]++;
                if (now[i].stepping) continue;
                // A foot planted on the last frame and this one must sit at exactly the same
                // point; a foot that just landed is only checked against its tip.
                if (!prev[i].stepping) Assert.True(now[i].foot == prev[i].foot, $"frame {f}: planted foot {i} slid");
                OnItsFoot(i, now[i].foot, $"frame {f}");
            }
            prev = now;
        }
        Assert.True((Root.position - from).magnitude > 10f, "he didn't follow");
        // Each of the five legs must land at least three times over the 420 frames.
        Assert.All(landings, n => Assert.True(n >= 3, $"a leg stepped only {n} times"));
    }

    [Fact]
    public void BodyRidesAndPitchesWithHisSpeed()
    {
        Following();
        _game.Run("frames 120");
        var still = Pose();
        // You are suddenly 16 m away: he runs (over 10 m behind).
        _game.Run("at 8 0 -15", "frames 45");
        var run = Pose();
        Assert.InRange(still.pitch, -0.5f, 0.5f);
        // The upper bound 5.01 leaves room for rounding above the 5° cap.
        Assert.InRange(run.pitch, 4f, 5.01f);   // 5° from 4.5 m/s up
        Assert.True(run.height > still.height + 0.03f, $"body at {run.height:F3} running, {still.height:F3} standing");
        // Caught up and standing again, he levels out.
        _game.Run("frames 240");
        Assert.InRange(Pose().pitch, -0.5f, 0.5f);
    }

    [Fact]
    public void FoldsHisLegsAsleepAndKnockedOut()
    {
        _game.Reset(bought: true);
        _game.Run("frames 120");
        Assert.Equal(Mode.Sleep, R.Mode);
        Assert.True(KneeHeight < 0.15f, $"asleep, knees at {KneeHeight:F2} m");
        _game.Run("land", "frames 90");
        Assert.Equal(Mode.Idle, R.Mode);
        Assert.True(KneeHeight > 0.5f, $"awake, knees at {KneeHeight:F2} m");
        R.KnockOut();
        _game.Run("frames 150");
        Assert.True(KneeHeight < 0.15f, $"knocked out, knees at {KneeHeight:F2} m");
    }

    [Fact]
    public void GripsTheOneWhoCarriesHim()
    {
        _game.Reset(bought: true);
        _game.Run("land", "look rocky", "press e", "frames 60");   // standing, a click picks him up
        Assert.Equal(Mode.Carried, R.Mode);
        var p = GameNetworkManager.Instance.localPlayerController;
        // Falls back to 1.5 m above the player's root when the controller has no upperSpine.
        Vector3 spine = p.upperSpine != null ? p.upperSpine.position : p.transform.position + Vector3.up * 1.5f;
        foreach (Transform tip in Bones("Tip"))
        {
            Assert.True((tip.position - spine).magnitude < 0.75f, $"{tip.name} {(tip.position - spine).magnitude:F2} m from the spine");
            Assert.True(tip.position.y > p.transform.position.y + 0.6f, $"{tip.name} hangs down to {tip.position.y:F2}");
        }
    }
}
