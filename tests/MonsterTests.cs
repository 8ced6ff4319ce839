using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using RockyCompanion;
using UnityEngine;
using Xunit;
using static Tests.Game;

namespace Tests;

/// <summary>
/// His monster warnings, fending off and proactive fighting (issue 7), on the stand-in moon with the plug-in
/// loaded as the host loads it and the monsters placed as the example's commands place them.
/// </summary>
[Collection("game")]
public class MonsterTests
{
    readonly Game _game;
    /// <summary>
    /// All the game text printed since a test last set it; Logs and the final asserts search this.
    /// </summary>
    string _log = "";
    public MonsterTests(Game game) { _game = game; }

    static EnemyAI E(int n) => Enemies.Get(n);

    /// <summary>Landed, Rocky awake (idle in the ship at about (-4.25, 0, -0.75)).</summary>
    void Awake()
    {
        _game.Reset(bought: true);
        _game.Run("land");
    }

    /// <summary>Bumped and following you to (7, 0, 8): he stands at about (6.5, 0, 5).</summary>
    void Following(params string[] more)
    {
        Awake();
        _game.Run("at -2.5 0 -0.75", "crouch", "look rocky", "press e", "stand", "walk 7 0 0", "frames 120",
            "walk 7 0 8", "frames 180");
        Assert.Equal(Mode.Follow, R.Mode);
        // The extra commands run only after he is following, and their output starts a fresh log.
        _log = _game.Run(more);
    }

    /// <summary>Frames pass one at a time (the log kept) until it holds.</summary>
    bool Until(Func<bool> done, int frames)
    {
        // Stops early once the condition holds, and reports whether it holds after the last frame
        // run.
        for (int i = 0; i < frames && !done(); i++) _log += _game.Run("frames 1");
        return done();
    }
    /// <summary>
    /// Waits up to 900 frames, 15 s at 60 frames a second, for the text to appear in the log.
    /// </summary>
    bool Logs(string s, int frames = 900) => Until(() => _log.Contains(s), frames);

    // ---------- warnings ----------

    [Theory]
    [InlineData("HoarderBugAI", 5f, true, "warn_near")]
    [InlineData("HoarderBugAI", 10f, true, "warn_mid")]
    [InlineData("HoarderBugAI", 14f, true, "warn_far")]
    [InlineData("ForestGiantAI", 25f, true, "danger")]  // heard from 30 m with Smart tactics
    [InlineData("ForestGiantAI", 25f, false, null)]
    [InlineData("DoublewingAI", 5f, true, null)]        // never warned about
    public void WarningTierByDistanceAndKind(string cls, float d, bool tactics, string word)
    {
        Awake();
        int before = Senses.Count;
        _log = _game.Run($"set Smart tactics = {tactics}");
        var at = R.transform.position + new Vector3(d, 0f, 0f);
        Enemies.Spawn(cls, at);
        _log += _game.Run("frames 60");
        // Each warning raises Senses.Count by one, so a case with no word expects no change over
        // the 60 frames.
        Assert.Equal(word == null ? before : before + 1, Senses.Count);
        if (word != null) Assert.Contains($"audio: Rocky_{word}", _log);
    }

    [Fact]
    public void WarningRepeatsAfterItsTimeOverTheWalkiesAndSwitchesOff()
    {
        Awake();
        int before = Senses.Count;
        Enemies.Spawn("HoarderBugAI", R.transform.position + new Vector3(10f, 0f, 0f));
        Assert.True(Until(() => Senses.Count > before && Senses.LastWord == "warn_mid", 60));
        int first = Senses.Count; float t0 = Time.time;
        Assert.True(Until(() => Senses.Count > first, 1200));
        // Again after warn_mid's 2.5 s times Voice.Scale (checked every half second).
        Assert.InRange(Time.time - t0, 2.5f * Voice.Scale - 0.1f, 2.5f * Voice.Scale + 0.6f);
        Assert.Contains("walkie: Rocky_warn_mid", _log);

        // With the walkie-talkie off, the next warning plays as plain audio and nothing goes out
        // over the walkies.
        _log = _game.Run("set Through walkie-talkie = false");
        Assert.True(Until(() => Senses.Count > first + 1, 1200));
        Assert.Contains("audio: Rocky_warn_mid", _log);
        Assert.DoesNotContain("walkie:", _log);

        _game.Run("set Monster warnings = false");
        int n = Senses.Count;
        // With warnings off, no new one comes in 1200 frames.
        Assert.False(Until(() => Senses.Count > n, 1200));
    }

