// Stand-in for BepInEx's configuration classes (BepInEx.Configuration): the .cfg file, its entries and descriptions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
  // Values read from the file stay as orphans until bound; Save writes bound entries and orphans, sections sorted.
  public class ConfigFile
  {
    static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
    readonly BepInPlugin owner;
    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
    {
      ConfigFilePath = Path.GetFullPath(configPath); owner = ownerMetadata;
      if (File.Exists(ConfigFilePath)) Reload(); else if (saveOnInit) Save();
    }

    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
      if (entries.TryGetValue(configDefinition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
      // Any T is accepted here, and an unsupported type fails only when its value is written;
      // BepInEx's Bind throws ArgumentException for a type TomlTypeConverter cannot convert.
      var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
      entries[configDefinition] = entry;
      if (orphans.TryGetValue(configDefinition, out string text)) { orphans.Remove(configDefinition); entry.SetSerializedValue(text); }
      if (SaveOnConfigSet) Save();
      return entry;
    }

    public bool Remove(ConfigDefinition key) => entries.Remove(key);

    public void Reload()
    {
      orphans.Clear(); string section = "";
      foreach (string raw in File.ReadAllLines(ConfigFilePath))
      {
        string line = raw.Trim();
        if (line.StartsWith("#")) continue;
        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
        string[] split = line.Split(new[] { '=' }, 2); if (split.Length != 2) continue;
        var definition = new ConfigDefinition(section, split[0].Trim());
        if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(split[1].Trim()); else orphans[definition] = split[1].Trim();
      }
    }

    public void Save()
    {
      Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
      using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
      {
        if (owner != null) { writer.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version); writer.WriteLine("## Plugin GUID: " + owner.GUID); writer.WriteLine(); }
        var all = entries.Select(e => (Definition: e.Key, Entry: e.Value, Text: e.Value.GetSerializedValue()))
          .Concat(orphans.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
        foreach (var section in all.GroupBy(x => x.Definition.Section).OrderBy(g => g.Key))
        {
          writer.WriteLine("[" + section.Key + "]");
          foreach (var x in section) { writer.WriteLine(); x.Entry?.WriteDescription(writer); writer.WriteLine(x.Definition.Key + " = " + x.Text); }
          writer.WriteLine();
        }
      }
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
      if (SaveOnConfigSet) Save();
      SettingChanged?.Invoke(entry, new SettingChangedEventArgs(entry));
    }

    internal static void Warn(string text) => Log.LogWarning(text);
  }

  public abstract class ConfigEntryBase
  {
    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
    { ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = configDescription ?? new ConfigDescription(""); }
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }
    internal string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
    // An unreadable value is reported and ignored, as the loader does.
    internal void SetSerializedValue(string value)
    {
      try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
      catch (Exception e) { ConfigFile.Warn($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
    }
    internal void WriteDescription(TextWriter writer)
    {
      if (!string.IsNullOrEmpty(Description.Description)) writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
      writer.WriteLine("# Setting type: " + SettingType.Name);
      writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
      // Enums marked with Flags get no extra line here; BepInEx adds a note that several values
      // can be set at once, separated by commas.
      if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
      else if (SettingType.IsEnum) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
    }
  }

  // Setting a value clamps it to the acceptable values; a real change raises the file's SettingChanged (after saving when SaveOnConfigSet).
  public sealed class ConfigEntry<T> : ConfigEntryBase
  {
    T value;
    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
      : base(configFile, definition, typeof(T), defaultValue, configDescription) => value = Clamp(defaultValue);
    /// <summary>
    /// This entry has no SettingChanged event of its own; in BepInEx each ConfigEntry&lt;T&gt;
    /// raises one alongside the file's event.
    /// </summary>
    public T Value
    {
      get => value;
      set { value = Clamp(value); if (Equals(this.value, value)) return; this.value = value; ConfigFile.OnSettingChanged(this); }
    }
    public override object BoxedValue { get => Value; set => Value = (T)value; }
    T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
  }

  public class ConfigDefinition : IEquatable<ConfigDefinition>
  {
    /// <summary>
    /// Section and key are stored unchecked here; BepInEx throws on null, on characters such as
    /// '=', newlines, quotes or brackets, and on leading or trailing whitespace.
    /// </summary>
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public string Section { get; }
    public string Key { get; }
    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public override string ToString() => Section + "." + Key;
  }

  public class ConfigDescription
  {
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    { Description = description; AcceptableValues = acceptableValues; Tags = tags; }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
  }

  public abstract class AcceptableValueBase
  {
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    public abstract string ToDescriptionString();
  }

  public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
  {
    /// <summary>
    /// Nothing checks that minValue is below maxValue here; BepInEx's constructor throws
    /// ArgumentException when it is not.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    public T MinValue { get; }
    public T MaxValue { get; }
    public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? (object)MaxValue : value;
    public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
  }

  public sealed class SettingChangedEventArgs : EventArgs
  {
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    public ConfigEntryBase ChangedSetting { get; }
  }
}
