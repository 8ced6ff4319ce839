// Stand-in for the game's WalkieTalkie (the game, not available here).
using System;
using UnityEngine;

/// <summary>A walkie-talkie; the stand-in host has no listeners' walkies, so a transmission is printed
/// as the speaker would play it.</summary>
public class WalkieTalkie : GrabbableObject
{
    /// <summary>Sends a one-shot sound heard near <paramref name="audioSource"/> over the walkies.</summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        if (clip == null) return;
        Console.WriteLine("walkie: " + clip.name);
    }
}