    [Fact]
    public void ClosingInRepeatsSooner()
    {
        Awake();
        int before = Senses.Count;
        var ai = Enemies.Spawn("HoarderBugAI", R.transform.position + new Vector3(11.5f, 0f, 0f));
        Assert.True(Until(() => Senses.Count > before, 60));
        int first = Senses.Count; float t0 = Time.time;
        // Waits 8.5 s after the first warning so the next repeat comes around while the bug is
        // creeping in.
        Until(() => Time.time > t0 + 8.5f, 600);
        // Creeping in (0.6 m a half-second pass) when said again: the next repeat is 0.7 of warn_mid's.
        while (Senses.Count == first && Time.time < t0 + 12f)
        {
            // Each pass moves the bug 0.3 m closer, then waits up to 15 frames for a new warning.
            Enemies.MoveTo(ai, ai.transform.position - new Vector3(0.3f, 0f, 0f));
            Until(() => Senses.Count > first, 15);
        }
        float t1 = Time.time;
        Assert.True(Until(() => Senses.Count > first + 1, 900));
        Assert.Equal("warn_mid", Senses.LastWord);
        // The repeat after closing in is 0.7 × 2.5 = 1.75 s, times Voice.Scale, with the same
        // timing window.
        Assert.InRange(Time.time - t1, 0.7f * 2.5f * Voice.Scale - 0.1f, 0.7f * 2.5f * Voice.Scale + 0.6f);
    }

    // ---------- fending off ----------

    [Theory]
    [InlineData("JesterAI", 2, null, "Jester (4 s stun)")]            // unkillable, loose near the crew
    [InlineData("HoarderBugAI", 2, null, "Hoarding bug (2 s stun)")]
    [InlineData("HoarderBugAI", 0, null, null)]                        // a calm bug isn't at us yet
    [InlineData("CrawlerAI", 0, "Fight killable monsters = false", null)]
    [InlineData("CrawlerAI", 0, "Fight killable monsters = false;Extra monsters to fend off =  , THUMPER ,x", "Thumper (4 s stun)")]
    [InlineData("CentipedeAI", 0, null, null)]                         // only warned about with tactics on
    [InlineData("CentipedeAI", 0, "Smart tactics = false", "Snare flea (4 s stun)")]
    public void FendShoutsAtTheListedOnes(string cls, int state, string set, string shout)
    {
        // Proactive fighting and mine clearing are off, so only the fend-off logic acts on the
        // monster.
        Following("set Proactive fighting = false", "set Clear landmines = false");
        // Several settings in one case are separated by semicolons, each sent as its own set
        // command.
        if (set != null) _game.Run(set.Split(';').Select(x => "set " + x).ToArray());
        var ai = Enemies.Spawn(cls, new Vector3(8f, 0f, 10f), state);
        bool shouted = Logs("Rocky: shouts at", 120);
        Assert.Equal(shout != null, shouted);
        if (shout == null) return;
        Assert.Contains("Rocky: shouts at " + shout, _log);
        Assert.Contains("audio: Rocky_shout", _log);
        // A shout must leave the monster stunned for over a second.
        Assert.True(ai.stunNormalizedTimer > 1f);
    }

