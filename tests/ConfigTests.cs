/*
 * Each config test writes its own .cfg into a new temporary folder, or writes none, and builds
 * Settings over a ConfigFile on that path. It then checks three things: the values bound, the file
 * written back and the log lines captured. The constructor hooks a listener onto the BepInEx log
 * event that stores every message as "level: data". Dispose removes that listener, calls
 * ConfigFileLayout.Close and deletes the folder, so no test sees another's messages or files. The
 * last test checks PatchRegistry under a Harmony id of its own instead of Settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using BetterTweaks.Configuration;
using BetterTweaks.Patching;
using HarmonyLib;
using Xunit;

namespace BetterTweaks.Tests;

/// <summary>
/// The config jobs through Settings on a .cfg that each test writes, with the embedded schema.
/// </summary>
public sealed class ConfigTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets a fresh, empty, uniquely named
    /// folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("bt-config").FullName;
    readonly List<string> log = new();
    readonly Action<ManualLogSource, LogLevel, object> listener;
    string Path => System.IO.Path.Combine(folder, "lorrira.bettertweaks.cfg");
    /// <summary>
    /// The delegate is kept in a field because the same instance has to be passed to "-=" in
    /// Dispose; a new lambda there would remove nothing.
    /// </summary>
    public ConfigTests() { listener = (_, level, data) => log.Add(level + ": " + data); BepInEx.Logging.Logger.LogEvent += listener; }
    public void Dispose() { BepInEx.Logging.Logger.LogEvent -= listener; ConfigFileLayout.Close(); Directory.Delete(folder, true); }

    /// <summary>
    /// A null text leaves the folder as it is, which is how a test gets the no-file case. Passing a
    /// file lets the caller keep the ConfigFile so it can save or rebind it afterwards.
    /// </summary>
    Settings Load(string text = null, ConfigFile file = null)
    {
        if (text != null) File.WriteAllText(Path, text);
        return new Settings(file ?? new ConfigFile(Path, false), new ManualLogSource("BetterTweaks"));
    }

    [Fact]
    public void EmptyFolderBindsEveryDefault()
    {
        var settings = Load();
        Assert.True(settings.On("Server", "enforceMod"));
        Assert.Equal(3, settings.Get<int>("Equipment.Equipment Slots", "Utility Slot Count"));
        Assert.Equal(0.5f, settings.Get<float>("Optimization", "Fire Particle Density"));
        Assert.False(settings.Tweak("Lock Configuration"));
        // Get checks the requested type against the entry's type: asking a bool setting for an int
        // throws rather than converting.
        Assert.Throws<InvalidCastException>(() => settings.Get<int>("Server", "enforceMod"));
        Assert.Throws<KeyNotFoundException>(() => settings.Get<bool>("Server", "nothing"));
        var saved = IniDocument.Read(Path);
        // The save wrote one entry for every spec in the schema.
        Assert.Equal(settings.Specs.Count(), saved.Count);
        // Nothing needed mending, so no backup file was made.
        Assert.False(File.Exists(Path + ".before-standardization.bak"));
    }

    [Fact]
    public void BadFileValuesAreResetOrClampedAfterABackup()
    {
        // There are three bad values: a non-finite float, an int above its range and a word that
        // is not a bool.
        string text = "[Optimization]\nFire Particle Density = NaN\n\n[Equipment.Equipment Slots]\nUtility Slot Count = 9\n\n[Server]\nenforceMod = maybe\n";
        var settings = Load(text);
        // The NaN is not kept; the setting falls back to its default of 0.5.
        Assert.Equal(0.5f, settings.Get<float>("Optimization", "Fire Particle Density"));
        // The 9 ends up as 3. The default is also 3, so only the "Clamped" log line shows that it
        // was clamped and not reset.
        Assert.Equal(3, settings.Get<int>("Equipment.Equipment Slots", "Utility Slot Count"));
        Assert.True(settings.On("Server", "enforceMod"));
        // The backup holds the file byte for byte as it was before anything was mended.
        Assert.Equal(text, File.ReadAllText(Path + ".before-standardization.bak"));
        Assert.Contains(log, l => l.Contains("Invalid value for Optimization.Fire Particle Density"));
        Assert.Contains(log, l => l.Contains("Clamped Equipment.Equipment Slots.Utility Slot Count to 3"));
        var saved = IniDocument.Read(Path);
        Assert.Equal("3", saved[IniDocument.Id("Equipment.Equipment Slots", "Utility Slot Count")]);
        Assert.Equal("true", saved[IniDocument.Id("Server", "enforceMod")]);
        // A second load finds nothing to mend and keeps the first backup.
        File.WriteAllText(Path + ".before-standardization.bak", "first");
        Load(null);
        Assert.Equal("first", File.ReadAllText(Path + ".before-standardization.bak"));
    }

    [Fact]
    public void RuntimeNonFiniteValueFallsBackToDefault()
    {
        var file = new ConfigFile(Path, false);
        var settings = Load(null, file); int changed = 0; settings.Changed += () => changed++;
        // Only x is NaN, yet the whole vector goes back to its default of zero, not just the bad
        // component.
        settings.SetLocal("Interface", "Ammo Slot Panel Position", new UnityEngine.Vector2(float.NaN, 6));
        Assert.Equal(UnityEngine.Vector2.zero, settings.Get<UnityEngine.Vector2>("Interface", "Ammo Slot Panel Position"));
        Assert.Contains(log, l => l.Contains("Invalid runtime value for Interface.Ammo Slot Panel Position"));
        // Another local setting raises no Changed; a local Optimization setting does.
        Assert.Equal(0, changed);
        // Binding an existing definition returns the entry that Settings already holds. Setting
        // its BoxedValue therefore raises Changed once.
        file.Bind(new ConfigDefinition("Optimization", "Fire Particle Density"), 0f, null).BoxedValue = 0.25f;
        Assert.Equal(1, changed);
        // Server settings refuse local writes.
        Assert.Throws<InvalidOperationException>(() => settings.SetLocal("Server", "enforceMod", false));
    }

    [Fact]
    public void RecyclingLockKeysAreDroppedFromTheFile()
    {
        // Both keys are recognised by their name alone, whatever their value ("true" or "On").
        Load("[Recycling]\nLock Recycling Settings = true\nLock Recycling Configuration = On\n");
        string saved = File.ReadAllText(Path);
        Assert.DoesNotContain("Lock Recycling", saved);
        Assert.Contains("Lock Recycling Settings", File.ReadAllText(Path + ".before-standardization.bak"));
    }

    [Fact]
    public void SavedFileFollowsSchemaOrderWithVanillaValues()
    {
        var file = new ConfigFile(Path, false);
        var settings = Load(null, file);
        file.Save();
        string text = File.ReadAllText(Path);
        // Distinct keeps the first occurrence, so this is the order in which sections first appear
        // in the schema.
        var order = settings.Specs.Select(s => s.configSection).Distinct().ToList();
        var headers = text.Split('\n').Where(l => l.StartsWith("[")).Select(l => l.Trim().Trim('[', ']')).ToList();
        Assert.Equal(order, headers);
        int at = text.IndexOf("Utility Slot Count =", StringComparison.Ordinal);
        // The slice runs from the blank line before the entry up to its key, which is the entry's
        // comment block.
        string block = text.Substring(text.LastIndexOf("\n\n", at, StringComparison.Ordinal), at - text.LastIndexOf("\n\n", at, StringComparison.Ordinal));
        // The pattern accepts either line ending.
        Assert.Matches(@"# Default value: 3\r?\n# Vanilla value: 1", block);
        var harmonyOwners = Harmony.GetPatchInfo(AccessTools.Method(typeof(ConfigFile), nameof(ConfigFile.Save))).Owners;
        // ConfigFile.Save carries a Harmony patch under the plugin's layout owner id.
        Assert.Contains(Plugin.Guid + ".config-layout", harmonyOwners);
    }

    /// <summary>
    /// An empty method used as a harmless patch body.
    /// </summary>
    static void Guard() { }
    /// <summary>
    /// A transpiler that always throws, for checking that one failed patch is contained.
    /// </summary>
    static IEnumerable<CodeInstruction> Refuse(IEnumerable<CodeInstruction> code) => throw new InvalidOperationException("no site");
    /// <summary>
    /// Looks up the overload taking a single ZPackage. GetPatchInfo returns null for an unpatched
    /// method, so that case gives an empty list.
    /// </summary>
    static IEnumerable<string> Owners(Type type, string method) =>
        Harmony.GetPatchInfo(AccessTools.Method(type, method, new[] { typeof(ZPackage) }))?.Owners ?? Enumerable.Empty<string>();
    [Fact]
    public void RegistryRecordsMissingMethodsInsteadOfThrowing()
    {
        // A separate Harmony id, so these patches can be told apart and removed in the finally
        // block.
        var harmony = new Harmony("bettertweaks.tests.registry");
        try
        {
            var patches = new PatchRegistry(harmony, new ManualLogSource("test"));
            // Here the target method does not exist; on the next line the patch method does not
            // exist.
            patches.Add(typeof(Player), "NoSuchMethod", Type.EmptyTypes, typeof(ConfigTests), nameof(Guard));
            patches.Add(typeof(Player), "Load", new[] { typeof(ZPackage) }, typeof(ConfigTests), "NoSuchPatch");
            // A transpiler that throws fails alone and leaves nothing behind for the next patch.
            patches.AddTranspiler(typeof(Player), "Save", typeof(ConfigTests), nameof(Refuse));
            patches.Add(typeof(Player), "Save", new[] { typeof(ZPackage) }, typeof(ConfigTests), nameof(Guard));
            // Each failure is recorded once as "Type.Method", in the order the calls were made.
            // Player.Save is listed once even though a later patch on it succeeded.
            Assert.Equal(new[] { "Player.NoSuchMethod", "Player.Load", "Player.Save" }, patches.Failures);
            // The failed Load patch left no patch behind under this id.
            Assert.DoesNotContain(harmony.Id, Owners(typeof(Player), "Load"));
            Assert.Contains(harmony.Id, Owners(typeof(Player), "Save"));
            // Unpatch removes what the registry applied under this id.
            PatchRegistry.Unpatch(harmony);
            Assert.DoesNotContain(harmony.Id, Owners(typeof(Player), "Save"));
        }
        finally { harmony.UnpatchAll(harmony.Id); }
    }
}
