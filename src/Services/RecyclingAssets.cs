/*
 * Loads the trash icon, the highlight sprite and three discard sounds from resources embedded in
 * the plugin assembly, and caches them in static fields. Sprites are decoded through
 * ImageConversion.LoadImage, found by reflection. Sounds are parsed by hand from WAV data into
 * AudioClips. Close destroys everything cached so the next use reloads it.
 */
using BepInEx;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BetterTweaks.Services;

internal static class RecyclingAssets
{
    internal static Sprite Icon;
    internal static Sprite Highlight;
    internal static AudioClip[] Sounds;

    /// <summary>
    /// Reads the whole resource into memory and decodes it into a linear RGBA32 texture without
    /// mipmaps. If decoding fails, the texture is destroyed before throwing. The sprite spans width
    /// by height with a centred pivot and 100 pixels per unit.
    /// </summary>
    internal static Sprite LoadSprite(string name, int width, int height)
    {
        using var s = Open(name);
        using var m = new MemoryStream();
        s.CopyTo(m);
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false, true) { name = name };
        var load = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true)
            .GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
        if (load == null || !(bool)load.Invoke(null, new object[] { texture, m.ToArray(), false }))
        {
            UnityEngine.Object.Destroy(texture);
            throw new InvalidOperationException("Cannot decode Recycling asset: " + name);
        }
        return Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>
    /// Resource names carry the "BetterTweaks.Assets.recycling-" prefix; a missing resource throws
    /// instead of returning null.
    /// </summary>
    private static Stream Open(string name) =>
        typeof(Plugin).Assembly.GetManifestResourceStream("BetterTweaks.Assets.recycling-" + name)
        ?? throw new InvalidOperationException("Missing Recycling asset: " + name);

    /// <summary>
    /// Accepts only uncompressed 16-bit PCM RIFF/WAVE and walks its chunks, each an id plus a
    /// 32-bit size. Odd-sized chunks are padded to even length, hence the size &amp; 1. The fmt
    /// chunk must come before data.
    /// </summary>
    internal static AudioClip LoadSound(int index)
    {
        var name = "trash" + index + ".wav";
        using var s = Open(name);
        using var reader = new BinaryReader(s);
        if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException(name);
        // Skips the overall RIFF size; chunk bounds are checked against the stream length instead.
        reader.ReadInt32();
        if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException(name);
        var channels = 0;
        var rate = 0;
        while (s.Position + 8 <= s.Length)
        {
            var id = new string(reader.ReadChars(4));
            var size = reader.ReadInt32();
            var next = s.Position + size + (size & 1);
            if (size < 0 || next > s.Length) throw new InvalidDataException(name);
            if (id == "fmt ")
            {
                if (reader.ReadInt16() != 1) throw new InvalidDataException(name);
                channels = reader.ReadInt16();
                rate = reader.ReadInt32();
                // Skips byte rate and block align before checking that bits per sample is 16.
                reader.ReadInt32();
                reader.ReadInt16();
                if (reader.ReadInt16() != 16) throw new InvalidDataException(name);
            }
            else if (id == "data")
            {
                // Data must hold whole frames, a multiple of channels times 2 bytes; for example,
                // 88200 stereo bytes give 44100 samples and 22050 frames.
                if (channels <= 0 || rate <= 0 || size % (channels * 2) != 0) throw new InvalidDataException(name);
                var samples = new float[size / 2];
                for (var i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
                var clip = (AudioClip)typeof(AudioClip).GetMethod("Create", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) })
                    .Invoke(null, new object[] { name, samples.Length / channels, channels, rate, false });
                typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) }).Invoke(clip, new object[] { samples, 0 });
                return clip;
            }
            s.Position = next;
        }
        throw new InvalidDataException("Missing WAV data: " + name);
    }

    /// <summary>
    /// Loads trash1 to trash3 only once, until Close clears the array.
    /// </summary>
    internal static void LoadSounds() { if (Sounds == null) Sounds = new[] { LoadSound(1), LoadSound(2), LoadSound(3) }; }

    /// <summary>
    /// Destroys each sprite together with its texture, and each clip, then nulls the fields so
    /// later calls load fresh assets.
    /// </summary>
    internal static void Close()
    {
        foreach (var sprite in new[] { Icon, Highlight })
        {
            if (sprite != null)
            {
                UnityEngine.Object.Destroy(sprite.texture);
                UnityEngine.Object.Destroy(sprite);
            }
        }
        if (Sounds != null)
            foreach (var sound in Sounds)
                UnityEngine.Object.Destroy(sound);
        Highlight = null;
        Icon = null;
        Sounds = null;
    }
}