    [Fact]
    public void UnstunnableOneIsLoggedOnceAndNeverShoutedAt()
    {
        Following("set Proactive fighting = false");
        Enemies.Spawn("ButlerBeesEnemyAI", new Vector3(8f, 0f, 10f));
        Enemies.Spawn("ButlerBeesEnemyAI", new Vector3(8f, 0f, 11f));
        _log += _game.Run("frames 300");
        // Two hornets give exactly one "can't be stunned" line.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(_log, "Mask hornets can't be stunned"));
        Assert.DoesNotContain("shouts at", _log);
    }

    [Fact]
    public void ShoutCooldownIsFlooredAtThreeSeconds()
    {
        Following("set Proactive fighting = false", "set Fend-off cooldown = 1");
        Enemies.Spawn("JesterAI", new Vector3(8f, 0f, 10f), 2);
        Assert.True(Logs("shouts at Jester", 120));
        float t0 = Time.time;
        Enemies.Spawn("JesterAI", new Vector3(9f, 0f, 10f), 2);
        _log = "";
        Assert.True(Logs("shouts at Jester", 600));
        // With the cooldown set to 1 s, the second shout still comes 3 to 3.4 s after the first.
        Assert.InRange(Time.time - t0, 3f, 3.4f);
    }

    static bool _refuse;
    /// <summary>
    /// Harmony skips the original SetEnemyStunned when a prefix returns false, which happens here
    /// while _refuse is true.
    /// </summary>
    static bool Refuse() => !_refuse;   // a Harmony prefix: false skips the stun

    [Fact]
    public void StunThatDidNotTakeIsShoutedAgainSoon()
    {
        var h = new Harmony("tests.monsters");
        h.Patch(AccessTools.Method(typeof(EnemyAI), nameof(EnemyAI.SetEnemyStunned)),
            prefix: new HarmonyMethod(typeof(MonsterTests), nameof(Refuse)));
        try
        {
            Following("set Proactive fighting = false");
            _refuse = true;
            Enemies.Spawn("JesterAI", new Vector3(8f, 0f, 10f), 2);
            Assert.True(Logs("the stun on Jester didn't take; he'll shout again.", 120));
            float t0 = Time.time;
            _refuse = false;
            _log = "";
            Assert.True(Logs("shouts at Jester", 120));
            // After a stun that did not take, the retry comes 0.4 to 0.8 s later, this time with a
            // stun longer than 3 s.
            Assert.InRange(Time.time - t0, 0.4f, 0.8f);
            Assert.True(E(0).stunNormalizedTimer > 3f);
        }
        finally { _refuse = false; h.UnpatchAll("tests.monsters"); }
    }

    [Fact]
    public void GhostGirlChasingYouIsShoutedAway()
    {
        Following();
        var ghost = Enemies.Spawn("DressGirlAI", new Vector3(9f, 0f, 11f), 1, 0);
        Assert.True(Logs("Rocky: shouts the Ghost Girl away.", 60));
        // Shouted away, the ghost is back in behaviour state 0.
        Assert.Equal(0, ghost.currentBehaviourStateIndex);
    }

    // ---------- proactive fighting: throws ----------

    [Theory]
    [InlineData("enemy HoarderBugAI 9 0 12 state 2", "throws the Hoarding bug into the pit", "dies")]
    [InlineData("enemy SpringManAI 9 0 11 state 1 target 0", "the Spring fell into the pit and is gone", "gone")]
    [InlineData("set Clear landmines = false;walk 7 0 0;frames 300;mine 7 0 -9;frames 200;enemy HoarderBugAI 9 0 2", "the Hoarding bug lands on the mine", "dies")]
    public void SmallOneOrCoilHeadIsThrownAway(string cmds, string said, string end)
    {
        // Each case's commands are separated by semicolons; the mine case first disables mine
        // clearing, places a mine and waits before spawning the bug.
        Following(cmds.Split(';'));
        Assert.True(Logs("Rocky: " + said), _log);
        // Waits until the thrown monster is neither held nor in flight before checking how it
        // ended.
        Until(() => !Fight.IsHeldOrFlying(E(0)), 300);
        _log += _game.Run("frames 10");
        var ai = E(0);
        // A Coil-head that fell into the pit is removed, so E(0) finds no enemy.
        if (end == "gone") { Assert.Null(ai); return; }
        Assert.Equal(end == "dies", ai.isEnemyDead);
        if (end == "dies") Assert.Contains("enemy: the Hoarding bug dies", _log);
        if (cmds.Contains("mine")) Assert.True(UnityEngine.Object.FindObjectOfType<Landmine>().hasExploded);
    }

