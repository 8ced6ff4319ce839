using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using RockyCompanion;
using UnityEngine;
using Xunit;
using static Tests.Game;

namespace Tests;

/// <summary>Issue 6, items 1-4: following him round the moon, ledges and gaps, the facility door, mourning.
/// Places are G1's moon (stubs/Game/Moon.cs).</summary>
[Collection("game")]
public class FollowTests
{
    readonly Game _g;
    public FollowTests(Game g) { _g = g; }

    static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Instance;
    static object Call(string method, params object[] args) => typeof(Rocky).GetMethod(method, Any).Invoke(R, args);
    static T Get<T>(string field) => (T)typeof(Rocky).GetField(field, Any).GetValue(R);
    static void Set(string field, object value) => typeof(Rocky).GetField(field, Any).SetValue(R, value);

    // Landed, and he follows you (a fist bump), you standing at `at`.
    void Following(string at = "10 0 0")
    {
        _g.Reset(bought: true);
        _g.Run("land");
        _g.Run("at " + At(R.transform.position + new Vector3(2f, 0f, 0f)), "crouch", "look rocky", "press e", "stand");
        Assert.Equal(Mode.Follow, R.Mode);
        _g.Run("at " + at, "frames 240");
    }

    // A box of the level's (layer 11), min corner to max corner; the next Reset's scene load removes it.
    static void Box(Vector3 min, Vector3 max)
    {
        var go = new GameObject("TestBox") { layer = 11 };
        go.transform.position = (min + max) * 0.5f;
        go.AddComponent<BoxCollider>().size = max - min;
    }

    // ---- one test a job, as the example drives it

    [Fact]
    public void Following_GoesRoundTheWall_StopsAndFacesYou_RunsWhenFar_WarpsPastCatchUp()
    {
        Following();
        // You step past the wall (x 11.5..12.5, z -4..4): he walks round it, never through it.
        _g.Run("at 15 0 0");
        var wall = new Bounds(new Vector3(12f, 1.25f, 0f), new Vector3(1f, 2.5f, 8f));
        for (int i = 0; i < 300; i++)
        {
            _g.Run("frames 1");
            Assert.False(wall.Contains(R.transform.position + Vector3.up * 0.3f), $"in the wall at {R.transform.position}");
        }
        float d = Vector3.Distance(R.transform.position, Me.transform.position);
        Assert.InRange(d, 1.2f, 3f);
        Assert.True(Vector3.Dot(R.transform.forward, Flat(Me.transform.position - R.transform.position).normalized) > 0.9f);

        // Less than a metre past the follow distance he stays; more, and he comes.
        Vector3 stood = R.transform.position, away = Flat(Me.transform.position - stood).normalized;
        _g.Run("at " + At(stood + away * 3.6f), "frames 30");
        Assert.Equal(stood, R.transform.position);
        _g.Run("at " + At(stood + away * 4.5f), "frames 30");
        Assert.NotEqual(stood, R.transform.position);

        // Over 10 m behind he runs (7 m/s), not walks (4.5 m/s).
        _g.Run("frames 60", "at 15 0 16", "frames 2");
        Vector3 was = R.transform.position;
        _g.Run("frames 10");
        Assert.InRange(Vector3.Distance(was, R.transform.position), 1.05f, 1.25f);

        // Beyond the catch-up distance (40 m) he warps behind you.
        Assert.Contains("Rocky: warped to", _g.Run("at 75 0 0", "frames 2"));
        Assert.True(Vector3.Distance(R.transform.position, Me.transform.position) < 3f);
    }

    [Fact]
    public void Traversal_HopsTheLedge_ClimbsTheWall_JumpsTheGap_WarpsOverTheWideOne()
    {
        Following("18 0 8");
        Assert.Contains("Rocky: hop up", _g.Run("at 21.5 1.2 10", "walk 24 1.2 10", "frames 300"));
        Assert.Equal(1.2f, R.transform.position.y, 2);
        Assert.Contains("Rocky: climb", _g.Run("at 28 0 4", "frames 200", "at 31 3 8", "walk 33 3 12", "frames 300"));
        Assert.Equal(3f, R.transform.position.y, 2);
        _g.Run("at 38 0 0", "frames 300");
        Assert.Contains("Rocky: jump", _g.Run("at 46 0 0", "walk 48 0 0", "frames 300"));
        Assert.True(R.transform.position.x > 44f);
        string wide = _g.Run("at 58 0 0", "frames 200", "at 69 0 0", "walk 71 0 0", "frames 300");
        Assert.Contains("Rocky: gap too wide", wide);
        Assert.True(R.transform.position.x > 66.5f && R.transform.position.y > -0.5f, $"at {R.transform.position}");
    }

