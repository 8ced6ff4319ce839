/*
 * Checks the plug-in's loaded state after a reset: its config defaults, its ship-upgrade store
 * entry, its model and twelve chords, and the rules for loading WAV files and grouping sound
 * names. Wave builds a minimal PCM WAVE stream in memory, so Wav.Load can be fed an exact format.
 */
using System;
using System.IO;
using System.Linq;
using LethalLib.Modules;
using RockyCompanion;
using Xunit;

namespace Tests;

/// <summary>The plug-in as the host loads it, and the rules of its sounds' loading.</summary>
[Collection("game")]
public class PluginTests
{
    readonly Game _game;
    public PluginTests(Game game) { _game = game; }

    [Fact]
    public void LoadsAsTheHostLoadsIt()
    {
        // Reset comes first because other tests in the shared game collection change these values,
        // such as SoundFrequency.
        _game.Reset();
        Assert.Equal(400, Plugin.Price.Value);
        Assert.Equal(0.25f, Plugin.SoundFrequency.Value);
        Assert.Equal("<Keyboard>/j", Plugin.GiveKey.Value);
        Assert.True(Plugin.Tactics.Value && Plugin.ClearMines.Value && Plugin.CarryItems.Value);

        var rocky = Unlockables.All.Single(r => r.Item.unlockableName == "Rocky");
        Assert.Equal(StoreType.ShipUpgrade, rocky.Type);

        Assert.NotNull(Assets.Model);
        Assert.Equal(12, Assets.Chords.Count);
    }

    [Fact]
    public void WavLoadRefusesAnythingButSixteenBitPcmAndCountsStereoInFrames()
    {
        Assert.Null(Wav.Load(null, "missing"));
        Assert.Null(Wav.Load(Wave(bits: 8, channels: 1, frames: 10), "eight-bit"));
        var clip = Wav.Load(Wave(bits: 16, channels: 2, frames: 100), "stereo");
        // samples counts frames, so 100 stereo frames give 100, not the 200 values in the data.
        Assert.Equal(100, clip.samples);
        Assert.Equal(2, clip.channels);
    }

    [Fact]
    public void NumberedSoundsGroupUnderTheirWord()
    {
        // warn_near1.wav speaks for "warn_near": the number goes, the underscore inside the word stays.
        Assert.Equal("Rocky_warn_near1", Assets.Chord("warn_near").name);
        Assert.Null(Assets.Chord("warn_near1"));
        Assert.Null(Assets.Chord("warn"));
    }

    static Stream Wave(short bits, short channels, int frames)
    {
        // With frames 100, channels 2 and bits 16 this is 400 data bytes, so the RIFF size written
        // below is 36 + 400 = 436: the 44-byte header minus the 8 bytes of the RIFF tag and size.
        int bytes = frames * channels * bits / 8;
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        w.Write("RIFF"u8.ToArray()); w.Write(36 + bytes); w.Write("WAVE"u8.ToArray());
        w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(22050);
        w.Write(22050 * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        w.Write("data"u8.ToArray()); w.Write(bytes); w.Write(new byte[bytes]);
        // Rewound so that Wav.Load reads from the RIFF tag.
        s.Position = 0;
        return s;
    }
}
