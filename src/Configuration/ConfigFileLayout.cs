/*
 * Rewrites a BepInEx config file after each save so that sections and entries follow the order of
 * the registered setting specs, and adds a vanilla-value note under default-value comments.
 * Register installs one Harmony postfix on ConfigFile.Save and remembers the spec array for each
 * file. AfterSave rereads the saved file and splits it into blank-line separated blocks grouped
 * under their section headers. It then sorts sections and blocks by spec rank and writes the
 * result back only when the text changed. Close removes that postfix.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;

namespace BetterTweaks.Configuration;

/// <summary>Keeps entry values within their declared groups after BepInEx sorts sections alphabetically.</summary>
internal static class ConfigFileLayout
{
    /// <summary>
    /// Keyed weakly so a registered ConfigFile can still be collected. Files that were never
    /// registered are skipped by AfterSave.
    /// </summary>
    static readonly ConditionalWeakTable<ConfigFile, SettingSpec[]> Files = new();
    static bool installed;
    internal static void Register(ConfigFile file, IEnumerable<SettingSpec> specs)
    {
        if (!installed)
        {
            new Harmony(Plugin.Guid + ".config-layout").Patch(AccessTools.Method(typeof(ConfigFile), nameof(ConfigFile.Save)),
                postfix: new HarmonyMethod(typeof(ConfigFileLayout), nameof(AfterSave)));
            installed = true;
        }
        // Remove must come before Add because ConditionalWeakTable.Add throws on an existing key,
        // so registering again replaces the specs. The array is materialized so ranks use fixed
        // indices.
        Files.Remove(file); Files.Add(file, specs.ToArray());
    }

    internal static void Close()
    {
        if (!installed) return;
        string id = Plugin.Guid + ".config-layout";
        // Unpatching with this owner id removes only the patches this id applied to Save. Other
        // plugins' patches on the method stay in place.
        new Harmony(id).Unpatch(AccessTools.Method(typeof(ConfigFile), nameof(ConfigFile.Save)), HarmonyPatchType.All, id);
        installed = false;
    }
    static void AfterSave(ConfigFile __instance)
    {
        if (!Files.TryGetValue(__instance, out SettingSpec[]? specs)) return;
        string text = File.ReadAllText(__instance.ConfigFilePath);
        List<(string Section, List<string> Blocks)> sections = [];
        StringBuilder preamble = new();
        // CRLF is normalized first so that the split on blank lines also works on Windows output.
        // Text that comes before the first section header goes to the preamble.
        foreach (string segment in text.Replace("\r\n", "\n").Split(["\n\n"], System.StringSplitOptions.RemoveEmptyEntries))
        {
            string block = segment.Trim();
            if (block.StartsWith("["))
            {
                int end = block.IndexOf(']');
                // A segment such as "[General]\n# desc\nKey = 1" opens section General, and its
                // remainder becomes that section's first block.
                if (end > 0) { sections.Add((block.Substring(1, end - 1), [])); block = block.Substring(end + 1).Trim(); }
            }
            if (block.Length == 0) continue;
            if (sections.Count == 0) preamble.AppendLine(block); else sections[sections.Count - 1].Blocks.Add(block);
        }
        // An entry's rank is its index in specs. Two specs with the same definition would make
        // ToDictionary throw.
        Dictionary<ConfigDefinition, int> ranks = specs.Select((s, i) => (s, i)).ToDictionary(x => x.s.Definition, x => x.i);
        // Sections rank by first appearance in specs, so specs in sections General, Tools, General
        // give General 0 and Tools 1.
        Dictionary<string, int> sectionRanks = specs.Select(s => s.configSection).Distinct().Select((s, i) => (s, i)).ToDictionary(x => x.s, x => x.i);
        // Returns the spec index of the first non-comment key = value line in the block. Blocks
        // with no known key get int.MaxValue and sort last, and stable OrderBy keeps their
        // existing order.
        int rank(string section, string block)
        {
            foreach (string line in block.Split('\n'))
            {
                if (line.StartsWith("#") || line.StartsWith(";")) continue;
                int assignment = line.IndexOf('=');
                if (assignment > 0 && ranks.TryGetValue(new ConfigDefinition(section, line.Substring(0, assignment).Trim()), out int known)) return known;
            }
            return int.MaxValue;
        }
        int sectionRank((string Section, List<string> Blocks) section) => sectionRanks.TryGetValue(section.Section, out int known) ? known : int.MaxValue;
        string annotated(string section, string block)
        {
            int known = rank(section, block);
            // Unknown entries and specs with no vanilla value pass through unchanged. Otherwise a
            // vanilla-value line is inserted directly after the default-value comment.
            if (known == int.MaxValue || string.IsNullOrEmpty(specs[known].vanilla)) return block;
            return string.Join("\n", block.Split('\n').SelectMany(line =>
                line.StartsWith("# Default value:") ? new[] { line, "# Vanilla value: " + specs[known].vanilla } : new[] { line }));
        }
        StringBuilder output = new(preamble.ToString().TrimEnd());
        foreach ((string Section, List<string> Blocks) section in sections.OrderBy(sectionRank))
        {
            if (output.Length > 0) output.Append("\n\n");
            output.Append('[').Append(section.Section).Append(']');
            foreach (string block in section.Blocks.OrderBy(b => rank(section.Section, b)))
                output.Append("\n\n").Append(annotated(section.Section, block));
        }
        string normalized = output + "\n";
        normalized = normalized.Replace("\n", System.Environment.NewLine);
        // Line endings go back to the platform newline, and the file is written without a BOM only
        // when the result differs, so an already ordered file is not rewritten.
        if (normalized != text) File.WriteAllText(__instance.ConfigFilePath, normalized, new UTF8Encoding(false));
    }
}