    [Fact]
    public void FacilityDoor_HeRunsToHisDoorAndComesThrough()
    {
        Following("28 0 -6");
        var outside = new Vector3(35f, 0f, -10f);
        float before = Vector3.Distance(R.transform.position, outside);
        _g.Run("at 0 -100 -11", "frames 30");
        Assert.True(Vector3.Distance(R.transform.position, outside) < before - 2f, "he runs to the door");
        Assert.True(R.transform.position.y > -1f);
        _g.Run("frames 150");
        Assert.True(Vector3.Distance(R.transform.position, new Vector3(0f, -100f, -13.5f)) < 1f, $"inside at {R.transform.position}");
    }

    [Fact]
    public void FacilityDoor_TooFarToRunIn6s_HeWarpsToYourSide()
    {
        // From the far corner the door is ~60 m away (over 8 s at a run).
        Following("-17 0 17");
        _g.Run("at 0 -100 -11", "frames 330");
        Assert.True(R.transform.position.y > -1f, "still outside, running");
        _g.Run("frames 60");
        Assert.True(R.transform.position.y < -99f, $"inside at {R.transform.position}");
    }

    [Fact]
    public void Mourning_GoesToTheBody_SaysSad_ThenFollowsTheNearestLivingPlayer()
    {
        Following("0 0 -10");
        _g.Run("player 1 Bob 25 0 -15");
        string said = _g.Run("at 0 0 -16", "die", "frames 300");
        Assert.Contains("died; he goes to the body", said);
        Assert.Equal(Mode.Mourn, R.Mode);
        Assert.True(Vector3.Distance(R.transform.position, Me.deadBody.transform.position) < 2.5f);
        said += _g.Run("frames 3360");
        // "sad" at once, then every 5 s times Voice.Scale, for 60 s.
        int sads = said.Split('\n').Count(l => l.Contains("audio: Rocky_sad"));
        Assert.Equal((int)Math.Ceiling(60f / (5f * Voice.Scale)), sads);
        Assert.Contains("Rocky: now follows Bob.", said);
        Assert.Equal(Mode.Follow, R.Mode);
        Assert.Equal(1ul, R.Target);
    }

    [Fact]
    public void Mourning_WarpsToABodyOnTheOtherSide_AndIdlesWithNobodyLeft()
    {
        Following("0 0 -10");
        _g.Run("at 0 -100 0", "die", "frames 5");
        Assert.Equal(Mode.Mourn, R.Mode);
        Assert.True(Vector3.Distance(R.transform.position, Me.deadBody.transform.position) < 2f, $"at {R.transform.position}");
        _g.Run("frames 3660");
        Assert.Equal(Mode.Idle, R.Mode);
    }

    // ---- the rules

    [Fact]
    public void Repath_TakesYourTrail_WhenThereIsNoPath_OrOnlyALongWayRound()
    {
        Following("-12 0 0");
        var trail = Get<List<Vector3>>("_trail");

        // No path: the goal is in the air, off the navmesh. He joins the trail at its latest point about
        // as near him as the nearest (within a metre), and it ends at the goal.
        R.transform.position = new Vector3(-10f, 0f, 10f);
        trail.Clear();
        for (int i = 0; i < 6; i++) trail.Add(new Vector3(-10f, 0f, 11f + i));
        Call("Repath", new Vector3(-10f, 6f, 17f));
        Vector3[] path = Get<Vector3[]>("_path");
        Assert.Equal(new Vector3(-10f, 6f, 17f), path[^1]);
        Assert.Equal(new Vector3(-10f, 0f, 12f), path[0]);
        Assert.Equal(0f, Get<float>("_badPath"));

        // A long way round (a 38 m wall, too high to climb) also takes the trail through the gap you used.
        Box(new Vector3(-14.5f, 0f, -19f), new Vector3(-13.5f, 4f, 19f));
        R.transform.position = new Vector3(-15.5f, 0f, 0f);
        trail.Clear();
        trail.AddRange(new[] { new Vector3(-15.5f, 0f, 0.5f), new Vector3(-14f, 0f, 0.5f), new Vector3(-12.5f, 0f, 0.5f) });
        Call("Repath", new Vector3(-12f, 0f, 0f));
        Assert.Equal(4, Get<Vector3[]>("_path").Length);

        // Without the trail he goes the long way.
        trail.Clear();
        Call("Repath", new Vector3(-12f, 0f, 0f));
        Assert.Contains(Get<Vector3[]>("_path"), c => Math.Abs(c.z) > 18f);
    }

