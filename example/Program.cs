// The host's part, as BepInEx and the game would play it: BepInEx lays out its folders and loads the
// plug-in onto a GameObject; the game runs frames, loads a local player from a saved profile, plays a
// few frames, saves the profile and quits. The plug-in's log is printed.
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

BepInEx.Logging.Logger.LogEvent += (source, level, data) => System.Console.WriteLine($"[{level,-7}:{source.SourceName}] {data}");
string root = Path.Combine(Path.GetTempPath(), "bettertweaks-example"), profile = Path.Combine(root, "characters", "Example.fch");
Directory.CreateDirectory(Path.GetDirectoryName(profile));
Chainloader.Start(Path.Combine(root, "BepInEx"), typeof(BetterTweaks.Plugin));
StandIn.Frame();

// The world: the session, the game and its object database.
new GameObject("ZNet").AddComponent<ZNet>();
new GameObject("_GameMain").AddComponent<Game>();
new GameObject("ObjectDB").AddComponent<ObjectDB>();
var body = new GameObject("Player"); body.AddComponent<ZNetView>();
var player = body.AddComponent<Player>(); Player.m_localPlayer = player; player.SetPlayerID(1, "Example");
// A new character is saved once before its first load, as the game does when it creates one.
if (!File.Exists(profile)) { var created = new ZPackage(); player.Save(created); File.WriteAllBytes(profile, created.GetArray()); }
player.Load(new ZPackage(File.ReadAllBytes(profile)));
for (int i = 0; i < 10; i++) StandIn.Frame();
var saved = new ZPackage(); player.Save(saved); File.WriteAllBytes(profile, saved.GetArray());
System.Console.WriteLine($"Saved {player.GetPlayerName()} to {profile} ({saved.GetArray().Length} bytes).");
StandIn.Reset();
