using UnityEngine;

namespace RockyCompanion;

/// <summary>
/// What Rocky is doing. Sent as a single byte in Net.State, so the member order is the wire value
/// and must stay the same on host and clients.
/// </summary>
internal enum Mode : byte { Sleep, Idle, Follow, Stay, Carried, Mourn, Out }

/// <summary>Why he says a word, which decides how Voice gates it.</summary>
internal enum Kind : byte
{
    /// <summary>One-off chatter (wake, sleep, warp): thinned by the sound frequency.</summary>
    Chatter,
    /// <summary>An answer to a player's E or Give key: always plays.</summary>
    Reply,
    /// <summary>Warnings and his grief: come first, but spaced out.</summary>
    Alert,
}

/// <summary>
/// How often he makes sounds, from the host's "Sound frequency" setting: repeating sounds wait
/// 1/frequency as long, one-off chatter is thinned to that share, and alerts are spaced out.
/// </summary>
internal static class Voice
{
    /// <summary>The least time between two alerts at frequency 1; it grows with Scale.</summary>
    private const float AlertGap = 2f;
    /// <summary>How long chatter is held back after a warning, so warnings come first.</summary>
    private const float ChatterHold = 3f;

    /// <summary>The host's frequency as a client last heard it; 0 until it has.</summary>
    private static float _hostRate;
    private static float _lastAlert = -100f;
    private static float _chatterAt;

    /// <summary>
    /// The frequency in force for everyone: the host's own setting on the host, and on a client the
    /// host's value once it has arrived (its own setting until then). Kept within the setting's range
    /// so that Scale stays finite.
    /// </summary>
    private static float Rate => Mathf.Clamp(
        !Net.IsHost && _hostRate > 0f ? _hostRate : Plugin.SoundFrequency.Value, 0.05f, 1f);

    /// <summary>How much longer his repeating sounds wait: 1 at frequency 1, 4 at 0.25, 20 at 0.05.</summary>
    internal static float Scale => 1f / Rate;

    /// <summary>A client takes the host's frequency (the MsgConfig handler).</summary>
    internal static void SetHostRate(float rate) => _hostRate = rate;

    /// <summary>
    /// The host's gate before a word goes to everyone. The share of chatter that passes is decided
    /// from the variant number that is sent with the word, so the decision is the same on every machine.
    /// </summary>
    internal static bool Allow(string word, Kind kind, int variant)
    {
        switch (kind)
        {
            case Kind.Reply:
                return true;
            case Kind.Alert:
                if (Time.time - _lastAlert < AlertGap * Scale) return false;
                _lastAlert = Time.time;
                // An alert counts as a warning he has just given, so chatter waits behind it.
                NoteLocal(warning: true);
                return true;
            default:
                if (Time.time < _chatterAt) return false;
                // variant is spread evenly over 0..int.MaxValue, so this passes the Rate share of words.
                return (variant & 0xFFFF) / 65536f < Rate;
        }
    }

    /// <summary>A sound he has just made on this machine; after a warning, chatter is held back.</summary>
    internal static void NoteLocal(bool warning)
    {
        if (warning) _chatterAt = Time.time + ChatterHold;
    }

    /// <summary>Forgets the timers, for the next Rocky.</summary>
    internal static void Reset()
    {
        _lastAlert = -100f;
        _chatterAt = 0f;
    }
}
