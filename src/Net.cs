/*
 * Carries the companion's networking over named custom messages, with the host deciding and
 * clients mirroring it. The host sends state snapshots, speech, shouts, fights, carry drops and
 * settings to each connected client other than itself. For speech, shouts, fights and drops it
 * also applies the same data locally right after sending. Clients send interaction, carry and
 * settings requests, while the host calls the same handlers directly. Register must run once
 * networking is listening, and it installs only the handlers for its role. Unregister removes
 * every name and clears the shared registered flag so a later Register can run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace RockyCompanion;

/// <summary>
/// The state snapshot, interactions, settings, carrying, and the three side
/// channels (speech, shouts, fights) over named custom messages.
/// </summary>
internal static class Net
{
    /// <summary>
    /// Handlers are looked up by these exact strings, so host and client must use identical names.
    /// </summary>
    const string MsgState    = "SelriTix.Rocky.State";
    const string MsgInteract = "SelriTix.Rocky.Interact";
    const string MsgSay      = "SelriTix.Rocky.Say";
    const string MsgShout    = "SelriTix.Rocky.Shout";
    const string MsgFight    = "SelriTix.Rocky.Fight";
    const string MsgConfigRequest = "SelriTix.Rocky.ConfigRequest";
    const string MsgConfig        = "SelriTix.Rocky.Config";
    const string MsgCarry         = "SelriTix.Rocky.Carry";
    const string MsgCarryDrop     = "SelriTix.Rocky.CarryDrop";

    /// <summary>
    /// Unregister walks this list regardless of role, so any new message name has to be added here
    /// as well.
    /// </summary>
    static readonly string[] All = {
        MsgState, MsgInteract, MsgSay, MsgShout, MsgFight, MsgConfigRequest, MsgConfig,
        MsgCarry, MsgCarryDrop,
    };

    /// <summary>
    /// Both enums travel as a single byte and are cast back on the receiving side, so the order of
    /// members fixes their wire values.
    /// </summary>
    internal enum Act : byte { Auto, Bump, Stay, PickUp, PutDown }
    internal enum CarryOp : byte { Give, PutDown }

    /// <summary>
    /// SendState writes these fields and OnState reads them in the same order, and Items
    /// contributes at most two ids to the message.
    /// </summary>
    internal struct State
    {
        public byte Mode;
        public ulong Target;
        public bool InShip;
        public Vector3 Pos;
        public float Yaw;
        public ushort Warps;
        public byte Move;
        public List<ulong> Items;
    }

    /// <summary>
    /// Set only after a successful Register and cleared by Unregister, so repeated calls within one
    /// session register nothing twice.
    /// </summary>
    static bool _registered;

    public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    public static bool Online => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening;

    public static void Register()
    {
        var nm = NetworkManager.Singleton;
        // Register once the messaging manager is actually usable.
        if (_registered || nm == null || nm.CustomMessagingManager == null || !nm.IsListening) return;
        var m = nm.CustomMessagingManager;
        // The host handles only requests, and clients handle only what the host pushes out.
        if (nm.IsServer)
        {
            m.RegisterNamedMessageHandler(MsgInteract, (sender, r) => {
                byte a = 0;
                // If the action byte is missing, a stays 0 and the request is treated as Act.Auto.
                if (r.TryBeginRead(1)) r.ReadValue(out a);
                Rocky.Instance?.HostInteract(sender, (Act)a);
            });
            m.RegisterNamedMessageHandler(MsgConfigRequest, (sender, r) => SendConfig(sender));
            m.RegisterNamedMessageHandler(MsgCarry, (sender, r) => {
                // Reads the operation byte and then the id, the same order RequestCarry writes
                // them.
                r.ReadValueSafe(out byte op);
                r.ReadValueSafe(out ulong id);
                Carry.HostRequest(sender, (CarryOp)op, id);
            });
        }
        else
        {
            m.RegisterNamedMessageHandler(MsgState, OnState);
            m.RegisterNamedMessageHandler(MsgSay, OnSay);
            m.RegisterNamedMessageHandler(MsgShout, OnShout);
            m.RegisterNamedMessageHandler(MsgFight, OnFight);
            m.RegisterNamedMessageHandler(MsgCarryDrop, (sender, r) => {
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out Vector3 to);
                Carry.ApplyDrop(id, to);
            });
            m.RegisterNamedMessageHandler(MsgConfig, (sender, r) =>
            {
                r.ReadValueSafe(out int price);
                Store.ApplyPrice(price);
                // Default to the host's frequency, but keep anything already chosen
                // for this machine when the message has no frequency field.
                float freq = -1f;
                // Frequency and carrying are read only if bytes remain; a message holding just the
                // price leaves freq at -1, so the rate is untouched, and carrying stays true.
                if (r.TryBeginRead(sizeof(float))) r.ReadValue(out freq);
                if (freq > 0) Voice.SetHostRate(freq);
                bool carrying = true;
                if (r.TryBeginRead(1)) r.ReadValue(out carrying);
                Carry.ClientAllows = carrying;
                Plugin.Log.LogInfo($"Rocky: host price {price}, sound frequency {freq:0.00}.");
            });
            // Ask the host for its settings.
            Send(MsgConfigRequest, 0, null);
        }
        // Marked only after every handler for this role is in place.
        _registered = true;
    }

    public static void Unregister()
    {
        var nm = NetworkManager.Singleton;
        var m = nm != null ? nm.CustomMessagingManager : null;
        if (m != null)
            foreach (var n in All)
                try { m.UnregisterNamedMessageHandler(n); } catch (Exception) { }
        _registered = false;
    }

    public static void SendState(State s)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer) return;
        // ToList: a client disconnecting inside SendNamedMessage would otherwise
        // modify the collection while it's being enumerated.
        var targets = nm.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList();
        // With no remote clients there is nobody to send a snapshot to.
        if (targets.Count == 0) return;

        // The largest snapshot is 1+8+1+12+4+2+1 bytes of fixed fields, plus a count byte and two
        // 8-byte ids, which comes to 46 bytes and fits in the 64 allocated.
        using var w = new FastBufferWriter(64, Allocator.Temp);
        w.WriteValueSafe(s.Mode);
        w.WriteValueSafe(s.Target);
        w.WriteValueSafe(s.InShip);
        w.WriteValueSafe(s.Pos);
        w.WriteValueSafe(s.Yaw);
        w.WriteValueSafe(s.Warps);
        w.WriteValueSafe(s.Move);
        int n = s.Items?.Count ?? 0;
        // The item count is capped at two; with three items the count is 2 and only the first two
        // ids are written.
        byte n8 = (byte)Math.Min(n, 2);
        w.WriteValueSafe(n8);
        for (int i = 0; i < n8; i++) w.WriteValueSafe(s.Items[i]);
        // UnreliableSequenced can lose snapshots or drop them when they arrive out of order, and
        // the next snapshot simply replaces the last one.
        nm.CustomMessagingManager.SendNamedMessage(MsgState, targets, w, NetworkDelivery.UnreliableSequenced);
    }

    static void OnState(ulong sender, FastBufferReader r)
    {
        var s = new State();
        r.ReadValueSafe(out s.Mode);
        r.ReadValueSafe(out s.Target);
        r.ReadValueSafe(out s.InShip);
        r.ReadValueSafe(out s.Pos);
        r.ReadValueSafe(out s.Yaw);
        r.ReadValueSafe(out s.Warps);
        r.ReadValueSafe(out s.Move);
        // Carrying resolves by id before the new state is applied.
        ulong[] ids = new ulong[0];
        // The item block is optional: with no count byte, or fewer than n*8 bytes left (16 for two
        // ids), ids stays empty.
        if (r.TryBeginRead(1))
        {
            r.ReadValue(out byte n);
            n = (byte)Math.Min((int)n, 2);
            if (r.TryBeginRead(n * 8)) { ids = new ulong[n]; for (int i = 0; i < n; i++) r.ReadValue(out ids[i]); }
        }
        Carry.OnState(ids);
        // HasState tells readers that LastState holds at least one received snapshot.
        Rocky.LastState = s;
        Rocky.HasState  = true;
    }

    public static void RequestInteract(Act act = Act.Auto)
    {
        // On the host the request is handled immediately, with 0 as the server's own client id.
        if (IsHost) { Rocky.Instance?.HostInteract(0, act); return; }
        // Address 0 is the server, so the client's request goes to the host.
        Send(MsgInteract, 0, w => w.WriteValueSafe((byte)act));
    }

    /// <summary>
    /// A carry request, asked rather than taken: whether it happens is the host's call.
    /// </summary>
    public static void RequestCarry(CarryOp op, ulong id)
    {
        if (IsHost) { Carry.HostRequest(0, op, id); return; }
        Send(MsgCarry, 0, w => { w.WriteValueSafe((byte)op); w.WriteValueSafe(id); });
    }

    /// <summary>
    /// Where the host let a carried item go, sent to every client and applied locally.
    /// </summary>
    public static void SendCarryDrop(ulong id, Vector3 floor)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer) return;
        // Each remote client gets its own reliable message, and the host applies the drop locally
        // after the loop.
        foreach (var c in nm.ConnectedClientsIds)
            if (c != NetworkManager.ServerClientId)
                Send(MsgCarryDrop, c, w => { w.WriteValueSafe(id); w.WriteValueSafe(floor); });
        Carry.ApplyDrop(id, floor);
    }

    public static void SendConfig(ulong to)
    {
        Send(MsgConfig, to, w =>
        {
            // The price, frequency and carrying fields go out in the order the client's config
            // handler reads them.
            w.WriteValueSafe(Plugin.Price.Value);
            w.WriteValueSafe(Plugin.SoundFrequency.Value);
            w.WriteValueSafe(Plugin.CarryItems.Value);
        });
    }

    public static void BroadcastConfig()
    {
        var nm = NetworkManager.Singleton;
        // Pushes the current settings to every connected client except the host itself.
        if (nm == null || !nm.IsServer) return;
        foreach (var c in nm.ConnectedClientsIds)
            if (c != NetworkManager.ServerClientId) SendConfig(c);
    }

    // ---- speech --------------------------------------------------------------

    /// <summary>
    /// The one voice, for every call Rocky makes. Gated on the host, so one
    /// decision is made for everyone.
    /// </summary>
    public static void Say(string word, Kind kind = Kind.Chatter)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer) return;
        // While Tactics.DogsNear is true, only "danger" and "sleep" get through.
        if (Tactics.DogsNear && word != "danger" && word != "sleep") return;
        // The variant is picked once on the host and sent along, so every machine speaks the same
        // variant; if Voice.Allow refuses, nothing is sent or spoken.
        int variant = UnityEngine.Random.Range(0, int.MaxValue);
        if (!Voice.Allow(word, kind, variant)) return;
        var targets = nm.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList();
        if (targets.Count > 0)
            using (var w = new FastBufferWriter(64, Allocator.Temp))
            {
                w.WriteValueSafe(word);
                w.WriteValueSafe(variant);
                nm.CustomMessagingManager.SendNamedMessage(MsgSay, targets, w, NetworkDelivery.ReliableSequenced);
            }
        // The host speaks locally whether or not any client received the message.
        Rocky.Instance?.Speak(word, variant, false);
    }

    static void OnSay(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out string word);
        r.ReadValueSafe(out int variant);
        Rocky.Instance?.Speak(word, variant, false);
    }

    // ---- shouts --------------------------------------------------------------

    public static void Shout(ulong enemyId, float seconds)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer) return;
        var targets = nm.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList();
        if (targets.Count > 0)
            using (var w = new FastBufferWriter(32, Allocator.Temp))
            {
                w.WriteValueSafe(enemyId);
                w.WriteValueSafe(seconds);
                nm.CustomMessagingManager.SendNamedMessage(MsgShout, targets, w, NetworkDelivery.ReliableSequenced);
            }
        // The host applies the shout to itself after sending it out.
        Fend.ApplyShout(enemyId, seconds);
    }

    static void OnShout(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out float seconds);
        Fend.ApplyShout(id, seconds);
    }

    // ---- fights --------------------------------------------------------------

    public static void SendFight(Fight.Msg m)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer) return;
        var targets = nm.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList();
        if (targets.Count > 0)
            using (var w = new FastBufferWriter(64, Allocator.Temp, 4096))
            {
                w.WriteValueSafe((byte)m.Op);
                w.WriteValueSafe(m.Id);
                w.WriteValueSafe(m.On);
                w.WriteValueSafe(m.A);
                w.WriteValueSafe(m.B);
                w.WriteValueSafe(m.End);
                w.WriteValueSafe(m.V);
                int n = m.Pts != null ? m.Pts.Length : 0;
                // The point count goes out as a ushort ahead of the points, matching the read in
                // OnFight.
                w.WriteValueSafe((ushort)n);
                for (int i = 0; i < n; i++) w.WriteValueSafe(m.Pts[i]);
                nm.CustomMessagingManager.SendNamedMessage(
                    MsgFight, targets, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
        Fight.Apply(m);
    }

    static void OnFight(ulong sender, FastBufferReader r)
    {
        var m = new Fight.Msg();
        r.ReadValueSafe(out byte op);           m.Op  = (Fight.Op)op;
        r.ReadValueSafe(out m.Id);
        r.ReadValueSafe(out m.On);
        r.ReadValueSafe(out m.A);
        r.ReadValueSafe(out m.B);
        r.ReadValueSafe(out m.End);
        r.ReadValueSafe(out m.V);
        r.ReadValueSafe(out ushort n);
        // A count of zero leaves Pts null rather than an empty array.
        if (n > 0) { m.Pts = new Vector3[n]; for (int i = 0; i < n; i++) r.ReadValueSafe(out m.Pts[i]); }
        Fight.Apply(m);
    }

    static void Send(string name, ulong to, Action<FastBufferWriter> write)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null) return;
        // The buffer starts at 64 bytes and may grow to 1024.
        using var w = new FastBufferWriter(64, Allocator.Temp, 1024);
        // A null writer sends an empty payload, which is how the config request is sent.
        write?.Invoke(w);
        nm.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced);
    }
}
