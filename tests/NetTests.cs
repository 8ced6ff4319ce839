using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Example;
using HarmonyLib;
using RockyCompanion;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Frame = Unity.Netcode.LoopbackTransport.Frame;

namespace Tests;

/// <summary>
/// Issue 9: Net's channels over the stand-in's loopback transport, with the test at its other end.
/// Host to client: the plug-in hosts and its code sends to the test (client 1); then the plug-in joins
/// the test as a client and the test hands it those bytes, for the client's handler to read.
/// A request goes the other way round.
/// </summary>
[Collection("game")]
public class NetTests
{
    const string P = "SelriTix.Rocky.";
    static int _port = 30000 + Environment.ProcessId % 20000;
    readonly Game _game;
    public NetTests(Game game) { _game = game; }

    static NetworkManager Nm => NetworkManager.Singleton;

    // What Fight.Apply is given, on either side.
    static readonly List<Fight.Msg> Applied = new();
    static void Record(Fight.Msg m) => Applied.Add(m);
    static NetTests()
    {
        new Harmony("tests.net").Patch(AccessTools.Method(typeof(Fight), nameof(Fight.Apply)),
            prefix: new HarmonyMethod(typeof(NetTests), nameof(Record)));
    }

    static void Restart(Func<bool> start)
    {
        Net.Unregister();
        Nm.Shutdown();
        Assert.True(start());
        Net.Register();
    }

    /// <summary>The plug-in hosts and the test joins as client 1; returns what reaches the test under
    /// that name after act (host frames run meanwhile). Ends hosting alone again, as the fixture does.</summary>
    static List<Frame> FromHost(string name, Action<LoopbackTransport> act, int frames = 30)
    {
        int port = ++_port;
        try
        {
            Restart(() => Nm.StartHost(port));
            using var me = LoopbackTransport.Connect(port);
            Assert.True(Pump(() => Nm.ConnectedClientsIds.Contains(1UL)));
            act(me);
            return Collect(me, name, frames);
        }
        finally { Restart(() => Nm.StartHost()); }
    }

    /// <summary>The plug-in joins the test's host as client 1 (its config request is waiting there).</summary>
    static void AsClient(Action<LoopbackTransport> body)
    {
        int port = ++_port;
        using var host = LoopbackTransport.Listen(port);
        try
        {
            Rocky.HasState = false;
            Restart(() => Nm.StartClient(port));
            body(host);
        }
        finally
        {
            // The client's view of him is forgotten, so that the host's own frames aren't disturbed.
            Rocky.HasState = false;
            Carry.OnState(null);
            Restart(() => Nm.StartHost());
        }
    }

    // Frames run until done, a second or two at most.
    static bool Pump(Func<bool> done)
    {
        for (int i = 0; i < 120 && !done(); i++) { Thread.Sleep(2); Host.Frames(1); }
        return done();
    }

    // Frames run until something arrives under the name (then what came with it), or for `frames` frames.
    static List<Frame> Collect(LoopbackTransport t, string name, int frames = 30)
    {
        var got = new List<Frame>();
        for (int i = 0; i < frames; i++)
        {
            while (t.Receive(out var f, 20)) if (f.Name == P + name) got.Add(f);
            if (got.Count > 0) break;
            Host.Frames(1);
        }
        return got;
    }

    static void Deliver(LoopbackTransport host, Frame f) => Assert.True(host.Send(1, f.Name, f.Data));

    static Frame Msg(string name, Action<FastBufferWriter> write)
    {
        using var w = new FastBufferWriter(64, Allocator.Temp, 1024);
        write?.Invoke(w);
        return new Frame(0, P + name, w.ToArray());
    }

    // What the frames print until the line wanted shows.
    static string Heard(string want, Action act)
    {
        var old = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try { act(); Pump(() => text.ToString().Contains(want)); }
        finally { Console.SetOut(old); }
        return text.ToString();
    }

