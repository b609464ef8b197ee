// Stand-in for BepInEx's KeyboardShortcut (BepInEx.Configuration): a main key plus modifier keys, read through UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
  // Text form: the main key first, then the modifiers, joined by " + " ("K + LeftControl"); "None" when empty.
  public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
  {
    public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
    readonly KeyCode[] keys;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) : this(new[] { mainKey }.Concat(modifiers).ToArray()) { }
    KeyboardShortcut(KeyCode[] all) => keys = all.Length == 0 || all[0] == KeyCode.None ? null : all.Take(1).Concat(all.Skip(1).Where(k => k != all[0]).Distinct()).ToArray();

    KeyCode[] AllKeys => keys ?? new[] { KeyCode.None };
    public KeyCode MainKey => AllKeys[0];
    public IEnumerable<KeyCode> Modifiers => AllKeys.Skip(1);

    public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
    public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
    /// <summary>
    /// This stub only checks that every modifier is held, whereas BepInEx's KeyboardShortcut also
    /// requires that no other key outside the shortcut is held.
    /// </summary>
    bool ModifiersHeld() => Modifiers.All(Input.GetKey);

    public string Serialize() => string.Join(" + ", AllKeys.Select(k => k.ToString()));
    // An unreadable key name gives Empty, as the loader does.
    public static KeyboardShortcut Deserialize(string text)
    {
      try { return new KeyboardShortcut(text.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x)).ToArray()); }
      catch (SystemException e) { ConfigFile.Warn("Failed to read keybind from settings: " + e.Message); return Empty; }
    }

    public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();
    public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
    public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
    public override int GetHashCode() => AllKeys.Aggregate(AllKeys.Length, (hash, key) => hash ^ (int)key);
  }
}
