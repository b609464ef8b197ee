/*
 * Provides opt-in client and server optimizations. The server part skips repeated sector-occupancy
 * queries during a zone TTL pass. The client parts cap native graphics settings, scale fireplace
 * and weather particle emission, and shorten decorative light shadow distance. Install registers
 * the patches; Start switches each feature off where other plugins or foreign Harmony owners touch
 * the same methods, then Refresh reapplies the client parts. Every feature reads its Optimization
 * setting through On, which returns false once Close sets closing, so patched methods then behave
 * as vanilla. Close clears the sector cache and, on a client, restores changed particle and light
 * values before reapplying native graphics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BetterTweaks.Optimization;

/// <summary>Opt-in client-render and deduplication optimizations.</summary>
internal static class OptimizationFeatures
{
    static bool closing;
    /// <summary>
    /// A Null graphics device means a headless process, where render features have nothing to act
    /// on.
    /// </summary>
    internal static bool Client => SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
    internal static bool On(string key) => !closing && Plugin.Settings != null && Plugin.Settings.On("Optimization", key);

    internal static void Install(BetterTweaks.Patching.PatchRegistry patches)
    {
        // Reset here so that installing again after Close enables the features once more.
        closing = false;
        SectorOccupancy.Install(patches);
        NativeGraphics.Install(patches);
        CosmeticParticles.Install(patches);
    }

    internal static void Start()
    {
        bool water = Chainloader.PluginInfos.ContainsKey("com.Skarif.ValheimPerformanceOverhaul_WATER");
        bool profiler = Chainloader.PluginInfos.ContainsKey("valheim.buildpieceprofiler");
        // These flags are set after plugins have loaded and registered their patches. The patches
        // stay installed but check the flags each time they run.
        SectorOccupancy.Compatible = !ForeignPatches(typeof(ZoneSystem), nameof(ZoneSystem.UpdateTTL)) &&
            !ForeignPatches(typeof(ZNetScene), nameof(ZNetScene.HaveInstanceInSector)) && !water;
        NativeGraphics.Compatible = !water && !ForeignPatches(typeof(GraphicsSettingsManager), "ApplyGraphicsSettingsToCurrentSession");
        CosmeticParticles.FireCompatible = !water && !profiler && !ForeignPatches(typeof(Fireplace), nameof(Fireplace.Awake));
        // Light shadow changes run from the fireplace hook, so they also require fire
        // compatibility.
        CosmeticParticles.LightsCompatible = CosmeticParticles.FireCompatible && !ForeignPatches(typeof(LightLod), nameof(LightLod.Awake));
        CosmeticParticles.WeatherCompatible = !water && !ForeignPatches(typeof(EnvMan), nameof(EnvMan.SetParticleArrayEnabled));
        if (!SectorOccupancy.Compatible) Plugin.Info("Optimization: zone occupancy reuse skipped (overlapping plugin patches).");
        if (!NativeGraphics.Compatible) Plugin.Info("Optimization: native graphics caps skipped (overlapping plugin patches).");
        if (!CosmeticParticles.FireCompatible) Plugin.Info("Optimization: fireplace particle scaling skipped (overlapping plugin).");
        if (!CosmeticParticles.LightsCompatible) Plugin.Info("Optimization: decorative shadow cap skipped (overlapping plugin).");
        if (!CosmeticParticles.WeatherCompatible) Plugin.Info("Optimization: weather particle scaling skipped (overlapping plugin patches).");
        Refresh();
    }

    /// <summary>
    /// An owner counts as foreign unless it is the plugin Guid itself or starts with the Guid plus
    /// a dot, like the config-layout patch id.
    /// </summary>
    static bool ForeignPatches(Type type, string method) =>
        Harmony.GetPatchInfo(AccessTools.Method(type, method)) is { } patches &&
        patches.Owners.Any(owner => owner != Plugin.Guid && !owner.StartsWith(Plugin.Guid + ".", StringComparison.Ordinal));

    internal static void Refresh()
    {
        if (!Client) return;
        NativeGraphics.Refresh();
        CosmeticParticles.Refresh();
    }

    internal static void Close()
    {
        closing = true;
        SectorOccupancy.Clear();
        // closing is already set, so Adjust returns the state unchanged and the uncapped settings
        // are applied again.
        if (Client) { CosmeticParticles.Close(); NativeGraphics.Refresh(); }
    }
}

/// <summary>Reuses no-op zone queries while the server is already scanning sectors.</summary>
internal static class SectorOccupancy
{
    /// <summary>
    /// Gives direct access to the scene's private instance map without a reflection lookup on each
    /// call.
    /// </summary>
    static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
        AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
    /// <summary>
    /// Holds the zones that contain a live, non-distant instance. It is built at most once per
    /// UpdateTTL pass.
    /// </summary>
    static readonly HashSet<Vector2s> occupied = [];
    static int depth, queries;
    static ZNetScene? scene;
    internal static bool Compatible = true;

    internal static void Install(BetterTweaks.Patching.PatchRegistry patches)
    {
        patches.Add(typeof(ZoneSystem), nameof(ZoneSystem.UpdateTTL), [typeof(float)], typeof(SectorOccupancy), nameof(Begin), null, nameof(End));
        patches.Add(typeof(ZNetScene), nameof(ZNetScene.HaveInstanceInSector), [typeof(Vector2s)], typeof(SectorOccupancy), nameof(Lookup), null, null);
    }

    /// <summary>
    /// __state records whether this call started a pass. End then decrements depth only when Begin
    /// incremented it, even if the setting changes during the call.
    /// </summary>
    static void Begin(out bool __state)
    {
        __state = Compatible && OptimizationFeatures.On("Enable Free Optimizations");
        if (!__state) return;
        depth++; queries = 0; scene = null; occupied.Clear();
    }

    /// <summary>
    /// This finalizer runs even when UpdateTTL throws. Returning the exception rethrows it
    /// unchanged, and the cache is cleared either way.
    /// </summary>
    static Exception? End(bool __state, Exception? __exception)
    {
        if (__state && --depth == 0) Clear();
        return __exception;
    }

    static bool Lookup(ZNetScene __instance, Vector2s sector, ref bool __result)
    {
        // Only the outermost pass is cached; nested or disabled calls run the original method.
        if (depth != 1 || !Compatible || !OptimizationFeatures.On("Enable Free Optimizations")) return true;
        queries++;
        // The first query of a pass goes to the original method, so the snapshot is built only
        // when a pass asks about at least two sectors.
        if (queries == 1) return true;
        // The snapshot is rebuilt when a different scene asks. Returning false skips the original
        // method and answers from the set.
        if (scene != __instance)
        {
            occupied.Clear();
            foreach (ZNetView view in Instances(__instance).Values)
                if (view && !view.m_distant) occupied.Add(ZoneSystem.GetZone(view.transform.position));
            scene = __instance;
        }
        __result = occupied.Contains(sector);
        return false;
    }

    /// <summary>
    /// Resets all pass state, both at the end of the outermost pass and when the features close.
    /// </summary>
    internal static void Clear()
    {
        scene = null;
        occupied.Clear();
        (queries, depth) = (0, 0);
    }
}

/// <summary>Applies conservative vanilla quality caps after Valheim builds its effective settings.</summary>
internal static class NativeGraphics
{
    /// <summary>
    /// Bound once to the private apply method so Refresh can re-run it whenever settings change.
    /// </summary>
    static readonly Action<GraphicsSettingsManager> Apply = AccessTools.MethodDelegate<Action<GraphicsSettingsManager>>(
        AccessTools.Method(typeof(GraphicsSettingsManager), "ApplyGraphicsSettingsToCurrentSession"));
    internal static bool Compatible = true;

    internal static void Install(BetterTweaks.Patching.PatchRegistry patches) =>
        patches.AddTranspiler(typeof(GraphicsSettingsManager), "ApplyGraphicsSettingsToCurrentSession", typeof(NativeGraphics), nameof(SessionSettings));

    /// <summary>
    /// Inserts a call to Adjust directly after the call that builds the current settings. Adjust
    /// consumes that returned state from the stack and pushes its result in its place.
    /// </summary>
    static IEnumerable<CodeInstruction> SessionSettings(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo getter = typeof(GraphicsSettingsManager).GetMethod(nameof(GraphicsSettingsManager.GetCurrentSettingsWithCurrentPresetApplied),
            [typeof(bool), typeof(GraphicsSettingsPreset).MakeByRefType(), typeof(bool)])!;
        int sites = 0;
        foreach (CodeInstruction code in instructions)
        {
            yield return code;
            if ((code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt) && Equals(code.operand, getter))
            {
                sites++;
                yield return new CodeInstruction(OpCodes.Call, typeof(NativeGraphics).GetMethod(nameof(Adjust),
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));
            }
        }
        // Exactly one call site is accepted. Zero or several throw, which aborts the patch instead
        // of changing an unrecognised method body.
        if (sites != 1) throw new InvalidOperationException("Unsupported native graphics settings assignment: " + sites);
    }

    /// <summary>
    /// Values are only ever lowered. Vegetation is capped at quality index 2 and SSAO at 1, so
    /// vegetation 4 becomes 2 while 1 stays 1. Distant shadows and tessellation are switched off.
    /// </summary>
    internal static GraphicsSettingsState Adjust(GraphicsSettingsState state)
    {
        if (!Compatible || !OptimizationFeatures.Client) return state;
        if (OptimizationFeatures.On("Reduce Vegetation Density")) state.m_vegetation = (ClutterSystem.Quality)Math.Min((int)state.m_vegetation, 2);
        if (OptimizationFeatures.On("Use Low SSAO")) state.m_ssao = Math.Min(state.m_ssao, 1);
        if (OptimizationFeatures.On("Reduce Distant Shadows")) state.m_distantShadows = false;
        if (OptimizationFeatures.On("Disable Tessellation")) state.m_tesselation = false;
        return state;
    }

    /// <summary>
    /// Does nothing until a manager instance exists.
    /// </summary>
    internal static void Refresh()
    {
        GraphicsSettingsManager manager = GraphicsSettingsManager.Instance;
        if (manager) Apply(manager);
    }
}

/// <summary>Adjusts only known particle pools; gameplay particles and missing refs are intentionally untouched.</summary>
internal static class CosmeticParticles
{
    /// <summary>
    /// Stores the original and applied multipliers for each system, so Close can tell whether other
    /// code has changed the value since.
    /// </summary>
    sealed class Rates { internal float time, distance, appliedTime, appliedDistance; }
    sealed class ShadowDistance { internal float original, applied; }
    static readonly Dictionary<ParticleSystem, Rates> particles = [];
    static readonly Dictionary<LightLod, ShadowDistance> lights = [];
    /// <summary>
    /// Reused buffers for Tick, because a dictionary cannot be modified while it is being
    /// enumerated.
    /// </summary>
    static readonly List<ParticleSystem> deadParticles = [];
    static readonly List<LightLod> deadLights = [];
    static float nextCleanup;
    internal static bool FireCompatible = true, LightsCompatible = true, WeatherCompatible = true;

    internal static void Install(BetterTweaks.Patching.PatchRegistry patches)
    {
        patches.Add(typeof(Fireplace), nameof(Fireplace.Awake), [], typeof(CosmeticParticles), null, nameof(FireplaceCreated), null);
        patches.Add(typeof(EnvMan), nameof(EnvMan.SetParticleArrayEnabled), [typeof(GameObject[]), typeof(bool)], typeof(CosmeticParticles), null, nameof(WeatherChanged), null);
    }

    static bool Enabled(string key) => OptimizationFeatures.Client && OptimizationFeatures.On(key);
    static void WeatherChanged(GameObject[]? psystems)
    {
        if (!WeatherCompatible || !Enabled("Reduce Weather Particles") || psystems is null) return;
        // Every system in the array that is passed in is registered, whichever way the array is
        // being toggled.
        foreach (GameObject system in psystems) Add(system, true);
    }

    static void FireplaceCreated(Fireplace __instance)
    {
        if (!OptimizationFeatures.Client) return;
        if (FireCompatible && Enabled("Reduce Fire Particles"))
        {
            // All three fire variants are scaled. Add ignores missing objects and systems that are
            // already tracked.
            Add(__instance.m_enabledObject, false);
            Add(__instance.m_enabledObjectLow, false);
            Add(__instance.m_enabledObjectHigh, false);
        }
        if (!LightsCompatible || !Enabled("Optimize Decorative Lights")) return;
        foreach (LightLod lod in __instance.GetComponentsInChildren<LightLod>(true))
        {
            // Only lights with a shadow LOD that are not yet tracked are changed, so the first
            // recorded original distance is kept.
            if (!lod.m_shadowLod || lights.ContainsKey(lod)) continue;
            float distance = Plugin.Settings.Get<float>("Optimization", "Decorative Light Shadow Distance");
            // Shadow distance only ever shrinks: with an original of 40 and a setting of 20 it
            // becomes 20, while an original of 15 stays 15.
            ShadowDistance entry = new() { original = lod.m_shadowDistance, applied = Mathf.Min(lod.m_shadowDistance, distance) };
            lights.Add(lod, entry);
            lod.m_shadowDistance = entry.applied;
        }
    }

    static void Add(GameObject? root, bool weather)
    {
        if (!root) return;
        foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Skips systems that are already tracked, anything under a Smoke component, and
            // systems that use collision, triggers, sub-emitters or lights. Their emission rates
            // are left alone.
            if (particles.ContainsKey(system) || system.GetComponentInParent<Smoke>(true) || system.collision.enabled ||
                system.trigger.enabled || system.subEmitters.enabled || system.lights.enabled) continue;
            ParticleSystem.EmissionModule emission = system.emission;
            Rates rates = new() { time = emission.rateOverTimeMultiplier, distance = emission.rateOverDistanceMultiplier };
            float density = Plugin.Settings.Get<float>("Optimization", weather ? "Weather Particle Density" : "Fire Particle Density");
            // Density multiplies both rates. For example, a rate of 30 with density 0.5 becomes
            // 15, and the original 30 is stored beside it.
            rates.appliedTime = rates.time * density;
            rates.appliedDistance = rates.distance * density;
            emission.rateOverTimeMultiplier = rates.appliedTime;
            emission.rateOverDistanceMultiplier = rates.appliedDistance;
            particles.Add(system, rates);
        }
    }

    internal static void Refresh()
    {
        // Everything is restored first, so new densities apply to the original rates rather than
        // compounding on values that were already scaled.
        Close();
        if (!OptimizationFeatures.Client) return;
        // Scans existing fireplaces, including inactive ones, because the Awake hook only catches
        // fireplaces created later.
        if ((FireCompatible && Enabled("Reduce Fire Particles")) || (LightsCompatible && Enabled("Optimize Decorative Lights")))
            foreach (Fireplace fireplace in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                FireplaceCreated(fireplace);
        if (WeatherCompatible && Enabled("Reduce Weather Particles") && EnvMan.instance)
            foreach (EnvSetup environment in EnvMan.instance.m_environments) WeatherChanged(environment.m_psystems);
    }

    internal static void Tick()
    {
        // Runs at most once every 5 unscaled seconds and only while something is tracked.
        // Destroyed objects are dropped so the maps do not keep growing.
        if (particles.Count + lights.Count == 0 || Time.unscaledTime < nextCleanup) return;
        nextCleanup = Time.unscaledTime + 5f;
        foreach (var pair in particles) if (!pair.Key) deadParticles.Add(pair.Key);
        foreach (var dead in deadParticles) particles.Remove(dead);
        deadParticles.Clear();
        foreach (var pair in lights) if (!pair.Key) deadLights.Add(pair.Key);
        foreach (var dead in deadLights) lights.Remove(dead);
        deadLights.Clear();
    }

    internal static void Close()
    {
        foreach (var pair in particles)
        {
            if (!pair.Key) continue;
            ParticleSystem.EmissionModule emission = pair.Key.emission;
            Rates rates = pair.Value;
            // A value is restored only if it still equals what was applied, so a rate that other
            // code has changed since is kept.
            if (emission.rateOverTimeMultiplier.Equals(rates.appliedTime)) emission.rateOverTimeMultiplier = rates.time;
            if (emission.rateOverDistanceMultiplier.Equals(rates.appliedDistance)) emission.rateOverDistanceMultiplier = rates.distance;
        }
        particles.Clear();
        foreach (var pair in lights)
            if (pair.Key && pair.Key.m_shadowDistance.Equals(pair.Value.applied)) pair.Key.m_shadowDistance = pair.Value.original;
        lights.Clear();
    }
}