    [Fact]
    public void AJoiningClientAsksAndGetsTheHostsSettingsAndAChangeIsResent()
    {
        _game.Reset();
        Frame ask = default;
        AsClient(h => ask = Collect(h, "ConfigRequest").Single());

        Plugin.Price.Value = 123;
        Plugin.SoundFrequency.Value = 0.25f;
        Plugin.CarryItems.Value = false;
        Frame reply = FromHost("Config", me => me.Send(0, ask.Name, ask.Data)).Single();
        Frame resent = FromHost("Config", _ => Plugin.Price.Value = 77).Single();
        Assert.Equal(77, BitConverter.ToInt32(resent.Data, 0));

        // The client's own settings differ from the host's.
        Plugin.Price.Value = 400;
        Plugin.SoundFrequency.Value = 0.5f;
        Plugin.CarryItems.Value = true;
        Voice.SetHostRate(0f);
        Carry.ClientAllows = true;
        AsClient(h =>
        {
            Assert.Equal(2f, Voice.Scale, 3);   // his own, until the host's comes
            Deliver(h, reply);
            Assert.True(Pump(() => !Carry.ClientAllows));
            Assert.Equal(4f, Voice.Scale, 3);
            Plugin.SoundFrequency.Value = 0.8f;   // the client's own setting no longer counts
            Assert.Equal(4f, Voice.Scale, 3);
            Assert.Contains("$123", _game.Run("type buy rocky", "type deny"));
        });
        Voice.SetHostRate(0f);
        Carry.ClientAllows = true;
    }

    [Fact]
    public void AConfigWithoutItsOptionalFieldsKeepsTheClientsRateAndAllowsCarrying()
    {
        _game.Reset();
        Plugin.SoundFrequency.Value = 0.25f;
        AsClient(h =>
        {
            Voice.SetHostRate(0.5f);
            Carry.ClientAllows = false;
            Deliver(h, Msg("Config", w => w.WriteValueSafe(300)));
            Assert.True(Pump(() => Carry.ClientAllows));
            Assert.Equal(2f, Voice.Scale, 3);
            Assert.Contains("$300", _game.Run("type buy rocky", "type deny"));
        });
        Voice.SetHostRate(0f);
    }

    [Fact]
    public void TheStateReachesTheClientWithAtMostTwoItemIds()
    {
        _game.Reset();   // nothing bought: the only state that goes out is the test's
        var s = new Net.State
        {
            Mode = (byte)Mode.Follow, Target = 1, InShip = true, Pos = new Vector3(1.5f, 2f, -3f), Yaw = 90f,
            Warps = 7, Move = 2, Items = new List<ulong> { 11, 12, 13, 14, 15 },
        };
        Frame f = FromHost("State", _ => Net.SendState(s)).Single();
        Assert.Equal(46, f.Data.Length);

        byte[] head = f.Data.Take(29).ToArray();
        byte[] Tail(byte n, int ids) => head.Append(n).Concat(Enumerable.Range(21, ids).SelectMany(i => BitConverter.GetBytes((ulong)i))).ToArray();
        AsClient(h =>
        {
            Deliver(h, f);
            Assert.True(Pump(() => Rocky.HasState && Carry.Count == 2));
            Net.State got = Rocky.LastState;
            Assert.Equal((s.Mode, s.Target, s.InShip, s.Pos, s.Yaw, s.Warps, s.Move),
                (got.Mode, got.Target, got.InShip, got.Pos, got.Yaw, got.Warps, got.Move));
            // No tail, or fewer ids than its count: no items. More than two: the first two.
            Deliver(h, f with { Data = head });
            Assert.True(Pump(() => Carry.Count == 0));
            Deliver(h, f with { Data = Tail(5, 5) });
            Assert.True(Pump(() => Carry.Count == 2));
            Deliver(h, f with { Data = Tail(2, 1) });
            Assert.True(Pump(() => Carry.Count == 0));
        });
    }

