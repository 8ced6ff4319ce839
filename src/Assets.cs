/*
 * Loads the companion's assets from resources embedded in the running assembly: a model from an
 * asset bundle, then every embedded WAV, grouped under a word made from its file name. Chord picks
 * a random clip from a word's group, so Load must run first. Any exception is logged and stops
 * loading at that point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace RockyCompanion;

internal static class Assets
{
    internal static GameObject Model { get; private set; }
    internal static readonly Dictionary<string, List<AudioClip>> Chords = new();
    private static readonly System.Random Rng = new();

    public static void Load()
    {
        try
        {
            using (var s = Res("rocky_companion"))
            {
                var bundle = s != null ? AssetBundle.LoadFromStream(s) : null;
                // Returning here also skips every sound, so Chords stays empty.
                if (bundle == null) { Plugin.Log.LogError("Rocky: the embedded bundle is missing."); return; }
                Model = bundle.LoadAsset<GameObject>("RockyModel");
            }
            var asm = Assembly.GetExecutingAssembly();
            foreach (var name in asm.GetManifestResourceNames())
            {
                if (!name.EndsWith(".wav")) continue;
                // Removes the "RockyCompanion." prefix and the four-character ".wav" suffix, so
                // "RockyCompanion.danger5.wav" gives "danger5".
                var file = name.Substring("RockyCompanion.".Length, name.Length - "RockyCompanion.".Length - 4);
                // "danger5" groups with "danger"; a plain name is its own one-word chord.
                var word = file.TrimEnd('0','1','2','3','4','5','6','7','8','9').TrimEnd('_');
                // Res adds the prefix back, and a clip Wav rejects is skipped below.
                var clip = Wav.Load(Res(file + ".wav"), "Rocky_" + file);
                if (clip == null) continue;
                // The first clip of a word creates its list.
                if (!Chords.TryGetValue(word, out var list)) Chords[word] = list = new();
                list.Add(clip);
            }
            Plugin.Log.LogInfo($"Rocky: assets loaded (model {Model != null}, {Chords.Count} chord words).");
        }
        catch (Exception e) { Plugin.Log.LogError($"Rocky: assets failed to load: {e}"); }
    }

    /// <summary>A random chord for a concept, or null when there's no matching sound.</summary>
    internal static AudioClip Chord(string word, System.Random rnd = null) =>
        Chords.TryGetValue(word, out var list) && list.Count > 0 ? list[(rnd ?? Rng).Next(list.Count)] : null;

    private static Stream Res(string name) =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream("RockyCompanion." + name);
}
