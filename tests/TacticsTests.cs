using System.Linq;
using GameNetcodeStuff;
using RockyCompanion;
using UnityEngine;
using Xunit;
using static Tests.Game;

namespace Tests;

/// <summary>
/// His counters per monster and his clearing of landmines (issue 4), on the stand-in moon with the plug-in
/// loaded as the host loads it. Each counter runs with its switch on, and again with it off where that takes a path of its own.
/// </summary>
[Collection("game")]
public class TacticsTests
{
    readonly Game _game;
    public TacticsTests(Game game) { _game = game; }

    static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }

    /// <summary>Bought, landed, fist-bumped, and following you out to open ground south of the ship, at
    /// about (4.5, 0, -9) with you at (4, 0, -12); with <paramref name="off"/> that switch is turned off first.</summary>
    void Following(string off = null)
    {
        _game.Reset(bought: true);
        _game.Run("land", "at -3 0 -1", "crouch", "look rocky", "press e", "stand",
            "walk 7 0 0", "frames 120", "walk 4 0 -12", "frames 300");
        Assert.Equal(Mode.Follow, R.Mode);
        Assert.True(Flat(R.transform.position, Me.transform.position) < 4f, $"he follows: {R.transform.position}");
        if (off != null) _game.Run($"set {off} = false");
    }

    /// <summary>Frames pass one at a time until the condition holds; false if it never did.</summary>
    bool Until(System.Func<bool> done, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            if (done()) return true;
            _game.Run("frames 1");
        }
        return done();
    }

    [Fact]
    public void CoilHeadWatchedStaysStillAndHeStandsUntilTacticsGoOff()
    {
        Following();
        string log = _game.Run("enemy SpringManAI 4 0 -19", "frames 30");
        var coil = Enemies.Get(0);
        Assert.Contains("Rocky: watches the Coil-head 10 m off so that it can't move.", log);
        Assert.Equal(0f, coil.agent.speed);
        var stood = R.transform.position;
        _game.Run("at 10 0 -6", "frames 120");
        // You walked off 5 m; he stands where he was, facing it, and it is still held.
        Assert.True(Vector3.Distance(stood, R.transform.position) < 0.05f, $"he stood: {R.transform.position}");
        var toCoil = coil.transform.position - R.transform.position; toCoil.y = 0f;
        Assert.True(Vector3.Dot(R.transform.forward, toCoil.normalized) > 0.9f, "he faces it");
        Assert.Equal(0f, coil.agent.speed);

        _game.Run("set Smart tactics = false", "frames 120");
        Assert.Equal(5f, coil.agent.speed);
        Assert.True(Flat(R.transform.position, Me.transform.position) < Flat(stood, Me.transform.position) - 2f, "he follows again");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StalkingBrackenIsStaredDownToEvading(bool on)
    {
        Following(on ? null : "Smart tactics");
        string log = _game.Run("enemy FlowermanAI 4 0 -19", "frames 120");
        var bracken = Enemies.Get(0);
        Assert.Equal(on ? 1 : 0, bracken.currentBehaviourStateIndex);
        Assert.Equal(on, log.Contains("Rocky: stares down the Bracken stalking 10 m off."));
        if (!on) return;
        var toIt = bracken.transform.position - R.transform.position; toIt.y = 0f;
        Assert.True(Vector3.Dot(R.transform.forward, toIt.normalized) > 0.9f, "he faced it");
    }

    [Fact]
    public void FleaOnACrewMatesHeadIsKnockedOff()
    {
        Following();
        // It drops onto Bob's head from far off, so that no one sees it on the floor first.
        _game.Run("player 1 Bob -6 0 -14", "enemy CentipedeAI -15 0 15 state 2", "enemy 0 target 1", "frames 1");
        var flea = (CentipedeAI)Enemies.Get(0);
        var bob = StartOfRound.Instance.allPlayerScripts.First(p => p != null && p.actualClientId == 1);
        Assert.Equal(bob, flea.clingingToPlayer);
        Assert.True(Until(() => flea.clingingToPlayer == null, 240));
        // He ran the 11 m to Bob and the stun made it let go there.
        Assert.True(Flat(R.transform.position, bob.transform.position) < 2f, $"he is at Bob: {R.transform.position}");
        Assert.Equal(1, flea.currentBehaviourStateIndex);
        Assert.True(flea.stunNormalizedTimer > 0f);
        Assert.False(bob.isPlayerDead);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DogsNearMakeHimWalk(bool on)
    {
        Following(on ? null : "Smart tactics");
        string log = _game.Run("enemy MouthDogAI 4 0 12", "frames 10");
        Assert.Equal(on, Tactics.DogsNear);
        Assert.Equal(on, log.Contains("Rocky: eyeless dogs close by; he goes quiet and walks."));
        // 25 m behind you he would run at 7 m/s; with dogs 21 m off he walks at 4.5.
        var from = R.transform.position;
        _game.Run("at 30 0 -10", "frames 60");
        float moved = Flat(from, R.transform.position);
        if (on) Assert.InRange(moved, 4f, 4.6f);
        else Assert.InRange(moved, 6.5f, 7.1f);
        if (!on) return;
        // Out of range, they don't count.
        _game.Run("enemy 0 at 4 0 60", "frames 1");
        Assert.False(Tactics.DogsNear);
    }

    [Fact]
    public void WatchingNutcrackerFreezesHimUntilItStops()
    {
        Following();
        string log = _game.Run("enemy NutcrackerEnemyAI 4 0 -19 state 1", "frames 30");
        var stood = R.transform.position;
        _game.Run("at 10 0 -6", "frames 120");
        Assert.Contains("Rocky: freezes: the Nutcracker 10 m off is watching.", log);
        Assert.True(Vector3.Distance(stood, R.transform.position) < 0.05f);
        _game.Run("enemy 0 state 0", "frames 120");
        Assert.True(Flat(R.transform.position, Me.transform.position) < 4f, "it stopped watching, so he followed");
    }

    [Fact]
    public void ButlerNearYouKeepsHimAtYourSide()
    {
        Following();
        string log = _game.Run("enemy ButlerEnemyAI -6 0 -14", "frames 120");
        Assert.Contains("Rocky: keeps at Player 0's side: a Butler is 10 m from them.", log);
        var side = Me.transform.position + Me.transform.right * 1.2f;
        float d = Flat(R.transform.position, side);
        Assert.True(d < 1f, $"{d:0.0} m from your side");
    }

    [Fact]
    public void LooseJesterInTheFacilityHeLeadsYouToTheWayOut()
    {
        _game.Reset(bought: true);
        // You carry him into the facility and put him down: he follows you there.
        _game.Run("land", "at -3 0 -1", "look rocky", "press e", "at 5 -100 8", "frames 5", "look rocky", "press e", "frames 60");
        Assert.Equal(Mode.Follow, R.Mode);
        Assert.True(R.transform.position.y < -80f);
        string log = _game.Run("enemy JesterAI -5 -100 8 state 1", "frames 200");
        Assert.Contains("Rocky: the Jester is winding up; he leads Player 0 out.", log);
        // The inside door's entrance point is at (0, -100, -13.5); you stand at (5, -100, 8).
        float toDoor = Flat(R.transform.position, new Vector3(0f, -100f, -13.5f));
        Assert.True(toDoor < 1.5f, $"{toDoor:0.0} m from the way out");
        Assert.Contains("audio: Rocky_danger", log);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LandmineHeWarnsWaitsForEveryoneThenSetsOff(bool on)
    {
        Following(on ? null : "Clear landmines");
        // He finds mines again every few seconds.
        string log = _game.Run("mine 4 0 -15", "frames 240");
        var mine = Object.FindObjectsOfType<Landmine>().Single();
        // You are 3 m from it: he warns and waits.
        Assert.True(on == log.Contains(" m off; he'll set it off once everyone is 6 m clear."), log);
        Assert.Equal(on, log.Contains("audio: Rocky_danger"));
        Assert.False(mine.hasExploded);
        _game.Run("at 4 0 0");
        bool blown = Until(() => mine.hasExploded, 300);
        Assert.Equal(on, blown);
        Assert.Equal(on ? 85f : 100f, Tactics.Hp);
        if (on) Assert.True(Flat(R.transform.position, mine.transform.position) < 0.5f, "he walked onto it");
        Assert.False(Me.isPlayerDead);
        Assert.Equal(Mode.Follow, R.Mode);
    }

    [Fact]
    public void AtNoHpHeIsKnockedOutUntilTheShipLeaves()
    {
        Following();
        Tactics.Hp = 15f;
        // He finds mines again every few seconds: this one while you still stand by it.
        _game.Run("mine 4 0 -15", "frames 200", "at 4 0 0");
        Assert.True(Until(() => R.Mode == Mode.Out, 400), "knocked out");
        Assert.Equal(0f, Tactics.Hp);
        var lay = R.transform.position;
        _game.Run("at 10 0 -6", "frames 120");
        Assert.True(Vector3.Distance(lay, R.transform.position) < 0.05f, "out, he doesn't follow");
        _game.Run("leave");
        Assert.Equal(Mode.Sleep, R.Mode);
        _game.Run("land", "frames 2");
        Assert.Equal(Mode.Idle, R.Mode);
        Assert.Equal(100f, Tactics.Hp);
    }
}