    [Fact]
    public void AClientLetsGoOfWhatTheStateHasNotListedFor1Point2s()
    {
        _game.Reset(bought: true);
        _game.Run("land", "item bolt -3 0 -1", "frames 30");
        var bolt = UnityEngine.Object.FindObjectOfType<GrabbableObject>();
        var s = new Net.State { Mode = (byte)Mode.Idle, Pos = Rocky.Instance.transform.position, Items = new List<ulong> { bolt.NetworkObjectId } };
        // Sent after any state of his own, so it comes last.
        Frame listed = FromHost("State", _ => Net.SendState(s)).Last();
        AsClient(h =>
        {
            Deliver(h, listed);
            Assert.True(Pump(() => bolt.isHeldByEnemy));
            // Its head alone lists nothing, and nothing dropped the bolt.
            Deliver(h, listed with { Data = listed.Data.Take(29).ToArray() });
            Assert.True(Pump(() => Carry.Count == 0));
            Host.Frames(60);
            Assert.True(bolt.isHeldByEnemy);
            Host.Frames(20);
            Assert.False(bolt.isHeldByEnemy);
            Host.Frames(60);
            Assert.True(bolt.reachedFloorTarget);
        });
    }

    [Fact]
    public void AClientsClickReachesTheHostWhoAnswersOnEveryMachine()
    {
        _game.Reset(bought: true);
        _game.Run("land", "player 1 Bee -3 0 -1");
        Frame bump = default;
        AsClient(h => { Net.RequestInteract(Net.Act.Bump); bump = Collect(h, "Interact").Single(); });

        Frame say = FromHost("Say", me => me.Send(0, bump.Name, bump.Data)).Single();
        Assert.Equal((Mode.Follow, 1UL), (Rocky.Instance.Mode, Rocky.Instance.Target));

        string heard = null;
        AsClient(h => heard = Heard("audio: Rocky_bump", () => Deliver(h, say)));
        Assert.Contains("audio: Rocky_bump", heard);
    }

    [Fact]
    public void CarryRequestsActOnlyWithinSixMetresAndTheDropLandsWhereTheHostPutIt()
    {
        _game.Reset(bought: true);
        _game.Run("land", "item Bolt -3.5 0 -0.5", "player 1 Bee 20 0 0", "frames 30");
        var bolt = UnityEngine.Object.FindObjectOfType<GrabbableObject>();
        List<Frame> asks = null;
        AsClient(h =>
        {
            Net.RequestCarry(Net.CarryOp.Give, bolt.NetworkObjectId);
            Net.RequestCarry(Net.CarryOp.PutDown, 0);
            asks = Collect(h, "Carry");
        });
        Assert.Equal(2, asks.Count);

        FromHost("Say", me => me.Send(0, asks[0].Name, asks[0].Data));
        Assert.Equal(0, Carry.Count);   // 20 m away: ignored
        _game.Run("player 1 at -3 0 -1");
        FromHost("Say", me => me.Send(0, asks[0].Name, asks[0].Data));
        Assert.Equal(1, Carry.Count);

        Frame drop = FromHost("CarryDrop", me => me.Send(0, asks[1].Name, asks[1].Data)).Single();
        Assert.Equal(0, Carry.Count);
        Assert.Equal(bolt.NetworkObjectId, BitConverter.ToUInt64(drop.Data, 0));
        var floor = new Vector3(BitConverter.ToSingle(drop.Data, 8), BitConverter.ToSingle(drop.Data, 12), BitConverter.ToSingle(drop.Data, 16));

        // Elsewhere on the client, until the drop comes.
        bolt.transform.position = floor + new Vector3(2f, 0f, 0f);
        bolt.reachedFloorTarget = true;
        AsClient(h =>
        {
            Deliver(h, drop);
            Assert.True(Pump(() => Vector3.Distance(bolt.transform.position, floor) < 0.01f));
        });
    }

