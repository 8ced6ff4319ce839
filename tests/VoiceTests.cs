/*
 * Measures how Voice gates his speech. Spoken repeats Net.Say and counts the clips played in the
 * captured output, while the other tests ask Voice.Allow directly and use Host.Frames to move time
 * on.
 */
using System.Linq;
using Example;
using RockyCompanion;
using Xunit;

namespace Tests;

/// <summary>How often he speaks: Voice's gate behind Net.Say.</summary>
[Collection("game")]
public class VoiceTests
{
    readonly Game _game;
    public VoiceTests(Game game) { _game = game; }

    // How many of n tries of the word he speaks, counted from what his voice plays.
    static int Spoken(string word, Kind kind, int n) =>
        Game.Capture(() =>
        {
            // Voice.Reset before each try clears any spacing left by the last one, so only the
            // chance of speaking is measured.
            for (int i = 0; i < n; i++) { Voice.Reset(); Net.Say(word, kind); }
        }).Split('\n').Count(l => l.StartsWith("audio: Rocky_" + word));

    [Fact]
    public void SayThinsChatterByTheSoundFrequencyButAlwaysReplies()
    {
        _game.Reset(bought: true);
        Plugin.SoundFrequency.Value = 1f;
        Assert.Equal(200, Spoken("wake", Kind.Chatter, 200));
        Plugin.SoundFrequency.Value = 0.25f;
        // At 0.25, about 50 of 200 tries are expected to speak; the range allows for the
        // randomness of each draw.
        Assert.InRange(Spoken("wake", Kind.Chatter, 200), 25, 75);
        Assert.Equal(200, Spoken("bump", Kind.Reply, 200));
    }

    [Fact]
    public void AlertsAreSpacedByAGapThatGrowsWithScale()
    {
        _game.Reset();
        Plugin.SoundFrequency.Value = 1f;
        Voice.Reset();
        Assert.True(Voice.Allow("sad", Kind.Alert, 0));
        Host.Frames(60);
        // At frequency 1 the gap is longer than 60 frames and no longer than 126.
        Assert.False(Voice.Allow("sad", Kind.Alert, 0));
        Host.Frames(66);
        Assert.True(Voice.Allow("sad", Kind.Alert, 0));

        Plugin.SoundFrequency.Value = 0.25f;
        // At 0.25 the gap is longer than 180 frames and no longer than 510, counted from the last
        // allowed alert.
        Host.Frames(180);
        Assert.False(Voice.Allow("sad", Kind.Alert, 0));
        Host.Frames(330);
        Assert.True(Voice.Allow("sad", Kind.Alert, 0));
    }

    [Fact]
    public void ChatterWaitsBehindAWarningHeJustGave()
    {
        _game.Reset();
        Plugin.SoundFrequency.Value = 1f;
        Voice.Reset();
        Voice.NoteLocal(warning: false);
        Assert.True(Voice.Allow("wake", Kind.Chatter, 0));   // a sound that isn't a warning holds nothing back
        Voice.NoteLocal(warning: true);
        // A warning just given holds chatter back, and 200 frames later chatter is let through.
        Assert.False(Voice.Allow("wake", Kind.Chatter, 0));
        Host.Frames(200);
        Assert.True(Voice.Allow("wake", Kind.Chatter, 0));
    }
}
