// Stand-in for Valheim's PlatformPrefs (assembly_valheim).
using System.Collections.Generic;

public static class PlatformPrefs
{
    /// <summary>
    /// This stub keeps values in memory only, unlike the game's PlatformPrefs, which stores them
    /// persistently.
    /// </summary>
    static readonly Dictionary<string, string> s_strings = new Dictionary<string, string>();
    public static void SetString(string key, string value) => s_strings[key] = value;
    public static string GetString(string key, string defaultValue = "") => s_strings.TryGetValue(key, out string value) ? value : defaultValue;
}
