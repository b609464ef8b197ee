/*
 * Adjusts world environment behaviour through patches. With Clearer Weather on, the environment
 * list returned for a biome sector is reweighted. With Clear Mist After Queen on and the queen
 * defeated, mist emitters and particle mist are emptied and their updates skipped, except on a
 * dedicated server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BetterTweaks.Configuration;
using BetterTweaks.Patching;

namespace BetterTweaks.Services;

internal static class WorldFeatures
{
    /// <summary>
    /// MemberwiseClone is reached by reflection so reweighted entries are shallow copies and the
    /// original EnvEntry objects keep their weights.
    /// </summary>
    static readonly MethodInfo Clone=typeof(object).GetMethod("MemberwiseClone",BindingFlags.Instance|BindingFlags.NonPublic);
    static Settings S=>Plugin.Settings;
    internal static void Install(PatchRegistry p)
    {
        p.Add(typeof(EnvMan),"GetAvailableEnvironments",new[]{typeof(BiomeSector)},typeof(WorldFeatures),null,nameof(Weather));
        p.Add(typeof(MistEmitter),"Update",Type.EmptyTypes,typeof(WorldFeatures),nameof(Emitter),null);
        p.Add(typeof(ParticleMist),"Update",Type.EmptyTypes,typeof(WorldFeatures),nameof(Mist),null);
    }

    static void Weather(BiomeSector __0,ref List<EnvEntry> __result)
    {
        if(!S.On("World","Clearer Weather")||__result==null) return;
        // A sector's active alternative may add/block or force an environment.
        // Rebalancing the copied biome list would discard that authored result.
        if(__0.AltBiomes.Any(b=>!string.IsNullOrEmpty(b.m_forceEnvironment)||b.m_addEnvironments.Count!=0||b.m_blockEnvironments.Count!=0)) return;
        // Entries without an override keep their object; e.g. in Meadows a Clear entry becomes a
        // copy with weight 4.5.
        __result=__result.Select(e=>
        {float w=Weight(__0.Biome,e.m_environment); if(w<0) return e; var copy=(EnvEntry)Clone.Invoke(e,null); copy.m_weight=w; return copy;}).ToList();
    }

    /// <summary>
    /// Returns -1 for any biome and name pair without an override, which tells Weather to keep the
    /// original entry.
    /// </summary>
    static float Weight(Heightmap.Biome biome,string name)
    {
        switch(biome)
        {
            case Heightmap.Biome.Meadows:
                if(name=="Clear") return 4.5f;
                if(name=="Misty") return 0.1f;
                if(name=="Rain"||name=="ThunderStorm") return 0.15f;
                if(name=="LightRain") return 0.175f;
                break;
            case Heightmap.Biome.BlackForest:
                if(name=="DeepForest Mist") return 3f;
                break;
            case Heightmap.Biome.Mountain:
                if(name=="SnowStorm") return 0.3f;
                break;
            case Heightmap.Biome.Plains:
                if(name=="Heath clear") return 3f;
                if(name=="Misty"||name=="LightRain") return 0.1f;
                break;
            case Heightmap.Biome.Ocean:
                if(name=="Misty") return 0.025f;
                break;
            case Heightmap.Biome.Mistlands:
                if(name=="Mistlands_clear") return 2f;
                break;
            case Heightmap.Biome.AshLands:
                if(name=="Ashlands_ashrain") return 2f;
                break;
        }
        return -1f;
    }

    /// <summary>
    /// Checked on every update, so mist returns as soon as the setting is off or the global key is
    /// absent.
    /// </summary>
    static bool ClearMist => S.On("World","Clear Mist After Queen") && ZoneSystem.instance!=null
                      && ZoneSystem.instance.GetGlobalKey("defeated_queen")
                      && (ZNet.instance==null || !ZNet.instance.IsDedicated());
    static bool Emitter(MistEmitter __instance)
    {
        if(!ClearMist) return true;
        // Returning false skips the original Update after removing live particles.
        if(__instance.m_psystem!=null && __instance.m_psystem.particleCount>0) __instance.m_psystem.Clear();
        return false;
    }
    static bool Mist(ParticleMist __instance)
    {
        if(!ClearMist) return true;
        ParticleSystem ps=Fields.Get<ParticleSystem>(__instance,"m_ps");
        if(ps!=null && ps.particleCount>0) ps.Clear();
        // Also resets m_haveActiveMist on each frame the original update is skipped.
        Fields.Set(__instance,"m_haveActiveMist",false);
        return false;
    }
}
