// Stand-in for BepInEx's Chainloader (BepInEx.Bootstrap): the plug-in list and, for the host, the loading step.
// Host: `BaseUnityPlugin plugin = Chainloader.Start("/some/BepInEx", typeof(Plugin));` sets Paths.BepInExRootPath to
// that folder and Paths.ConfigPath to <root>/config (created), registers the plug-in in PluginInfos under its GUID,
// and adds it to a new GameObject "BepInEx_Manager": its constructor creates Config (<config>/<GUID>.cfg) and
// Logger, then Awake runs. Frames are driven through UnityEngine's stand-in; log lines arrive on Logger.LogEvent.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BepInEx.Bootstrap
{
  public static class Chainloader
  {
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

    public static BaseUnityPlugin Start(string bepInExRoot, Type pluginType)
    {
      Paths.BepInExRootPath = Path.GetFullPath(bepInExRoot); Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
      Directory.CreateDirectory(Paths.ConfigPath);
      var meta = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
      var info = PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
      new GameObject("BepInEx_Manager").AddComponent(pluginType);
      return info.Instance;
    }
  }
}