    [Fact]
    public void ThrowThatWouldLandByTheCrewIsPutDownInstead()
    {
        Following("walk 7 0 0", "frames 300", "player 1 Bob -15 0 -15", "enemy HoarderBugAI 9 0 2");
        Assert.True(Logs("picks up the Hoarding bug; taking it to the far side"));
        // Reads where the pending throw would land from Fight's private _toss and moves player 1
        // there, so the throw has to be called off.
        var toss = AccessTools.Field(typeof(Fight), "_toss").GetValue(null);
        var aim = (Vector3)AccessTools.Field(toss.GetType(), "Aim").GetValue(toss);
        _game.Run(FormattableString.Invariant($"player 1 at {aim.x} {aim.y} {aim.z}"));
        Assert.True(Logs("someone is where it would land; he puts it down instead."), _log);
        var bug = E(0);
        Assert.False(bug.isEnemyDead);
        Assert.False(Fight.IsHeldOrFlying(bug));
        // Put down instead of thrown, the bug lives and is stunned for over a second.
        Assert.True(bug.stunNormalizedTimer > 1f);
    }

    // ---------- proactive fighting: the big ones ----------

    [Fact]
    public void ChargingThumperIsTripped()
    {
        Following("set Fight killable monsters = false", "enemy CrawlerAI 7 0 18 state 1 target 0");
        Assert.True(Logs("darts in front of the Thumper chasing Player 0", 60));
        Assert.True(Logs("trips the Thumper", 600));
        var c = (CrawlerAI)E(0);
        // A tripped Thumper's stun lies between 1.3 and 1.5.
        Assert.InRange(c.stunNormalizedTimer, 1.3f, 1.5f);
        Assert.True(c.agent.speed == 0f && c.agentSpeedWithNegative < 2f);
    }