    [Fact]
    public void Repath_CountsBadPaths_AndWarpsAfterSevenInARow()
    {
        Following("-12 0 0");
        Get<List<Vector3>>("_trail").Clear();
        R.transform.position = new Vector3(-10f, 0f, 10f);
        // On the mesh with the goal off it: a quarter each time.
        Call("Repath", new Vector3(-10f, 6f, 17f));
        Call("Repath", new Vector3(-10f, 6f, 17f));
        Assert.Equal(0.5f, Get<float>("_badPath"));
        // A complete path clears it.
        Call("Repath", new Vector3(-10f, 0f, 14f));
        Assert.Equal(0f, Get<float>("_badPath"));
        // A partial path that ends over 4 m short counts: the top of the 4 m entrance block can't be reached.
        R.transform.position = new Vector3(30f, 0f, -8f);
        Call("Repath", new Vector3(35f, 4f, -13f));
        Assert.Equal(0.25f, Get<float>("_badPath"));
        // Off the mesh himself: back to nothing.
        R.transform.position = new Vector3(30f, 10f, -8f);
        Call("Repath", new Vector3(-10f, 6f, 17f));
        Assert.Equal(0f, Get<float>("_badPath"));

        // Following you up there, he gives up after about 1.75 s and warps behind you, onto it.
        R.transform.position = new Vector3(30f, 0f, -8f);
        _g.Run("at 30 0 -8", "frames 120");
        string log = _g.Run("at 35 4 -13", "frames 150");
        Assert.Contains("Rocky: no path to the player, warping.", log);
        Assert.Equal(4f, R.transform.position.y, 2);
    }

    [Fact]
    public void Following_StuckFor4s_WarpsToYou()
    {
        // You on a 3.5 m block (too high to climb), 0.3 m in from its edge: his path ends at its foot,
        // under 4 m from you (not a bad path) but beyond the follow distance, so he stands wanting to move.
        Following("-13 0 -6");
        Box(new Vector3(-15f, 0f, -15f), new Vector3(-11f, 3.5f, -11f));
        string log = _g.Run("at -13 3.5 -11.3", "frames 180");
        Assert.DoesNotContain("warp", log);
        Assert.Contains("Rocky: stuck, warping to the player.", _g.Run("frames 180"));
    }

    [Fact]
    public void TryTraverse_HopsUpTo1_6m_ClimbsAbove_JumpsAGapUpTo2mUp_WarpsAbove()
    {
        Following("-12 0 0");
        // Ledges as the moon's are built: you step up onto one, and he follows you.
        Box(new Vector3(-10f, 0f, 6f), new Vector3(-6f, 1.6f, 14f));
        Box(new Vector3(-10f, 0f, -14f), new Vector3(-6f, 1.7f, -6f));
        Assert.Contains("Rocky: hop up", _g.Run("at -12 0 10", "frames 200", "at -8.5 1.6 10", "walk -7 1.6 10", "frames 300"));
        Assert.Equal(1.6f, R.transform.position.y, 2);
        Assert.Contains("Rocky: climb", _g.Run("at -12 0 -10", "frames 300", "at -8.5 1.7 -10", "walk -7 1.7 -10", "frames 300"));
        Assert.Equal(1.7f, R.transform.position.y, 2);
        // Level ground ahead: he just walks.
        var open = new Vector3(-10f, 0f, 0f);
        Set("_path", new[] { open, open + new Vector3(3f, 0f, 0f) });
        Assert.False((bool)Call("TryTraverse", open, open + new Vector3(3f, 0f, 0f), Me));

        // The far side of the 4 m ditch raised: 1.9 m up is jumped, 2.3 m up is warped.
        Box(new Vector3(44f, 0f, 4f), new Vector3(47f, 1.9f, 8f));
        Box(new Vector3(44f, 0f, -8f), new Vector3(47f, 2.3f, -4f));
        Assert.Contains("Rocky: jump", _g.Run("at 38 0 6", "frames 400", "at 45.5 1.9 6", "walk 46.5 1.9 6", "frames 300"));
        Assert.Equal(1.9f, R.transform.position.y, 2);
        Assert.Contains("2.3 m up), warping over", _g.Run("at 38 0 -6", "frames 300", "at 45.5 2.3 -6", "walk 46.5 2.3 -6", "frames 300"));
    }

    [Fact]
    public void RecordTrail_KeepsPointsAtLeast0_7mApart_BreaksOnAJump_Keeps80_BelongsToOnePlayer()
    {
        Following("-12 0 0");
        var trail = Get<List<Vector3>>("_trail");
        void Step(PlayerControllerB p, float x, float z) { p.transform.position = new Vector3(x, 0f, z); Call("RecordTrail", p); }

        Step(Me, -15f, 0f);
        trail.Clear();
        Step(Me, -15f, 0f);
        Step(Me, -14.5f, 0f);
        Assert.Single(trail);
        Step(Me, -14.2f, 0f);
        Assert.Equal(2, trail.Count);
        // A jump of over 5 m (a teleport) starts a new trail.
        Step(Me, -8f, 0f);
        Assert.Equal(new[] { new Vector3(-8f, 0f, 0f) }, trail);
        for (int i = 1; i <= 90; i++) Step(Me, -8f + i % 2 * 0.5f, i * 0.6f);
        Assert.Equal(80, trail.Count);

        // Another player's steps start the trail afresh.
        _g.Run("player 1 Bob -10 0 5");
        PlayerControllerB bob = StartOfRound.Instance.allPlayerScripts.First(p => p.actualClientId == 1);
        Step(bob, -10f, 5f);
        Assert.Equal(new[] { new Vector3(-10f, 0f, 5f) }, trail);
    }
}
