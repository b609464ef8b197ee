// Stand-in for BepInEx's plug-in API (BaseUnityPlugin, BepInPlugin, PluginInfo, Paths).
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
  // As the loader does, the constructor gives the plug-in its Info, Logger and Config before Awake runs.
  public abstract class BaseUnityPlugin : MonoBehaviour
  {
    protected BaseUnityPlugin()
    {
      var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)) ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
      if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info)) info = new PluginInfo { Metadata = meta };
      info.Instance = this; Info = info;
      Logger = new ManualLogSource(meta.Name);
      Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
    }
    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin : Attribute
  {
    /// <summary>
    /// Version stays a plain string here; in BepInEx the attribute parses it and exposes Version as
    /// a System.Version.
    /// </summary>
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
  }

  public class PluginInfo
  {
    public BepInPlugin Metadata { get; internal set; }
    public BaseUnityPlugin Instance { get; internal set; }
  }

  public static class Paths
  {
    public static string BepInExRootPath { get; internal set; }
    public static string ConfigPath { get; internal set; }
  }
}
