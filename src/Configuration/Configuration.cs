/*
 * Loads setting definitions from an embedded JSON schema and binds each one as a BepInEx config
 * entry. On construction it migrates legacy keys and re-validates the values stored on disk. Reads
 * resolve in three layers: session-frozen layout values first, then values pushed by a host, then
 * the local entry. A client edit goes from DrawSetting to RequestEdit, which raises EditRequested
 * with the host value the user saw. The host applies it through ApplyRemoteEdit only if that value
 * still matches, and status comes back through EditResult. Snapshot on the host yields the string
 * map that ApplyOverlay on a client validates as a whole.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;

namespace BetterTweaks.Configuration
{
    public sealed class Settings : IDisposable
    {
        /// <summary>
        /// Raised for changes to synchronized settings or Optimization-section settings, and
        /// whenever the host overlay is applied or cleared.
        /// </summary>
        public event Action Changed;
        /// <summary>
        /// Arguments are the setting id, the encoded host value the edit was based on, and the new
        /// encoded value. RequestEdit refuses to send when nothing is subscribed.
        /// </summary>
        internal event Action<string, string, string> EditRequested;
        public IEnumerable<SettingSpec> Specs => specs.Values;
        /// <summary>
        /// Unsent draft text per setting id, kept across IMGUI frames.
        /// </summary>
        private readonly Dictionary<string, string> editText = new Dictionary<string, string>();
        /// <summary>
        /// The value shown when a draft was started. It is sent as the expected value so the host
        /// can reject an edit made against a stale value.
        /// </summary>
        private readonly Dictionary<string, string> editBase = new Dictionary<string, string>();
        /// <summary>
        /// Last status or error message per id, shown under the setting.
        /// </summary>
        private readonly Dictionary<string, string> editResults = new Dictionary<string, string>();
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        /// <summary>
        /// Host values parsed by ApplyOverlay. While present, they take precedence over local
        /// entries for reads.
        /// </summary>
        private readonly Dictionary<string, object> overlay = new Dictionary<string, object>();
        // Layout-affecting settings stay fixed until reconnect.
        private readonly Dictionary<string, object> sessionLayout = new Dictionary<string, object>();
        /// <summary>
        /// Whether this client may edit host settings. CanEdit receives it when checking overlay
        /// edits.
        /// </summary>
        private bool remoteAdmin;
        public const int SchemaVersion = 17;
        private readonly Dictionary<string, SettingSpec> specs;
        private readonly Dictionary<string, string> tweakIds;
        /// <summary>
        /// Keyed by file location, so SettingChanged can map a changed entry back to its spec.
        /// </summary>
        private readonly Dictionary<ConfigDefinition, SettingSpec> configSpecs;
        private readonly ConfigFile config;
        private readonly ManualLogSource log;

        /// <summary>
        /// Schema ids and file locations must be unique, because ToDictionary throws on duplicates.
        /// </summary>
        public Settings(ConfigFile config, ManualLogSource logger)
        {
            this.config = config;
            log = logger;
            using (var reader = new StreamReader(Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("BetterTweaks.Configuration.schema.json")))
                specs = JsonConvert.DeserializeObject<SettingSpec[]>(reader.ReadToEnd())
                    .ToDictionary(s => s.Id);
            configSpecs = specs.Values.ToDictionary(s => s.Definition);
            ConfigFileLayout.Register(config, Specs);
            // Maps the bare key of each Tweaks-group spec to its full id for Tweak. A repeated key
            // within that group would throw.
            tweakIds = Specs.Where(s => s.group == "Tweaks").ToDictionary(s => s.key, s => s.Id);
            bool wasAutomaticSave = config.SaveOnConfigSet;
            // Off while binding so the many writes below do not each rewrite the file. One Save at
            // the end persists them, and the finally block restores the caller's setting.
            config.SaveOnConfigSet = false;
            try
            {
                // Raw file contents are read before binding because Bind fills defaults for absent
                // keys. Only this map shows which keys were really on disk.
                Dictionary<string, string> serialized = IniDocument.Read(config.ConfigFilePath);
                bool backedUp = false;
                // Copies the original file once, before the first change this constructor makes.
                // An existing backup is never overwritten, so the earliest copy survives.
                void RetainOneTimeBackup()
                {
                    if (backedUp)
                        return;
                    string backup = config.ConfigFilePath + ".before-standardization.bak";
                    if (!File.Exists(backup))
                        File.Copy(config.ConfigFilePath, backup);
                    backedUp = true;
                }
                foreach (string legacyKey in new[] { "Lock Recycling Configuration", "Lock Recycling Settings" })
                    if (serialized.ContainsKey(IniDocument.Id("Recycling", legacyKey)))
                    {
                        RetainOneTimeBackup();
                        var staleDefinition = new ConfigDefinition("Recycling", legacyKey);
                        // Binding claims the stored key and Remove then drops it, so the Save
                        // below no longer writes it.
                        config.Bind(staleDefinition, "", new ConfigDescription("Removed recycling lock"));
                        config.Remove(staleDefinition);
                    }
                // Finds Bind<T>(ConfigDefinition, T, ConfigDescription) so it can be called with a
                // type known only at runtime. Single throws unless exactly one overload matches.
                MethodInfo bind = typeof(ConfigFile).GetMethods().Single(m =>
                    m.Name == "Bind" && m.IsGenericMethodDefinition && m.GetParameters().Length == 3 &&
                    m.GetParameters()[0].ParameterType == typeof(ConfigDefinition));
                // Counts down so earlier schema entries get higher Order values; with 3 specs they
                // get 3, 2, 1.
                int autoOrder = specs.Count;
                foreach (SettingSpec spec in Specs)
                {
                    Type type = ResolveType(spec.type);
                    object defaultValue = Parse(spec.@default, type);
                    // Both bounds are converted to the setting's own type. An Int32 spec with
                    // range [0, 100] becomes AcceptableValueRange<int>(0, 100).
                    var range = spec.range == null
                        ? null
                        : (AcceptableValueBase)Activator.CreateInstance(
                            typeof(AcceptableValueRange<>).MakeGenericType(type),
                            Convert.ChangeType(spec.range[0], type), Convert.ChangeType(spec.range[1], type));
                    var attributes = new ConfigurationManagerAttributes
                    {
                        Order = autoOrder--,
                        CustomDrawer = spec.sync == "L" || spec.section == "Server"
                            ? null : (Action<ConfigEntryBase>)(drawn => DrawSetting(spec.Id, drawn))
                    };
                    ConfigDescription description = new ConfigDescription(Describe(spec), range, attributes);
                    ConfigEntryBase entry = (ConfigEntryBase)bind.MakeGenericMethod(type)
                        .Invoke(config, new object[] { spec.Definition, defaultValue, description });
                    entries.Add(spec.Id, entry);
                    // When the current key already exists on disk, legacy keys are still removed
                    // but their values are not copied, so the current value wins.
                    bool valueApplied = serialized.ContainsKey(IniDocument.Id(
                        spec.configSection, spec.configKey));
                    string legacyKey = spec.legacyConfigKey ?? spec.configKey;
                    string legacySection = spec.legacyConfigSection ?? spec.configSection;
                    // Candidate old locations combine the current and legacy section and key, plus
                    // the Movement section. With configSection "Combat", configKey "Speed" and
                    // legacyConfigKey "Old Speed", the candidates reduce to (Combat, Old Speed),
                    // plus (Movement, Old Speed) only when spec.section is "Movement".
                    var legacyLocations = new[] {
                        new ConfigDefinition(spec.configSection, legacyKey),
                        new ConfigDefinition(legacySection, spec.configKey),
                        new ConfigDefinition(legacySection, legacyKey),
                        new ConfigDefinition("Movement", legacyKey) }
                        .Where(d => !d.Equals(spec.Definition) && (d.Section == spec.configSection ||
                            d.Section == legacySection || spec.section == "Movement"))
                        .Distinct();
                    foreach (ConfigDefinition legacyDefinition in legacyLocations)
                    {
                        if (!serialized.TryGetValue(IniDocument.Id(
                            legacyDefinition.Section, legacyDefinition.Key), out string migratedValue))
                            continue;
                        RetainOneTimeBackup();
                        var obsoleteDefinition = new ConfigDefinition(
                            legacyDefinition.Section, legacyDefinition.Key);
                        config.Bind<string>(obsoleteDefinition, "", new ConfigDescription("Migrated setting"));
                        config.Remove(obsoleteDefinition);
                        // Only the first legacy value found is migrated; later legacy keys are
                        // just removed.
                        if (!valueApplied)
                        {
                            try
                            {
                                // Booleans stored as On/Off map to true/false; every other text
                                // goes through Parse.
                                object migrated = type == typeof(bool) && (migratedValue == "On" || migratedValue == "Off")
                                    ? migratedValue == "On" : Parse(migratedValue, type);
                                // Scaling applies only when the value came from the legacy key
                                // name. With legacyScale 100 and legacyOffset 0, an old 0.25
                                // becomes 25.
                                if (migrated is float migratedFloat && legacyDefinition.Key == spec.legacyConfigKey)
                                    migrated = migratedFloat * spec.legacyScale + spec.legacyOffset;
                                entry.BoxedValue = migrated;
                                log.LogInfo("Migrated " + legacyDefinition + " to " + spec.Definition + " = " + entry.BoxedValue);
                                // Reading BoxedValue back shows whether the entry adjusted the
                                // assigned value. A difference is reported as clamping.
                                if (!object.Equals(migrated, entry.BoxedValue))
                                    log.LogWarning("Migrated value clamped to the supported range: " + spec.Definition);
                            }
                            catch (Exception ex) when (ex is FormatException or ArgumentException or
                                OverflowException)
                            {
                                entry.BoxedValue = defaultValue;
                                log.LogWarning("Invalid legacy value for " + legacyDefinition + "; using default.");
                            }
                            // Set even after a fallback to the default, so no later legacy key
                            // overrides it.
                            valueApplied = true;
                        }
                    }
                    // Re-parses the on-disk text and compares it with what the entry loaded. A
                    // mismatch means the entry adjusted it, so a backup is kept before Save
                    // rewrites the file.
                    if (serialized.TryGetValue(IniDocument.Id(spec.configSection, spec.configKey),
                        out string serializedValue))
                        try
                        {
                            object loaded = Parse(serializedValue, type);
                            if (!object.Equals(loaded, entry.BoxedValue))
                            {
                                RetainOneTimeBackup();
                                log.LogWarning("Clamped " + spec.Definition + " to " + entry.BoxedValue);
                            }
                        }
                        catch (Exception ex) when (ex is FormatException or ArgumentException or
                            OverflowException)
                        {
                            RetainOneTimeBackup();
                            entry.BoxedValue = defaultValue;
                            log.LogWarning("Invalid value for " + spec.Definition + "; using default.");
                        }
                }
                config.Save();
                // Subscribed only after loading, so migrations and fallbacks during construction
                // never raise Changed.
                config.SettingChanged += SettingChanged;
            }
            finally
            {
                config.SaveOnConfigSet = wasAutomaticSave;
            }
        }
        /// <summary>
        /// Round-trips the new value through its string form so Parse's extra checks apply to
        /// runtime changes too. A value that fails them is replaced by the entry's default.
        /// </summary>
        private void SettingChanged(object sender, SettingChangedEventArgs args)
        {
            if (!configSpecs.TryGetValue(args.ChangedSetting.Definition, out SettingSpec spec))
                return;
            ConfigEntryBase entry = args.ChangedSetting;
            try
            {
                Parse(TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType), entry.SettingType);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
            {
                log.LogWarning("Invalid runtime value for " + spec.Definition + "; using default.");
                entry.BoxedValue = entry.DefaultValue;
                return;
            }
            if (spec.sync != "L" || spec.section == "Optimization")
                Changed?.Invoke();
        }
        public void Dispose()
        {
            config.SettingChanged -= SettingChanged;
        }

        private static string Describe(SettingSpec s) => s.description;

        /// <summary>
        /// An unsupported type name throws NotSupportedException, which aborts construction.
        /// </summary>
        public static Type ResolveType(string type)
        {
            switch (type)
            {
                case "Boolean": return typeof(bool);
                case "Single": return typeof(float);
                case "Int32": return typeof(int);
                case "String": return typeof(string);
                case "KeyboardShortcut": return typeof(KeyboardShortcut);
                case "Vector2": return typeof(Vector2);
                case "Color": return typeof(Color);
                case "KeyCode": return typeof(KeyCode);
                case "TextAnchor": return typeof(TextAnchor);
                case "ControllerButton": return typeof(ControllerButton);
                default: throw new NotSupportedException(type);
            }
        }

        /// <summary>
        /// Converts with TomlTypeConverter, then rejects values that conversion accepts but the
        /// settings cannot use. These are NaN or infinite numbers, vectors and colors, enum values
        /// with no defined name, and shortcuts with undefined keys. Every rejection is a
        /// FormatException, so the callers' exception filters catch it.
        /// </summary>
        public static object Parse(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut))
            {
                // Ensures the shortcut type's static initialization has run before conversion.
                // Blank text then means an empty shortcut.
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                if (string.IsNullOrWhiteSpace(text))
                    text = "None";
            }
            object value = TomlTypeConverter.ConvertToValue(text, type);
            if (value is float f && (float.IsNaN(f) || float.IsInfinity(f))) throw new FormatException("Non-finite number");
            if (type.IsEnum && !Enum.IsDefined(type, value)) throw new FormatException("Unknown " + type.Name + " value");
            if (value is Vector2 v && (!Finite(v.x) || !Finite(v.y))) throw new FormatException("Non-finite position");
            if (value is Color c && (!Finite(c.r) || !Finite(c.g) || !Finite(c.b) || !Finite(c.a)))
                throw new FormatException("Non-finite color");
            if (value is KeyboardShortcut shortcut && (!Enum.IsDefined(typeof(KeyCode), shortcut.MainKey) ||
                shortcut.Modifiers.Any(key => !Enum.IsDefined(typeof(KeyCode), key))))
                throw new FormatException("Unknown shortcut key");
            return value;
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// The id uses the spec's section and key, not its file section and key. A T that differs
        /// from the setting's type fails the cast.
        /// </summary>
        public T Get<T>(string section, string key)
        {
            string id = IniDocument.Id(section, key);
            return (T)Value(id);
        }

        public bool On(string section, string key = "enabled") => Get<bool>(section, key);

        /// <summary>
        /// A stored 75 returns 0.75.
        /// </summary>
        public float Percent(string section, string key) => Get<float>(section, key) / 100f;

        /// <summary>
        /// Writes the local entry directly, so SettingChanged validation still runs. An unknown id
        /// throws from the spec lookup.
        /// </summary>
        internal void SetLocal<T>(string section, string key, T value)
        {
            string id = IniDocument.Id(section, key);
            if (specs[id].sync != "L")
                throw new InvalidOperationException("Only local preferences can be changed by the UI.");
            entries[id].BoxedValue = value;
        }

        public bool Tweak(string key) => (bool)Value(tweakIds[key]);

        /// <summary>
        /// Precedence is frozen layout, then host overlay, then local entry. A restart-only setting
        /// frozen at 2 still reads 2 after the host sends 3.
        /// </summary>
        private object Value(string id)
        {
            if (sessionLayout.TryGetValue(id, out object layout))
                return layout;
            if (overlay.TryGetValue(id, out object hosted))
                return hosted;
            return entries[id].BoxedValue;
        }

        internal void SetRemoteAdmin(bool admin) => remoteAdmin = admin;

        /// <summary>
        /// Null or unknown ids are ignored, so a host reply cannot add stray entries.
        /// </summary>
        internal void EditResult(string id, string message)
        {
            if (id != null && specs.ContainsKey(id))
                editResults[id] = message;
        }

        /// <summary>
        /// Local, Server-section and restart-only settings are never remotely editable. An admin
        /// may edit any other. A non-admin may not edit Lock Configuration itself, nor anything
        /// while the Lock Configuration tweak is on.
        /// </summary>
        internal bool CanEdit(string id, bool admin)
        {
            if (!specs.TryGetValue(id, out SettingSpec spec) || spec.sync == "L" ||
                spec.section == "Server" || spec.restart)
                return false;
            return admin || spec.key != "Lock Configuration"
                && !Tweak("Lock Configuration");
        }

        /// <summary>
        /// String form of the value reads return. It serves as the token that must match between
        /// client and host.
        /// </summary>
        private string Encoded(string id) =>
            TomlTypeConverter.ConvertToString(sessionLayout.TryGetValue(id, out object layout)
                ? layout : Value(id), entries[id].SettingType);

        /// <summary>
        /// Oversized or null text is rejected before parsing. Values outside the entry's range are
        /// rejected rather than clamped.
        /// </summary>
        private object ValidateEdit(string id, string text)
        {
            if (text == null || text.Length > 4096)
                throw new FormatException("Setting value is too large.");
            ConfigEntryBase entry = entries[id];
            object value = Parse(text, entry.SettingType);
            if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(value))
                throw new FormatException("Setting value is out of range.");
            return value;
        }

        /// <summary>
        /// Host side. Permission is checked first, then staleness: if the client saw "50" but the
        /// host now encodes "60", the edit is refused. Only then is the text validated and written.
        /// </summary>
        internal void ApplyRemoteEdit(string id, string expected, string text, bool admin)
        {
            if (!CanEdit(id, admin))
                throw new InvalidOperationException("Setting is locked or requires a host restart.");
            if (!string.Equals(Encoded(id), expected, StringComparison.Ordinal))
                throw new InvalidOperationException("Setting changed on the host; refresh before editing.");
            object value = ValidateEdit(id, text);
            entries[id].BoxedValue = value;
        }

        /// <summary>
        /// Client side. The value is validated locally before sending, and expected defaults to the
        /// current host encoding.
        /// </summary>
        internal void RequestEdit(string id, string text, string expected = null)
        {
            if (!overlay.ContainsKey(id))
                throw new InvalidOperationException("No synchronized host setting.");
            if (!CanEdit(id, remoteAdmin))
                throw new InvalidOperationException("Setting is locked or requires a host restart.");
            object value = ValidateEdit(id, text);
            if (EditRequested == null)
                throw new InvalidOperationException("Host connection is not ready.");
            EditRequested(id, expected ?? Encoded(id), TomlTypeConverter.ConvertToString(
                value, entries[id].SettingType));
            editResults[id] = "Awaiting host response.";
        }

        /// <summary>
        /// Per-frame drawer. Host-controlled settings the user may not edit are shown read-only.
        /// Otherwise a text field edits a draft that Apply writes locally or Send to host forwards;
        /// success clears the draft and a failure leaves its message.
        /// </summary>
        private void DrawSetting(string id, ConfigEntryBase entry)
        {
            bool synchronized = overlay.ContainsKey(id);
            string current = synchronized ? Encoded(id)
                : TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType);
            if (synchronized && !CanEdit(id, remoteAdmin))
            {
                GUILayout.Label(current + " (host controlled)");
                if (editResults.TryGetValue(id, out string readResult))
                    GUILayout.Label(readResult);
                return;
            }
            if (!editText.TryGetValue(id, out string text))
                text = current;
            GUILayout.BeginHorizontal();
            string edited = GUILayout.TextField(text);
            if (edited != text)
            {
                // The base is captured only at the first keystroke. A host change during drafting
                // then makes the edit arrive stale and be rejected.
                if (!editText.ContainsKey(id))
                    editBase[id] = current;
                editText[id] = edited;
            }
            if (GUILayout.Button(synchronized ? "Send to host" : "Apply", GUILayout.ExpandWidth(false)))
                try
                {
                    string value = editText.TryGetValue(id, out string draft) ? draft : current;
                    if (synchronized)
                        RequestEdit(id, value, editBase.TryGetValue(id, out string draftBase) ? draftBase : current);
                    else
                        entry.BoxedValue = ValidateEdit(id, value);
                    editText.Remove(id);
                    editBase.Remove(id);
                }
                catch (Exception exception)
                {
                    editResults[id] = exception.Message;
                }
            if (editText.ContainsKey(id) && GUILayout.Button("Reset draft",
                GUILayout.ExpandWidth(false)))
            {
                editText.Remove(id);
                editBase.Remove(id);
            }
            GUILayout.EndHorizontal();
            if (synchronized)
                GUILayout.Label("Host: " + current);
            else if (sessionLayout.ContainsKey(id))
                GUILayout.Label("Active until reconnect: " + Encoded(id));
            if (editResults.TryGetValue(id, out string result))
                GUILayout.Label(result);
        }

        /// <summary>
        /// Host side. Covers every non-local, non-Server setting, preferring frozen layout values.
        /// The overlay is not consulted.
        /// </summary>
        public Dictionary<string, string> Snapshot() => Specs
            .Where(s => s.sync != "L" && s.section != "Server")
            .ToDictionary(s => s.Id, s => TomlTypeConverter.ConvertToString(
                sessionLayout.TryGetValue(s.Id, out object layout) ? layout : entries[s.Id].BoxedValue,
                entries[s.Id].SettingType));

        /// <summary>
        /// All or nothing: the count must match and every required id must be present, which
        /// together exclude extra keys. Every value must parse, fit its range and agree with any
        /// frozen layout value before the overlay is replaced.
        /// </summary>
        public void ApplyOverlay(Dictionary<string, string> values)
        {
            var parsed = new Dictionary<string, object>();
            SettingSpec[] required = Specs.Where(s => s.sync != "L" && s.section != "Server").ToArray();
            if (values.Count != required.Length)
                throw new FormatException("Configuration schema size mismatch");
            foreach (SettingSpec spec in required)
            {
                if (!values.TryGetValue(spec.Id, out string text))
                    throw new FormatException("Missing setting " + spec.Id);
                ConfigEntryBase entry = entries[spec.Id];
                object value = Parse(text, entry.SettingType);
                if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(value))
                    throw new FormatException("Out of range: " + spec.Id);
                if (sessionLayout.TryGetValue(spec.Id, out object frozen) && !object.Equals(frozen, value))
                    throw new FormatException("Host layout changed after character initialization; reconnect required: " + spec.Id);
                parsed[spec.Id] = value;
            }
            overlay.Clear();
            foreach (var pair in parsed)
                overlay.Add(pair.Key, pair.Value);
            Changed?.Invoke();
        }

        // Record the restart-only values once per session.
        public void FreezeLayout()
        {
            if (sessionLayout.Count != 0)
                return;
            foreach (SettingSpec spec in Specs.Where(s => s.restart))
                sessionLayout[spec.Id] = Value(spec.Id);
        }

        /// <summary>
        /// Drafts and messages are cleared too because they were based on host values.
        /// </summary>
        public void ClearOverlay()
        {
            overlay.Clear();
            editText.Clear();
            editBase.Clear();
            editResults.Clear();
            Changed?.Invoke();
        }

        public void Disconnect()
        {
            remoteAdmin = false;
            sessionLayout.Clear();
            ClearOverlay();
        }

        private sealed class ConfigurationManagerAttributes
        {
            public int Order;
            public Action<ConfigEntryBase> CustomDrawer;
        }
    }

    public static class IniDocument
    {
        /// <summary>
        /// ("Combat", "Speed") gives "Combat\nSpeed"; keys read from single INI lines cannot
        /// contain the newline.
        /// </summary>
        public static string Id(string section, string key) => section + "\n" + key;

        /// <summary>
        /// A missing file yields an empty map. Lines starting with # or ; are skipped. Text is
        /// split at the first '=', so "Speed = 1.5" under [Combat] maps "Combat\nSpeed" to "1.5". A
        /// later duplicate overwrites an earlier one. Keys before any header use an empty section.
        /// </summary>
        public static Dictionary<string, string> Read(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(path))
                return values;
            string section = "";
            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == ';')
                    continue;
                if (line[0] == '[' && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else
                {
                    int split = line.IndexOf('=');
                    if (split >= 0)
                        values[Id(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
            return values;
        }
    }

    /// <summary>
    /// Deserialized from the schema. section and key form the lookup id, configSection and
    /// configKey the file location, and sync "L" marks a local preference. legacyScale defaults to
    /// 1 so unscaled migration leaves floats unchanged.
    /// </summary>
    public sealed class SettingSpec
    {
        public string group;
        public string section;
        public string key;
        public string type;
        public string @default;
        public string sync;
        public string configSection;
        public string configKey;
        public string description;
        public string vanilla;
        public string legacyConfigKey;
        public string legacyConfigSection;
        public float legacyOffset;
        public float legacyScale = 1f;
        public bool restart;
        public float[] range;

        public ConfigDefinition Definition => new ConfigDefinition(configSection, configKey);
        public string Id => IniDocument.Id(section, key);
    }
}
