// Stand-in for Unity Netcode's transport (Unity Transport, not available here): loopback TCP on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Unity.Netcode;

/// <summary>
/// One end of the loopback link. The listening end numbers the clients that connect 1, 2, ... and
/// tells each its id in a first frame; each end reads its sockets on background threads into one
/// queue, which NetworkManager.Update empties on the main thread (tests may read it directly).
/// Frame: name (length-prefixed UTF-8), payload length (int32), payload.
/// </summary>
public sealed class LoopbackTransport : IDisposable
{
    /// <summary>A named message from From; Name null is a connection event: Data null when From left, else From joined.</summary>
    public readonly record struct Frame(ulong From, string Name, byte[] Data);

    readonly BlockingCollection<Frame> _in = new();
    readonly Dictionary<ulong, TcpClient> _peers = new();
    TcpListener _listener;
    ulong _nextId = 1;

    public ulong LocalId { get; private set; }

    public static LoopbackTransport Listen(int port)
    {
        var t = new LoopbackTransport { _listener = new TcpListener(IPAddress.Loopback, port) };
        t._listener.Start();
        new Thread(t.Accept) { IsBackground = true, Name = "net accept" }.Start();
        return t;
    }

    /// <summary>Connects to the host's port, retrying until timeoutMs so both ends may start together, and takes the id it is given.</summary>
    public static LoopbackTransport Connect(int port, int timeoutMs = 5000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        TcpClient c;
        while (true)
        {
            c = new TcpClient { NoDelay = true };
            try { c.Connect(IPAddress.Loopback, port); break; }
            catch (SocketException) { c.Dispose(); if (DateTime.UtcNow > until) throw; Thread.Sleep(100); }
        }
        var r = new BinaryReader(c.GetStream());
        r.ReadString();
        var t = new LoopbackTransport { LocalId = BitConverter.ToUInt64(r.ReadBytes(r.ReadInt32())) };
        t.Attach(NetworkManager.ServerClientId, c);
        return t;
    }

    void Accept()
    {
        try
        {
            while (true)
            {
                var c = _listener.AcceptTcpClient();
                c.NoDelay = true;
                ulong id = _nextId++;
                try { Write(c, "", BitConverter.GetBytes(id)); }
                catch (IOException) { c.Close(); continue; }
                _in.Add(new Frame(id, null, Array.Empty<byte>()));
                Attach(id, c);
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException or IOException) { }
    }

    void Attach(ulong id, TcpClient c)
    {
        lock (_peers) _peers[id] = c;
        new Thread(() => ReadLoop(id, c)) { IsBackground = true, Name = "net read " + id }.Start();
    }

    void ReadLoop(ulong from, TcpClient c)
    {
        try
        {
            var r = new BinaryReader(c.GetStream());
            while (true)
            {
                string name = r.ReadString();
                int n = r.ReadInt32();
                var d = r.ReadBytes(n);
                if (d.Length < n) break;
                _in.Add(new Frame(from, name, d));
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
        lock (_peers) _peers.Remove(from);
        c.Close();
        _in.Add(new Frame(from, null, null));
    }

    static void Write(TcpClient c, string name, ReadOnlySpan<byte> data)
    {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        w.Write(name);
        w.Write(data.Length);
        w.Write(data);
        lock (c) c.GetStream().Write(m.GetBuffer(), 0, (int)m.Length);
    }

    /// <summary>False when `to` isn't connected (or just went).</summary>
    public bool Send(ulong to, string name, ReadOnlySpan<byte> data)
    {
        TcpClient c;
        lock (_peers) if (!_peers.TryGetValue(to, out c)) return false;
        try { Write(c, name, data); return true; }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { return false; }
    }

    /// <summary>The next frame, waiting up to waitMs for one.</summary>
    public bool Receive(out Frame f, int waitMs = 0) => _in.TryTake(out f, waitMs);

    public void Dispose()
    {
        _listener?.Stop();
        lock (_peers) { foreach (var c in _peers.Values) c.Close(); _peers.Clear(); }
    }
}
