// Stand-in for Unity Netcode's FastBufferWriter, FastBufferReader and NetworkDelivery (Unity Netcode, not available here).
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode;

public enum NetworkDelivery { UnreliableSequenced = 1, ReliableSequenced = 3, ReliableFragmentedSequenced }

/// <summary>
/// A struct over a shared buffer, as Unity's is over a handle: copies (a `using var`, a lambda's
/// parameter) write into the same bytes. Values are raw little-endian memory, strings a uint length
/// then UTF-16 (or one-byte) chars, as Unity writes them.
/// </summary>
public struct FastBufferWriter : IDisposable
{
    sealed class Buf { public byte[] Data; public int Pos, Max; }
    readonly Buf _b;

    /// <param name="maxSize">How far the buffer may grow; -1 (Unity's default) means it can't grow past size.</param>
    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
    {
        _b = new Buf { Data = new byte[size], Max = Math.Max(size, maxSize) };
    }

    Buf B => _b?.Data != null ? _b : throw new ObjectDisposedException(nameof(FastBufferWriter));

    /// <summary>Makes room for n more bytes, doubling up to maxSize; throws past it, as Unity's Safe writes do.</summary>
    Span<byte> Take(int n)
    {
        var b = B;
        int need = b.Pos + n;
        if (need > b.Data.Length)
        {
            if (need > b.Max) throw new OverflowException("Writing past the end of the buffer");
            Array.Resize(ref b.Data, Math.Min(b.Max, Math.Max(need, b.Data.Length * 2)));
        }
        var s = b.Data.AsSpan(b.Pos, n);
        b.Pos = need;
        return s;
    }

    public void WriteValueSafe<T>(in T value) where T : unmanaged
        => MemoryMarshal.Write(Take(Unsafe.SizeOf<T>()), in value);

    public void WriteValueSafe(string s, bool oneByteChars = false)
    {
        WriteValueSafe((uint)s.Length);
        var d = Take(s.Length * (oneByteChars ? 1 : 2));
        for (int i = 0; i < s.Length; i++)
            if (oneByteChars) d[i] = (byte)s[i];
            else BitConverter.TryWriteBytes(d.Slice(i * 2), s[i]);
    }

    public byte[] ToArray() => B.Data.AsSpan(0, B.Pos).ToArray();

    public void Dispose() { if (_b != null) _b.Data = null; }
}

/// <summary>
/// Reads what a FastBufferWriter wrote. ReadValueSafe checks the end itself; ReadValue only reads
/// inside what TryBeginRead allowed (Unity's check in the editor), so a missing TryBeginRead shows.
/// </summary>
public struct FastBufferReader
{
    sealed class Buf { public byte[] Data; public int Pos, Allowed; }
    readonly Buf _b;

    /// <summary>Reads a copy of the bytes, as Unity's copies them with the allocator.</summary>
    public FastBufferReader(byte[] data, Allocator allocator) { _b = new Buf { Data = (byte[])data.Clone() }; }


    /// <summary>Whether n more bytes are there; if so, ReadValue may read them.</summary>
    public bool TryBeginRead(int bytes)
    {
        if (_b.Pos + bytes > _b.Data.Length) return false;
        _b.Allowed = _b.Pos + bytes;
        return true;
    }

    ReadOnlySpan<byte> Take(int n, int end, string why)
    {
        if (_b.Pos + n > end) throw new OverflowException(why);
        var s = _b.Data.AsSpan(_b.Pos, n);
        _b.Pos += n;
        return s;
    }

    public void ReadValueSafe<T>(out T value) where T : unmanaged
        => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>(), _b.Data.Length, "Reading past the end of the buffer"));

    public void ReadValue<T>(out T value) where T : unmanaged
        => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>(), _b.Allowed, "Attempted to read without first calling TryBeginRead()"));

    public void ReadValueSafe(out string s, bool oneByteChars = false)
    {
        ReadValueSafe(out uint n);
        var d = Take(checked((int)n * (oneByteChars ? 1 : 2)), _b.Data.Length, "Reading past the end of the buffer");
        var c = new char[n];
        for (int i = 0; i < c.Length; i++) c[i] = oneByteChars ? (char)d[i] : BitConverter.ToChar(d.Slice(i * 2));
        s = new string(c);
    }
}