    [Fact]
    public void AngryBrackenIsShoutedDownToEvading()
    {
        Following("enemy FlowermanAI 9 0 16 state 2");
        var b = (FlowermanAI)E(0);
        // The anger is set directly so the Bracken counts as angry right away.
        b.angerMeter = 5f;
        Assert.True(Logs("charges the angry Bracken", 60));
        Assert.True(Logs("shouts the Bracken down", 300));
        Assert.Equal(1, b.currentBehaviourStateIndex);
        // Shouted down, the Bracken is in behaviour state 1 with its anger cleared and a stun
        // longer than 3 s.
        Assert.Equal(0f, b.angerMeter);
        Assert.True(b.stunNormalizedTimer > 3f);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AimingNutcrackerIsShoutedSoTheShotNeverComes(bool fighting)
    {
        Following($"set Proactive fighting = {fighting}", "enemy NutcrackerEnemyAI 7 0 20 state 2 target 0", "frames 300");
        // The Nutcracker shout only happens with proactive fighting on.
        Assert.Equal(fighting, _log.Contains("Rocky: the Nutcracker is aiming; he shouts so the shot never comes."));
    }

    [Fact]
    public void RoamingKeeperIsLuredAwayWithDrums()
    {
        Following("enemy ForestGiantAI 15 0 -8 state 0");
        var g = (ForestGiantAI)E(0);
        Assert.True(Logs("lures the Forest Keeper away", 60));
        Assert.True(Logs("drums on his shell; the Keeper", 600));
        Assert.True(g.investigating);
        Assert.True(Logs("the Keeper took the bait", 900));
        // The Keeper must end over 5 m from where it was spawned.
        Assert.True(Vector3.Distance(g.transform.position, new Vector3(15f, 0f, -8f)) > 5f, "it went to look");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void KeeperIsLedOntoAMine(bool keeperMines)
    {
        Following("set Clear landmines = false", $"set Lead Forest Keepers onto mines = {keeperMines}",
            "mine 10 0 -6", "frames 200", "enemy ForestGiantAI 20 0 -5 state 0", "frames 900");
        // The mine kills the Keeper only when leading Keepers onto mines is on; otherwise the mine
        // stays unexploded.
        Assert.Equal(keeperMines, _log.Contains("Rocky: the Keeper steps on the landmine he led it to."));
        Assert.Equal(keeperMines, E(0).isEnemyDead);
        Assert.Equal(keeperMines, UnityEngine.Object.FindObjectOfType<Landmine>().hasExploded);
    }

    [Fact]
    public void ChasingKeeperIsHeldBackAtTheAnkleThenTripped()
    {
        Following("enemy ForestGiantAI 7 0 17 state 1 target 0");
        var g = (ForestGiantAI)E(0);
        Assert.True(Logs("hangs on to the Keeper's ankle", 600));
        // Past Fend's stun it would chase at 7; the patch holds it to 3.5.
        Assert.True(Until(() => g.stunNormalizedTimer <= 0f, 300));
        _game.Run("frames 1");
        // One frame after the stun ends, the agent's speed must already be held at 3.5.
        Assert.Equal(3.5f, g.agent.speed);
        Assert.True(Logs("trips the Keeper (4 s stun) and lets go.", 600));
        Assert.True(g.stunNormalizedTimer > 3f);
    }

    [Theory]
    [InlineData("enemy MouthDogAI 20 0 10", "dogs")]
    [InlineData("set Proactive fighting = false", "he stopped following")]
    [InlineData("at -15 0 -15", "m from Player 0")]
    public void PlanIsDropped(string cmd, string why)
    {
        Following("enemy ForestGiantAI 15 0 -8 state 0");
        Assert.True(Logs("lures the Forest Keeper away", 60));
        _game.Run(cmd);
        Assert.True(Logs($"Rocky: drops the plan (Lure Forest Keeper): ", 60), _log);
        Assert.Contains(why, _log);
        // Dropping the plan leaves Fight.Doing empty.
        Assert.Equal("", Fight.Doing);
    }

    // ---------- the rules ----------

    static Vector3[] Arc(Vector3 from, Vector3 aim, out bool blocked)
    {
        // The out parameter's value comes back in args[4] after the reflective Invoke.
        var args = new object[] { from, aim, 0f, 0f, false, Vector3.zero };
        var pts = (Vector3[])AccessTools.Method(typeof(Fight), "Arc").Invoke(null, args);
        blocked = (bool)args[4];
        return pts;
    }

    [Fact]
    public void ArcIsCutByACollider()
    {
        Awake();
        // The moon's wall: x 11.5..12.5, z -4..4, 2.5 m high.
        var pts = Arc(new Vector3(8f, 0.5f, 0f), new Vector3(16f, 0f, 0f), out bool blocked);
        Assert.True(blocked);
        // A blocked arc stops before the wall at x = 11.5 and ends on the floor.
        Assert.True(pts.Max(p => p.x) < 11.5f);
        Assert.True(Mathf.Abs(pts[^1].y) < 0.1f, "dropped to the floor");
        pts = Arc(new Vector3(8f, 0.5f, 8f), new Vector3(16f, 0f, 8f), out blocked);
        Assert.False(blocked);
        // Unblocked, the arc has 25 points and its last one is the aim.
        Assert.Equal(25, pts.Length);
        Assert.True(Vector3.Distance(pts[^1], new Vector3(16f, 0f, 8f)) < 0.01f);
    }

    static string FindToss(Vector3 rocky, string cls)
    {
        // Rocky is moved and the monster spawned on the same spot, so the toss is searched from
        // there.
        R.transform.position = rocky;
        var ai = Enemies.Spawn(cls, rocky);
        // Without this, tactics would keep the mines found before this call and miss one just
        // placed.
        Tactics.Reset();   // find the mines again now
        // The fourth argument is an out parameter that receives the chosen toss; its What field
        // names the kind of landing.
        var args = new object[] { R, ai, new List<PlayerControllerB> { Me }, null };
        if (!(bool)AccessTools.Method(typeof(Fight), "FindToss").Invoke(null, args)) return null;
        return (string)AccessTools.Field(args[3].GetType(), "What").GetValue(args[3]);
    }

    [Fact]
    public void FindTossPrefersPitThenMineThenLedgeThenFarSide()
    {
        Awake();
        _game.Run("at -15 0 0");
        // With no pit, mine or ledge in reach of x = 7, z = 0, the fallback is the far side.
        Assert.Equal("far side", FindToss(new Vector3(7f, 0f, 0f), "HoarderBugAI"));
        Assert.Equal("ledge", FindToss(new Vector3(7f, 0f, -12f), "HoarderBugAI"));
        Landmine.Place(new Vector3(7f, 0f, -4f));
        Assert.Equal("landmine", FindToss(new Vector3(7f, 0f, -12f), "HoarderBugAI"));
        // A mine is skipped for a monster that cannot die, so the ledge wins.
        Assert.Equal("ledge", FindToss(new Vector3(7f, 0f, -12f), "SpringManAI"));   // no mine for one that can't die
        Landmine.Place(new Vector3(7f, 0f, 7f));
        // Near z = 15, the pit wins over the mine placed at (7, 0, 7).
        Assert.Equal("pit", FindToss(new Vector3(7f, 0f, 15f), "HoarderBugAI"));
        Assert.Equal("pit", FindToss(new Vector3(7f, 0f, 15f), "SpringManAI"));
        _game.Run("set Coil-heads into pits = false");
        // With Coil-heads into pits off, the Coil-head goes to the far side instead.
        Assert.Equal("far side", FindToss(new Vector3(7f, 0f, 15f), "SpringManAI"));
    }

    [Fact]
    public void ApplyIgnoresUnknownAndDeadEnemiesAndShortFlights()
    {
        Awake();
        var bug = Enemies.Spawn("HoarderBugAI", new Vector3(7f, 0f, 0f));
        var at = bug.transform.position;
        // A flight of a single point is ignored, so the bug is neither held nor flying.
        Fight.Apply(new Fight.Msg { Op = Fight.Op.Fly, Id = bug.NetworkObjectId, A = 1f, Pts = new[] { at } });
        Assert.False(Fight.IsHeldOrFlying(bug));
        var dead = Enemies.Spawn("HoarderBugAI", new Vector3(9f, 0f, 0f));
        dead.KillEnemy();
        Fight.Apply(new Fight.Msg { Op = Fight.Op.Stun, Id = dead.NetworkObjectId, A = 2f });
        // A stun sent to a dead enemy leaves its stun timer at 0.
        Assert.Equal(0f, dead.stunNormalizedTimer);
        Fight.Apply(new Fight.Msg { Op = Fight.Op.Fly, Id = bug.NetworkObjectId, A = 1f, Pts = new[] { at, at + Vector3.right } });
        // Two points are enough for a flight to start.
        Assert.True(Fight.IsHeldOrFlying(bug));
        // Clears the flight this test started, so it does not carry over to other tests in the
        // shared game.
        Fight.Reset();
    }
}