    [Fact]
    public void AShoutStunsOnTheClientAndIsRetriedThereWhenItDoesntTake()
    {
        _game.Reset(bought: true);   // the client's retry runs on him
        EnemyAI ai = Enemies.Spawn("SpringManAI", new Vector3(20f, 0f, 20f));
        Frame shout = FromHost("Shout", _ => Net.Shout(ai.NetworkObjectId, 3f)).Single();
        AsClient(h =>
        {
            ai.SetEnemyStunned(false);
            Deliver(h, shout);
            Assert.True(Pump(() => ai.stunNormalizedTimer > 0f));
            // Still invincible after a stun: it can't take at once.
            ai.SetEnemyStunned(false);
            ai.postStunInvincibilityTimer = 0.3f;
            float sent = Time.time;
            Deliver(h, shout);
            Assert.True(Pump(() => ai.stunNormalizedTimer > 0f));
            Assert.True(Time.time - sent > 0.25f);
        });
    }

    [Fact]
    public void AFightMessageCrossesWithItsPoints()
    {
        _game.Reset();
        EnemyAI ai = Enemies.Spawn("CrawlerAI", new Vector3(20f, 0f, 20f));
        var pts = new[] { new Vector3(20f, 0f, 20f), new Vector3(22f, 3f, 21f), new Vector3(25f, 0f, 22f) };
        var fly = new Fight.Msg
        {
            Op = Fight.Op.Fly, Id = ai.NetworkObjectId, On = true, A = 1.25f, B = 0.5f, End = 0,
            V = new Vector3(1f, 2f, 3f), Pts = pts,
        };
        List<Frame> sent = FromHost("Fight", _ =>
        {
            Net.SendFight(fly);
            Net.SendFight(new Fight.Msg { Op = Fight.Op.Stun, Id = ai.NetworkObjectId, A = 2f });
        });
        Assert.Equal(2, sent.Count);

        ai.SetEnemyStunned(false);
        Applied.Clear();
        AsClient(h =>
        {
            foreach (Frame f in sent) Deliver(h, f);
            Assert.True(Pump(() => Applied.Count == 2));
        });
        Fight.Msg got = Applied[0];
        Assert.Equal((fly.Op, fly.Id, fly.On, fly.A, fly.B, fly.End, fly.V), (got.Op, got.Id, got.On, got.A, got.B, got.End, got.V));
        Assert.Equal(pts, got.Pts);
        Assert.Null(Applied[1].Pts);
        Assert.True(ai.stunNormalizedTimer > 0f);
    }

    [Fact]
    public void HandlersComeOnceListeningEachSideHasItsOwnAndTheRoundsEndRemovesThem()
    {
        _game.Reset();
        Frame ask = Msg("ConfigRequest", null);
        Frame state = FromHost("State", _ => Net.SendState(new Net.State())).Single();
        int port = ++_port;
        try
        {
            Net.Unregister();
            Nm.Shutdown();
            Net.Register();   // not listening: left for the Runner to retry
            Assert.True(Nm.StartHost(port));
            using var me = LoopbackTransport.Connect(port);
            Host.Frames(40);   // the Runner checks each half-second
            me.Send(0, ask.Name, ask.Data);
            Assert.Single(Collect(me, "Config"));
            // A client's handler isn't the host's.
            Rocky.HasState = false;
            me.Send(0, state.Name, state.Data);
            Collect(me, "-", 5);
            Assert.False(Rocky.HasState);
            StandIn.LoadScene();
            me.Send(0, ask.Name, ask.Data);
            Assert.Empty(Collect(me, "Config", 60));
        }
        finally { Restart(() => Nm.StartHost()); }

        _game.Reset();
        AsClient(h =>
        {
            Collect(h, "ConfigRequest");
            Deliver(h, ask);
            Assert.Empty(Collect(h, "Config", 10));
        });
    }
}
