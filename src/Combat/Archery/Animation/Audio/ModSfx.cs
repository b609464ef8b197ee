/*
 * Plays positional sound effects from 16-bit PCM WAV files embedded in the assembly. Play decodes
 * a clip on its first request and caches it by name. It then reuses an idle pooled AudioSource or
 * creates a new persistent one, moves it to the position and plays the clip with the given volume,
 * pitch and range. The clip cache and the source pool are shared static state that only Clear
 * empties, destroying their Unity objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BetterTweaks.Combat.Archery.Animation.Audio;

/// <summary>
/// Positional one-shots. A clip is the embedded 16-bit PCM WAV "&lt;namespace&gt;.&lt;name&gt;.wav",
/// decoded on first use; sources are pooled and reused once idle. Clear frees both.
/// </summary>
internal static class ModSfx
{
	private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
	private static readonly List<AudioSource> Sources = new List<AudioSource>();

	internal static void Play(string clip, Vector3 position, float volume, float pitch, float maxDistance)
	{
		// If Load throws, nothing is cached, so the next Play of that name tries to load it again.
		if (!Clips.TryGetValue(clip, out AudioClip sound)) Clips[clip] = sound = Load(clip);
		// The first source that still exists and is not playing is reused; destroyed ones fail
		// Unity's null test and are skipped.
		AudioSource source = Sources.Find(s => s && !s.isPlaying);
		if (!source)
		{
			source = new GameObject("BetterTweaks_Sfx").AddComponent<AudioSource>();
			// Sources survive scene loads, so only Clear destroys them.
			Object.DontDestroyOnLoad(source.gameObject);
			// Fully 3D, fading linearly to silence at maxDistance.
			source.playOnAwake = false; source.spatialBlend = 1f; source.rolloffMode = AudioRolloffMode.Linear;
			Sources.Add(source);
		}
		source.transform.position = position;
		source.clip = sound; source.volume = volume; source.pitch = pitch; source.maxDistance = maxDistance;
		source.Play();
	}

	internal static void Clear()
	{
		foreach (AudioSource source in Sources) if (source) Object.Destroy(source.gameObject);
		foreach (AudioClip sound in Clips.Values) if (sound) Object.Destroy(sound);
		Sources.Clear(); Clips.Clear();
	}

	/// <summary>
	/// Walks the RIFF chunks; "fmt " must be PCM 16-bit and come before "data".
	/// </summary>
	private static AudioClip Load(string name)
	{
		using Stream stream = typeof(ModSfx).Assembly.GetManifestResourceStream(typeof(ModSfx).Namespace + "." + name + ".wav")
			?? throw new InvalidOperationException("Missing sound: " + name);
		using BinaryReader reader = new BinaryReader(stream);
		if (new string(reader.ReadChars(4)) != "RIFF" || reader.ReadInt32() < 0 || new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException(name);
		int channels = 0, rate = 0;
		// A stream with no data chunk ends in an EndOfStreamException from the reader once the
		// chunks run out.
		while (true)
		{
			string id = new string(reader.ReadChars(4)); int size = reader.ReadInt32();
			// RIFF pads odd-sized chunks to an even length, so a 7-byte chunk is skipped as 8.
			long next = stream.Position + size + (size & 1);
			if (id == "fmt ")
			{
				if (reader.ReadInt16() != 1) throw new InvalidDataException(name);
				// The six skipped bytes are the byte rate and block align; bits per sample follows
				// them.
				channels = reader.ReadInt16(); rate = reader.ReadInt32(); reader.ReadBytes(6);
				if (reader.ReadInt16() != 16) throw new InvalidDataException(name);
			}
			else if (id == "data")
			{
				// The data must hold whole frames: with two channels a frame is 4 bytes, so a
				// 10-byte chunk is rejected.
				if (channels <= 0 || rate <= 0 || size % (channels * 2) != 0) throw new InvalidDataException(name);
				float[] samples = new float[size / 2];
				// Dividing by 32768 maps -32768..32767 onto -1 up to just below 1.
				for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
				AudioClip clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
				clip.SetData(samples, 0);
				return clip;
			}
			stream.Position = next;
		}
	}
}
