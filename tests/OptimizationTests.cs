/*
 * Tests start the plug-in from config text on a host and check that each optimization, effect,
 * fuel and control tweak changes the game's values and can be undone. Rendering tweaks need
 * Client, which sets a Direct3D11 graphics device before the host starts. Fire builds an inactive
 * fireplace prefab and places a copy, so that the fireplace code runs on the placed piece. Builder
 * and Place set up a local player with a build tool aimed at a post and click once, which is what
 * the placement tests need. The static queries list and Queried record calls to a game method
 * through a temporary Harmony postfix.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BetterTweaks.Tests;

/// <summary>
/// Optimization, effect and fuel tweaks and the key bindings the plug-in takes over, each
/// through the plug-in as example/ starts it, on a client with a graphics device where it renders.
/// </summary>
public sealed class OptimizationTests
{

    /// <summary>
    /// The device is set before the host is built, so the plug-in already sees a renderer when it
    /// starts.
    /// </summary>
    static Host Client(string config) { StandIn.SetGraphicsDevice(UnityEngine.Rendering.GraphicsDeviceType.Direct3D11); return new Host(config); }

    /// <summary>A particle system of the given rate under a new child of the parent.</summary>
    static ParticleSystem Particles(GameObject parent, string name, float rate)
    {
        var child = new GameObject(name); child.transform.SetParent(parent.transform);
        // The emission module is a struct, but setting its rate still writes through to the
        // particle system.
        var system = child.AddComponent<ParticleSystem>(); var emission = system.emission; emission.rateOverTimeMultiplier = rate;
        return system;
    }

    /// <summary>
    /// A fire prefab with flames of rate 40, a smoke column of 40, a light and a low variant, off
    /// until switched on, with smoke of 40; placed as the game places a piece: instantiated, then awake.
    /// </summary>
    static Fireplace Fire(string name)
    {
        // The prefab stays inactive, so only the instantiated copy ever runs its fireplace code.
        var prefab = new GameObject(name); prefab.SetActive(false);
        var fire = prefab.AddComponent<Fireplace>(); fire.m_enabledObject = new GameObject("_enabled"); fire.m_enabledObject.transform.SetParent(prefab.transform);
        Particles(fire.m_enabledObject, "flames", 40f); Particles(fire.m_enabledObject, "smoke", 40f).gameObject.AddComponent<Smoke>();
        new GameObject("light").AddComponent<LightLod>().transform.SetParent(fire.m_enabledObject.transform);
        fire.m_enabledObjectLow = new GameObject("_low"); fire.m_enabledObjectLow.transform.SetParent(prefab.transform); fire.m_enabledObjectLow.SetActive(false);
        Particles(fire.m_enabledObjectLow, "smoke_low", 40f).gameObject.AddComponent<Smoke>();
        // Instantiating the inactive prefab and then turning the copy on matches how a piece is
        // placed.
        var placed = Object.Instantiate(prefab); placed.SetActive(true);
        return placed.GetComponent<Fireplace>();
    }

    /// <summary>
    /// Inactive children are searched too, so the rate of smoke_low in the switched-off low variant
    /// can be read.
    /// </summary>
    static float Rate(Component root, string name) => root.GetComponentsInChildren<ParticleSystem>(true).First(p => p.name == name).emission.rateOverTimeMultiplier;

    /// <summary>
    /// Reads the session settings from the manager's private field through Harmony's Traverse.
    /// </summary>
    static GraphicsSettingsState Session(GraphicsSettingsManager manager) => Traverse.Create(manager).Field<GraphicsSettingsState>("m_sessionSettings").Value;

    /// <summary>
    /// Filled by Queried during one patched frame; it is cleared before each use because it is
    /// static.
    /// </summary>
    static readonly List<(Vector2s sector, bool answer, bool ranGame)> queries = new();
    /// <summary>
    /// Harmony fills __result with the answer and __runOriginal with whether the game's method
    /// actually ran.
    /// </summary>
    static void Queried(Vector2s sector, bool __result, bool __runOriginal) => queries.Add((sector, __result, __runOriginal));

    [Fact]
    public void ZoneScanAnswersLaterSectorQueriesFromOneSet()
    {
        using var host = new Host("[Optimization]\nEnable Free Optimizations = true\n");
        var scene = new GameObject("_NetScene").AddComponent<ZNetScene>(); host.Spawn();
        var zones = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("piece").AddComponent<ZNetView>().transform.position = new Vector3(128f, 0f, 0f);
        // Three zones are marked loaded; the player's own zone makes four sectors queried in one
        // frame.
        foreach (var zone in new[] { new Vector2s(1, 0), new Vector2s(2, 0), new Vector2s(3, 3) }) zones.m_zones[zone] = 0f;
        var watch = new Harmony("tests.zone-queries"); queries.Clear();
        try
        {
            // The watch patch is removed in finally, so it never reaches other tests even when a
            // frame throws.
            watch.Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.HaveInstanceInSector)), postfix: new HarmonyMethod(typeof(OptimizationTests), nameof(Queried)));
            Host.Frames(1);
        }
        finally { watch.UnpatchAll(watch.Id); }
        // The player's zone joins the three loaded ones; only the first query reached the game.
        Assert.Equal(4, queries.Count);
        // Only the first query ran the game's method; the other three were answered from the set
        // built then.
        Assert.Equal(new[] { true, false, false, false }, queries.Select(q => q.ranGame));
        // Each recorded answer equals a direct call made after the patch is gone, so the set gives
        // the same results as the game.
        Assert.All(queries, q => Assert.Equal(scene.HaveInstanceInSector(q.sector), q.answer));
        Assert.Equal(new[] { false, true, false, true }, queries.Select(q => q.answer));
    }

    [Fact]
    public void GraphicsCapsLowerTheSessionSettings()
    {
        using var host = Client("[Optimization]\nReduce Vegetation Density = true\nUse Low SSAO = true\nReduce Distant Shadows = true\nDisable Tessellation = true\n");
        var session = Session(new GameObject("_GraphicsSettings").AddComponent<GraphicsSettingsManager>());
        // The session values are lowered when the manager is created: vegetation drops to Med,
        // SSAO to 1, and distant shadows and tessellation are turned off.
        Assert.Equal(ClutterSystem.Quality.Med, session.m_vegetation);
        Assert.Equal(1, session.m_ssao);
        Assert.False(session.m_distantShadows);
        Assert.False(session.m_tesselation);
    }

    [Fact]
    public void FireParticlesAreThinnedButSmokeIsKept()
    {
        using var host = Client("[Optimization]\nReduce Fire Particles = true\nFire Particle Density = 0.5\n");
        var fire = Fire("piece_firepit");
        // Flames at rate 40 with density 0.5 become 20.
        Assert.Equal(20f, Rate(fire, "flames"));
        // Both smoke systems, in the normal and in the low variant, keep their 40.
        Assert.Equal(40f, Rate(fire, "smoke"));
        Assert.Equal(40f, Rate(fire, "smoke_low"));
    }

    [Fact]
    public void DecorativeLightShadowsAreCapped()
    {
        using var host = Client("[Optimization]\nOptimize Decorative Lights = true\nDecorative Light Shadow Distance = 10\n");
        // The brazier's light gets the configured shadow distance of 10.
        Assert.Equal(10f, Fire("piece_brazierfloor01").GetComponentInChildren<LightLod>(true).m_shadowDistance);
    }

    [Fact]
    public void WeatherParticlesAreThinnedWhenTheWeatherStarts()
    {
        using var host = Client("[Optimization]\nReduce Weather Particles = true\nWeather Particle Density = 0.5\n");
        var env = new GameObject("_EnvMan").AddComponent<EnvMan>(); var rain = new GameObject("rain");
        var drops = Particles(rain, "drops", 40f);
        env.m_environments.Add(new EnvSetup { m_name = "Rain", m_psystems = new[] { rain } });
        env.SetForceEnvironment("Rain");
        // The rain's drops go from 40 to 20 as soon as the environment is forced.
        Assert.Equal(20f, drops.emission.rateOverTimeMultiplier);
    }

    /// <summary>
    /// An empty postfix standing for another plug-in's patch on the same method.
    /// </summary>
    static void OtherPostfix() { }

    [Fact]
    public void OverlappingPluginsTurnOffOnlyTheirOptimizations()
    {
        var other = new Harmony("other.mod");
        try
        {
            // Another Harmony owner patching Fireplace.Awake counts as an overlap for the fire
            // based tweaks only.
            other.Patch(AccessTools.Method(typeof(Fireplace), nameof(Fireplace.Awake)), postfix: new HarmonyMethod(typeof(OptimizationTests), nameof(OtherPostfix)));
            using (var host = Client("[Optimization]\nReduce Fire Particles = true\n"))
            {
                Assert.Equal(40f, Rate(Fire("piece_firepit"), "flames"));
                Assert.Contains("Info: Optimization: fireplace particle scaling skipped (overlapping plugin).", host.Log);
                Assert.Contains("Info: Optimization: decorative shadow cap skipped (overlapping plugin).", host.Log);
                // Zone, graphics and weather tweaks do not touch Fireplace.Awake, so none of them
                // is skipped.
                Assert.DoesNotContain(host.Log, l => l.Contains("zone occupancy") || l.Contains("graphics") || l.Contains("weather"));
            }
            other.UnpatchAll(other.Id);
            // An entry in the chain loader's plugin table under that id makes the host started
            // next log five optimizations as skipped.
            Chainloader.PluginInfos["com.Skarif.ValheimPerformanceOverhaul_WATER"] = new BepInEx.PluginInfo();
            using (var host = Client(null))
                Assert.Equal(5, host.Log.Count(l => l.StartsWith("Info: Optimization: ") && l.Contains(" skipped ")));
        }
        finally { other.UnpatchAll(other.Id); Chainloader.PluginInfos.Remove("com.Skarif.ValheimPerformanceOverhaul_WATER"); }
    }

    /// <summary>
    /// A local player holding a tool (durability drain 1 a use) whose table offers the pieces,
    /// facing a post in reach, with the game camera behind them: the next frames aim the placement
    /// ghost at the post. The object database holds the tool and every terrain operation.
    /// </summary>
    internal static Player Builder(Host host, string tool, params GameObject[] pieces)
    {
        // The eye sits 1.6 above the player's feet, looking toward the post at (0,2,2), which is
        // within reach.
        var player = host.Spawn(); var eye = new GameObject("Eye"); eye.transform.SetParent(player.transform); eye.transform.localPosition = new Vector3(0f, 1.6f, 0f); player.m_eye = eye.transform;
        new GameObject("_GameCamera").AddComponent<GameCamera>();
        new GameObject("post").AddComponent<SphereCollider>().transform.position = new Vector3(0f, 2f, 2f);
        var table = new GameObject("_" + tool + "PieceTable").AddComponent<PieceTable>(); table.m_pieces.AddRange(pieces);
        var drop = new GameObject(tool).AddComponent<ItemDrop>(); drop.m_itemData.m_dropPrefab = drop.gameObject;
        // The tool is a durability item with a drain of 1 a use, whose piece table is the one just
        // built.
        drop.m_itemData.m_shared = new() { m_name = "$item_" + tool.ToLowerInvariant(), m_itemType = ItemDrop.ItemData.ItemType.Tool, m_buildPieces = table, m_useDurability = true, m_durabilityDrain = 1f };
        // UpdateRegisters has to run after the items and terrain operations are added, or the
        // database lookups would not find them.
        ObjectDB.instance.m_items.Add(drop.gameObject); ObjectDB.instance.m_terrainOps.AddRange(pieces.Select(p => p.GetComponent<TerrainOp>()).Where(op => op)); ObjectDB.instance.UpdateRegisters();
        var item = drop.m_itemData.Clone(); player.GetInventory().AddItem(item); player.EquipItem(item);
        // Two frames let the equipped tool aim the placement ghost at the post.
        Host.Frames(2);
        return player;
    }

    /// <summary>The player clicks once; returns the pieces placed.</summary>
    internal static Piece[] Place()
    {
        // The button is held for one frame and released on the next, which makes a single click.
        StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(1); StandIn.SetKey(KeyCode.Mouse0, false); Host.Frames(1);
        // Only instantiated pieces, whose names end in (Clone), count as placed; the prefabs are
        // left out.
        return Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(p => p.name.EndsWith("(Clone)")).ToArray();
    }

    /// <summary>
    /// Returned inactive, so a prefab that goes in an effect list never runs as an object itself.
    /// </summary>
    internal static GameObject Prefab(string name) { var prefab = new GameObject(name); prefab.SetActive(false); return prefab; }

    [Fact]
    public void PlacingWithBuildDustOffSpawnsNoDustAndKeepsTheEffectList()
    {
        using var host = new Host("[Effects.Dust Toggles]\nBuild Dust = true\n");
        var wall = new GameObject("wood_wall"); var piece = wall.AddComponent<Piece>();
        piece.m_placeEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("vfx_Place") }, new EffectList.EffectData { m_prefab = Prefab("sfx_build_hammer") } };
        Builder(host, "Hammer", wall);
        var placed = Place().Single();
        // With Build Dust set, the hammer sound still spawns on placement but the vfx_Place dust
        // does not.
        Assert.NotNull(Utils.FindChild(placed.transform, "sfx_build_hammer(Clone)"));
        Assert.Null(Utils.FindChild(placed.transform, "vfx_Place(Clone)"));
        // The dust is skipped at spawn time; the piece's effect list still has both entries.
        Assert.Equal(2, piece.m_placeEffect.m_effectPrefabs.Length);
    }

    [Fact]
    public void ACreatureDiesWithoutDust()
    {
        using var host = new Host("[Enemies]\nHide Creature Dust = true\n");
        host.Spawn();
        // The corpse prefab's child system has five particles emitted on it.
        var corpse = Prefab("vfx_greyling_death"); var dust = new GameObject("Dust"); dust.transform.SetParent(corpse.transform); dust.AddComponent<ParticleSystem>().Emit(5);
        var creature = new GameObject("Greyling"); creature.AddComponent<ZNetView>(); var character = creature.AddComponent<Character>();
        character.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = corpse }, new EffectList.EffectData { m_prefab = Prefab("vfx_dust_puff") } };
        character.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1000f } });
        Assert.True(character.IsDead());
        var spawned = Utils.FindChild(creature.transform, "vfx_greyling_death(Clone)");
        // The spawned copy of the corpse effect holds no particles, and the dust puff is not
        // spawned at all.
        Assert.Equal(0, spawned.GetComponentInChildren<ParticleSystem>(true).particleCount);
        Assert.Null(Utils.FindChild(creature.transform, "vfx_dust_puff(Clone)"));
    }

    [Fact]
    public void ASeedAimedBesideACropNeedsMoreSpace()
    {
        using var host = new Host("[Player]\ncropNotifier = true\n");
        var crop = new GameObject("sapling_carrot"); crop.AddComponent<Plant>(); crop.layer = LayerMask.NameToLayer("piece");
        // The crop stands at (0.5,2,1), next to the post the seed is aimed at, so the seed lands
        // beside it.
        crop.AddComponent<SphereCollider>().radius = 0.2f; crop.transform.position = new Vector3(0.5f, 2f, 1f);
        var seed = new GameObject("sapling_seedcarrot"); seed.AddComponent<Piece>(); seed.AddComponent<Plant>();
        var player = Builder(host, "Cultivator", seed);
        // With cropNotifier on, a crop this close makes placement report MoreSpace.
        Assert.Equal(Player.PlacementStatus.MoreSpace, player.GetPlacementStatus());
    }

    [Fact]
    public void TorchesBurnForeverUntilTheSettingIsTurnedOff()
    {
        using var host = new Host("[FireSource]\ntorches = true\n");
        var torch = Fire("piece_groundtorch"); var bonfire = Fire("bonfire");
        // Only the ground torch gets infinite fuel; the bonfire does not.
        Assert.True(torch.m_infiniteFuel);
        Assert.False(bonfire.m_infiniteFuel);
        host.Set("FireSource", "torches", false);
        // Turning the setting off at run time takes infinite fuel from the torch already placed.
        Assert.False(torch.m_infiniteFuel);
    }

    [Fact]
    public void OverriddenControlsLoseTheirClashingVanillaBinding()
    {
        using var host = new Host("[Controls]\nOverride Controls = true\n\n[Recycling]\nEnabled = true\n");
        // The player once bound Use to Delete, the default discard key.
        PlatformPrefs.SetString("kbmBinding_Use", "<Keyboard>/delete");
        try
        {
            host.Spawn(); ZInput.Initialize();
            StandIn.SetKey(KeyCode.Delete, true); StandIn.SetKey(KeyCode.W, true); Host.Frames(1);
            // While Delete is pressed, Use does not fire, since its binding to Delete was dropped;
            // W still triggers Forward.
            Assert.False(ZInput.GetButton("Use"));
            Assert.True(ZInput.GetButton("Forward"));
            // The clashing binding is stored as an empty string, so the "unset" default is not
            // returned.
            Assert.Equal("", PlatformPrefs.GetString("kbmBinding_Use", "unset"));
        }
        finally { PlatformPrefs.SetString("kbmBinding_Use", "<Keyboard>/e"); ZInput.Initialize(); }
    }

    [Fact]
    public void OptimizationsTurnedOffPutBackTheGamesValues()
    {
        using var host = Client("[Optimization]\nReduce Fire Particles = true\nOptimize Decorative Lights = true\nReduce Vegetation Density = true\nReduce Weather Particles = true\n");
        var manager = new GameObject("_GraphicsSettings").AddComponent<GraphicsSettingsManager>(); var fire = Fire("piece_firepit");
        var env = new GameObject("_EnvMan").AddComponent<EnvMan>(); var rain = new GameObject("rain"); var drops = Particles(rain, "drops", 40f);
        env.m_environments.Add(new EnvSetup { m_name = "Rain", m_psystems = new[] { rain } }); env.SetForceEnvironment("Rain");
        (float, float, ClutterSystem.Quality, float) State() => (Rate(fire, "flames"), fire.GetComponentInChildren<LightLod>(true).m_shadowDistance, Session(manager).m_vegetation, drops.emission.rateOverTimeMultiplier);
        // Values with the tweaks on: flames at 20, a shadow distance of 10, Med vegetation and
        // rain drops at 20.
        Assert.Equal((20f, 10f, ClutterSystem.Quality.Med, 20f), State());
        foreach (var key in new[] { "Reduce Fire Particles", "Optimize Decorative Lights", "Reduce Vegetation Density", "Reduce Weather Particles" }) host.Set("Optimization", key, false);
        // With every tweak turned off, the game's own values come back: 40, 20, High and 40.
        Assert.Equal((40f, 20f, ClutterSystem.Quality.High, 40f), State());
    }

    [Fact]
    public void DensitiesAreFractionsOfTheGamesRateAndNeverCompound()
    {
        using var host = Client("[Optimization]\nReduce Fire Particles = true\nFire Particle Density = 0.5\n");
        var fire = Fire("piece_firepit");
        host.Set("Optimization", "Fire Particle Density", 0.25f);
        // The new density applies to the game's rate: 40 × 0.25 = 10, not the 5 that scaling the
        // already reduced 20 would give.
        Assert.Equal(10f, Rate(fire, "flames"));
    }
}
