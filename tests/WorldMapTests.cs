/*
 * Runs the map and world tweaks against a live Host or a Peers pair, each built from a config text
 * that switches one tweak on, and checks the outcome through public game calls and private fields
 * read with Fields.Get. The single-player tests spawn only the managers they need, such as
 * ZNetScene, EnvMan, ZoneSystem or Minimap, and then advance frames. The shared map tests use Map
 * to start a host and a client that share exploration and pins. They check what each side sees and
 * that the host writes files named after world 42.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BetterTweaks.Patching;
using UnityEngine;
using Xunit;

namespace BetterTweaks.Tests;

/// <summary>
/// Turrets, weather, mist and the shared map; the shared map with a host and a client (Peers).
/// </summary>
public sealed class WorldMapTests
{
    /// <summary>
    /// Reads the private pin list of the current Minimap, so a test sees every pin, including the
    /// ones that are not saved.
    /// </summary>
    static List<Minimap.PinData> Pins() => Fields.Get<List<Minimap.PinData>>(Minimap.instance, "m_pins");

    [Fact]
    public void PlayerBuiltTurretsIgnorePlayers()
    {
        using var host = new Host("[Archery]\nTurrets Ignore Players = true\n");
        Host.World(); new GameObject("_NetScene").AddComponent<ZNetScene>();
        var player = host.Spawn();
        // The boar stands 5 units from the turret at x 1, so it is in reach as the turret's
        // target.
        var boar = new GameObject("Boar"); boar.transform.position = new Vector3(6, 0, 0); boar.AddComponent<ZNetView>(); boar.AddComponent<Character>();
        var ballista = new GameObject("piece_turret"); ballista.transform.position = new Vector3(1, 0, 0);
        ballista.AddComponent<ZNetView>(); ballista.AddComponent<Piece>();
        var turret = ballista.AddComponent<Turret>(); turret.m_projectile = new GameObject("bolt"); turret.m_projectile.AddComponent<Projectile>();
        Host.Frames(2);
        // Even with m_targetPlayers left true, the turret's own look picks the boar over the
        // player.
        Assert.Same(boar.GetComponent<Character>(), Fields.Get<Character>(turret, "m_target"));
        Assert.True(turret.m_targetPlayers);
        // Aimed at the player, it holds its fire and drops the player at its next look.
        ballista.GetComponent<ZNetView>().InvokeRPC("RPC_SetTarget", player.GetZDOID());
        int shots = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Length;
        turret.ShootProjectile();
        // The projectile count is taken before the shot and compared after it, so any bolt the
        // shot spawned would show as one more.
        Assert.Equal(shots, Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Length);
        // A look at zero delta replaces the forced player target with the boar again.
        turret.UpdateTarget(0f);
        Assert.Same(boar.GetComponent<Character>(), Fields.Get<Character>(turret, "m_target"));
    }

    [Fact]
    public void ClearerWeatherReweighsTheBiomesWeatherUnlessAnAlternativeSetsIt()
    {
        using var host = new Host("[World]\nClearer Weather = true\n");
        var env = new GameObject("_Weather").AddComponent<EnvMan>();
        EnvEntry clear = new EnvEntry { m_environment = "Clear" }, rain = new EnvEntry { m_environment = "Rain" }, heath = new EnvEntry { m_environment = "Heath clear" };
        env.m_biomes.Add(new BiomeEnvSetup { m_biome = Heightmap.Biome.Meadows, m_environments = { clear, rain, heath } });
        var meadows = new BiomeSector { Biome = Heightmap.Biome.Meadows };
        // Under this setting Clear weighs 4.5, Rain 0.15 and Heath clear keeps 1.
        Assert.Equal(new[] { 4.5f, 0.15f, 1f }, env.GetAvailableEnvironments(meadows).Select(e => e.m_weight));
        // The returned weights are separate from the setup's own entries, because clear still
        // weighs 1 after the call.
        Assert.Equal(1f, clear.m_weight);
        meadows.AltBiomes.Add(new BiomeSector.AltBiome { m_forceEnvironment = "Rain" });
        // An alternative biome that forces an environment turns the reweighing off, so all three
        // weights stay 1.
        Assert.Equal(new[] { 1f, 1f, 1f }, env.GetAvailableEnvironments(meadows).Select(e => e.m_weight));
    }

    [Fact]
    public void MistClearsOnceTheQueenIsDefeated()
    {
        using var host = new Host("[World]\nClear Mist After Queen = true\n");
        Host.World(); var zones = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        var emitter = new GameObject("Mist").AddComponent<MistEmitter>(); emitter.m_psystem = emitter.gameObject.AddComponent<ParticleSystem>();
        var cloud = new GameObject("ParticleMist"); var particles = cloud.AddComponent<ParticleSystem>(); var mist = cloud.AddComponent<ParticleMist>();
        // Both particle systems hold particles and the mist reports active mist before the queen's
        // key is set.
        particles.Emit(5); Host.Frames(2);
        Assert.True(emitter.m_psystem.particleCount > 0);
        Assert.True(Fields.Get<bool>(mist, "m_haveActiveMist"));
        // Setting the global key is the only change between the two checks, so it alone must empty
        // both systems.
        zones.SetGlobalKey("defeated_queen"); Host.Frames(2);
        Assert.Equal(0, emitter.m_psystem.particleCount);
        Assert.Equal(0, particles.particleCount);
        Assert.False(Fields.Get<bool>(mist, "m_haveActiveMist"));
    }

    [Fact]
    public void PositionStaysShared()
    {
        using var host = new Host("[Movement]\nAlways Share Position = true\n");
        host.Spawn(); ZNet.instance.m_worldUID = 42; new GameObject("_Map").AddComponent<Minimap>(); Host.Frames(2);
        Assert.True(Fields.Get<bool>(ZNet.instance, "m_publicReferencePosition"));
        ZNet.instance.SetPublicReferencePosition(false);
        // The call that turns sharing off is overridden, so the flag stays true.
        Assert.True(Fields.Get<bool>(ZNet.instance, "m_publicReferencePosition"));
    }

    [Fact]
    public void CartsAndBoatsShowOnTheMap()
    {
        using var host = new Host("[Movement]\nShow Carts and Boats = true\n");
        Host.World(); var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
        // The Piece name on the registered prefab becomes the pin's label, because the test finds
        // the pin by that name.
        var karve = new GameObject("Karve"); karve.AddComponent<Piece>().m_name = "$ship_karve"; scene.m_prefabs.Add(karve);
        host.Spawn(); ZNet.instance.m_worldUID = 42; new GameObject("_Map").AddComponent<Minimap>();
        // The boat exists only as a ZDO made from the prefab name's stable hash, with no
        // GameObject in the scene.
        ZDO boat = ZDOMan.instance.CreateNewZDO(new Vector3(300, 0, -200), "Karve".GetStableHashCode());
        Host.Frames(2);
        var pin = Assert.Single(Pins(), p => p.m_name == "$ship_karve");
        // The pin uses Icon3, is not saved, and sits at the ZDO's position.
        Assert.Equal((Minimap.PinType.Icon3, false, new Vector3(300, 0, -200)), (pin.m_type, pin.m_save, pin.m_pos));
        // It follows the boat at the next scan, and goes with the setting.
        boat.SetPosition(new Vector3(320, 0, -200)); Host.Frames(1, 5f);
        Assert.Equal(new Vector3(320, 0, -200), pin.m_pos);
        // Bind returns the entry already bound for this section and key, so setting its Value
        // changes the running setting and removes the pin.
        Plugin.Instance.Config.Bind(new BepInEx.Configuration.ConfigDefinition("Movement", "Show Carts and Boats"), true).Value = false; Host.Frames(1);
        Assert.DoesNotContain(pin, Pins());
    }

    const string World = "[Movement]\nShare Exploration = true\nShare Pins = true\n";

    /// <summary>Each side: the host's world, a local player at x and the minimap.</summary>
    static Peers Map()
    {
        // Both sides load the same config, so each one shares exploration and pins.
        var peers = new Peers(World, World);
        // World UID 42 names the host's files, 42.bin and 42.pins, that the later tests look for.
        peers.Server.Run(() => { ZNet.instance.m_worldUID = 42; Peers.Current.Spawn("Host"); new GameObject("_Map").AddComponent<Minimap>(); });
        peers.Client.Run(() => { Peers.Current.Spawn("Client").transform.position = new Vector3(4000, 0, 0); new GameObject("_Map").AddComponent<Minimap>(); });
        // Join runs only after both sides have a player and a minimap.
        peers.Join();
        return peers;
    }

    /// <summary>
    /// The bits are stored in rows, so pixel (x, y) sits at index y × texture size + x.
    /// </summary>
    static bool ExploredByOthers(int x, int y) => Fields.Get<BitArray>(Minimap.instance, "m_exploredOthers")[y * Minimap.instance.m_textureSize + x];

    [Fact]
    public void ExplorationIsMergedOnTheHostAndReachesTheOtherPlayer()
    {
        using var peers = Map();
        peers.Frames(20, 0.1f);
        // The host explored around the map's middle (128, 128), the client around x 4000 (pixel 190, 128).
        Assert.True(peers.Client.Run(() => ExploredByOthers(128, 128)));
        Assert.True(peers.Server.Run(() => ExploredByOthers(190, 128)));
        // 256 by 256 bits packed eight to a byte is 8192 bytes, and the expected file length adds
        // 16 more.
        Assert.Equal(16 + 256 * 256 / 8, peers.Server.Run(() => new FileInfo(Path.Combine(BepInEx.Paths.ConfigPath, "BetterTweaks", "maps", "42.bin")).Length));
    }

    [Fact]
    public void PinsAreKeptByTheHostAndReachTheOtherPlayer()
    {
        using var peers = Map();
        peers.Frames(10, 0.1f);
        peers.Client.Run(() => { Minimap.instance.AddPin(new Vector3(4010, 0, 20), Minimap.PinType.Icon1, "Cave", true, false, 0, default); });
        peers.Server.Run(() => { Minimap.instance.AddPin(new Vector3(-50, 0, 70), Minimap.PinType.Icon0, "Camp", true, false, 0, default); });
        peers.Frames(10, 0.1f);
        // A pin that came from the other player has owner ID 1 and is not saved, and its type and
        // position arrive unchanged.
        Assert.Equal(("Cave", 1, 4010f, 20f, false), peers.Server.Run(() => Pins().Where(p => p.m_ownerID == 1).Select(p => (p.m_name, (int)p.m_type, p.m_pos.x, p.m_pos.z, p.m_save)).Single()));
        Assert.Equal("Camp", peers.Client.Run(() => Pins().Single(p => p.m_ownerID == 1 && !p.m_save).m_name));
        Assert.True(peers.Server.Run(() => File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "BetterTweaks", "maps", "42.pins"))));
        // Removed on the client, it leaves the host's map.
        peers.Client.Run(() => Minimap.instance.RemovePin(Pins().Single(p => p.m_name == "Cave")));
        peers.Frames(10, 0.1f);
        Assert.DoesNotContain("Cave", peers.Server.Run(() => string.Join(",", Pins().Select(p => p.m_name))));
    }
}
