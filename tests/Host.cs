using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BetterTweaks.Tests;

/// <summary>
/// Starts the plug-in the way example/ does: BepInEx's folders and loader, then the game's world
/// and a local player. Dispose quits, which destroys every object and so runs OnDestroy.
/// </summary>
sealed class Host : IDisposable
{
    internal readonly string Root = Directory.CreateTempSubdirectory("bt-host").FullName;
    internal readonly List<string> Log = new();
    internal readonly Plugin Plugin;
    readonly Action<BepInEx.Logging.ManualLogSource, BepInEx.Logging.LogLevel, object> listener;
    internal string ConfigPath => Path.Combine(Root, "BepInEx", "config", Plugin.Guid + ".cfg");

    internal Host(string config = null)
    {
        listener = (source, level, data) => Log.Add(level + ": " + data); BepInEx.Logging.Logger.LogEvent += listener;
        if (config != null) { Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config")); File.WriteAllText(Path.Combine(Root, "BepInEx", "config", Plugin.Guid + ".cfg"), config); }
        Plugin = (Plugin)Chainloader.Start(Path.Combine(Root, "BepInEx"), typeof(Plugin));
        StandIn.Frame();
    }

    /// <summary>
    /// The world the game sets up before a character enters it: the session, the game and its object database.
    /// </summary>
    internal static void World()
    {
        if (ZNet.instance == null) { new GameObject("ZNet").AddComponent<ZNet>(); new GameObject("_GameMain").AddComponent<Game>(); new GameObject("ObjectDB").AddComponent<ObjectDB>(); }
    }

    /// <summary>
    /// The world, and a local player in it.
    /// </summary>
    internal Player Spawn(string name = "Tester")
    {
        World();
        var body = new GameObject("Player"); body.AddComponent<ZNetView>(); body.AddComponent<VisEquipment>().m_backTool = new GameObject("BackTool").transform;
        var player = body.AddComponent<Player>(); Player.m_localPlayer = player; player.SetPlayerID(1, name);
        return player;
    }

    /// <summary>
    /// An item prefab registered in the object database, as the game's data would hold it.
    /// </summary>
    internal static ItemDrop Prefab(string name, int max = 1, ItemDrop.ItemData.ItemType type = default)
    {
        var drop = new GameObject(name).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new() { m_name = "$" + name, m_maxStackSize = max, m_itemType = type }; drop.m_itemData.m_dropPrefab = drop.gameObject;
        ObjectDB.instance.m_items.Add(drop.gameObject); ObjectDB.instance.UpdateRegisters();
        return drop;
    }

    /// <summary>
    /// Changes a setting while the game runs, as ConfigurationManager does.
    /// </summary>
    internal void Set<T>(string section, string key, T value) => Plugin.Config.Bind(new BepInEx.Configuration.ConfigDefinition(section, key), value).Value = value;

    internal static void Frames(int count, float seconds = 0.02f) { for (int i = 0; i < count; i++) StandIn.Frame(seconds); }

    public void Dispose()
    {
        StandIn.Reset(); BepInEx.Logging.Logger.LogEvent -= listener;
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
