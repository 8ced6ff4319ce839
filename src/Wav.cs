using System;
using System.IO;
using UnityEngine;

namespace RockyCompanion;

/// <summary>Unity has no simple loader for WAV at runtime, so read the PCM out of one directly.</summary>
internal static class Wav
{
    public static AudioClip Load(Stream s, string name)
    {
        if (s == null) { Plugin.Log.LogError($"Rocky: sound {name} is missing."); return null; }
        using (s)
        using (var br = new BinaryReader(s))
        {
            // The 12-byte RIFF header is skipped without checking.
            br.ReadBytes(12); // RIFF size WAVE
            // These defaults apply if no fmt chunk comes before data.
            int channels = 1, rate = 44100, bits = 16; byte[] data = null;
            // Stops once 8 or fewer bytes remain, too few for another chunk.
            while (br.BaseStream.Position < br.BaseStream.Length - 8)
            {
                var id = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
                int size = br.ReadInt32();
                // Reads channels, rate and bit depth, skipping the format tag, byte rate and block
                // align; any fmt bytes past 16 are skipped.
                if (id == "fmt ") { br.ReadInt16(); channels = br.ReadInt16(); rate = br.ReadInt32(); br.ReadInt32(); br.ReadInt16(); bits = br.ReadInt16(); if (size > 16) br.ReadBytes(size - 16 + (size & 1)); }
                else if (id == "data") { data = br.ReadBytes(size); break; }
                // A chunk of odd size is followed by one pad byte.
                else br.ReadBytes(size + (size & 1));
            }
            if (data == null || bits != 16) { Plugin.Log.LogError($"Rocky: sound {name} isn't 16-bit PCM."); return null; }

            int samples = data.Length / 2;
            var floats = new float[samples];
            // Scales to [-1, 1): -32768 maps to -1, 32767 to about 0.99997.
            for (int i = 0; i < samples; i++) floats[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
            // Length is in frames per channel: 88200 stereo samples at 44100 Hz make 44100 frames,
            // one second.
            var clip = AudioClip.Create(name, samples / channels, channels, rate, false);
            clip.SetData(floats, 0);
            return clip;
        }
    }
}
