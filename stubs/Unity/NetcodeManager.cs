// Stand-in for Unity Netcode's NetworkManager, CustomMessagingManager and NetworkSpawnManager (Unity Netcode, not available here).
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using UnityEngine;

namespace Unity.Netcode;

/// <summary>
/// The session: alone (StartHost()), hosting on a loopback port, or a client of one. What the
/// transport receives is dispatched here, in Update, on the main thread. The game's own state is
/// not synced: each side's commands build its world.
/// </summary>
public class NetworkManager : MonoBehaviour
{
    public const ulong ServerClientId = 0;
    public static NetworkManager Singleton { get; private set; }

    public bool IsServer { get; private set; }
    public bool IsListening { get; private set; }
    public ulong LocalClientId { get; private set; }
    /// <summary>Null until a start, and again after Shutdown, as Unity's.</summary>
    public CustomMessagingManager CustomMessagingManager { get; private set; }
    /// <summary>Kept over Shutdown: the spawned objects are the game's world, which the stand-in doesn't tear down.</summary>
    public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

    readonly List<ulong> _ids = new List<ulong>();
    LoopbackTransport _transport;

    /// <summary>The host and its clients; only the server knows them, as in Unity.</summary>
    public IReadOnlyList<ulong> ConnectedClientsIds
        => IsServer ? _ids : throw new InvalidOperationException("ConnectedClientsIds should only be accessed on the server");

    void Awake() { Singleton = this; }

    void OnDestroy()
    {
        Shutdown();
        if (Singleton == this) Singleton = null;
    }

    /// <summary>Stand-in-only: the host alone, with no transport; a send to anyone is dropped.</summary>
    public bool StartHost() => Begin(null, true);

    /// <summary>Stand-in-only: the host, listening on 127.0.0.1:port.</summary>
    public bool StartHost(int port)
    {
        if (IsListening) return false;
        try { return Begin(LoopbackTransport.Listen(port), true); }
        catch (SocketException e) { Console.WriteLine($"net: can't listen on port {port}: {e.Message}"); return false; }
    }

    /// <summary>Stand-in-only: a client of the host on 127.0.0.1:port; returns once the host has given it its id.</summary>
    public bool StartClient(int port)
    {
        if (IsListening) return false;
        try { return Begin(LoopbackTransport.Connect(port), false); }
        catch (Exception e) when (e is SocketException or System.IO.IOException)
        { Console.WriteLine($"net: can't join port {port}: {e.Message}"); return false; }
    }

    bool Begin(LoopbackTransport t, bool host)
    {
        if (IsListening) return false;
        Singleton = this;
        _transport = t;
        IsServer = host;
        IsListening = true;
        LocalClientId = host ? ServerClientId : t.LocalId;
        _ids.Clear();
        if (host) _ids.Add(ServerClientId);
        else Console.WriteLine($"net: joined as client {LocalClientId}");
        CustomMessagingManager = new CustomMessagingManager(this);
        return true;
    }

    public void Shutdown()
    {
        _transport?.Dispose();
        _transport = null;
        IsServer = IsListening = false;
        _ids.Clear();
        CustomMessagingManager = null;
    }

    void Update()
    {
        while (_transport != null && _transport.Receive(out var f))
        {
            if (f.Name != null) CustomMessagingManager.Dispatch(f.From, f.Name, f.Data);
            else if (f.Data != null) { _ids.Add(f.From); Console.WriteLine($"net: client {f.From} joined"); }
            else if (IsServer) { _ids.Remove(f.From); Console.WriteLine($"net: client {f.From} left"); }
            else { Console.WriteLine("net: the host is gone"); Shutdown(); }
        }
    }

    /// <summary>Dropped when there is no link to `to` (alone, to oneself, or a client that left), as a send to nobody.</summary>
    internal void Send(ulong to, string name, ReadOnlySpan<byte> data)
    {
        if (!IsServer && to != ServerClientId)
            throw new ArgumentException("Clients may only send messages to ServerClientId");
        if (to != LocalClientId) _transport?.Send(to, name, data);
    }
}

public class CustomMessagingManager
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    readonly NetworkManager _nm;
    readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

    internal CustomMessagingManager(NetworkManager nm) { _nm = nm; }

    /// <summary>A second registration under a name replaces the first.</summary>
    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

    public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        => _nm.Send(clientId, messageName, messageStream.ToArray());

    public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        var data = messageStream.ToArray();
        foreach (var c in clientIds) _nm.Send(c, messageName, data);
    }

    /// <summary>A message nobody handles is dropped; a handler's exception is printed, and the next message still runs, as Unity logs and goes on.</summary>
    internal void Dispatch(ulong sender, string name, byte[] data)
    {
        if (!_handlers.TryGetValue(name, out var h)) return;
        try { h(sender, new FastBufferReader(data, Unity.Collections.Allocator.Temp)); }
        catch (Exception e) { Console.WriteLine($"net: handler {name} failed: {e}"); }
    }
}

public class NetworkSpawnManager
{
    public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    /// <summary>Ids count up from 1 in spawn order, so both sides number the same spawns alike.</summary>
    internal ulong NextId = 1;
}
