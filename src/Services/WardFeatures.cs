/*
 * Overrides the radius of player-faction wards and their area markers with the configured setting.
 * Wards register on Awake and unregister on destroy. Refresh restores the original radii and
 * reapplies the current setting to every live ward, and Close restores them and stops tracking.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BetterTweaks.Configuration;
using BetterTweaks.I18n;
using BetterTweaks.Patching;

namespace BetterTweaks.Services;

internal static class WardFeatures
{
    static readonly HashSet<PrivateArea> wards=new();
    static readonly OwnedOverrides overrides=new();
    internal static void Install(PatchRegistry p)
    {
        p.Add(typeof(PrivateArea),"Awake",Type.EmptyTypes,typeof(WardFeatures),null,nameof(Awake));
        p.Add(typeof(PrivateArea),"OnDestroy",Type.EmptyTypes,typeof(WardFeatures),nameof(Destroyed),null);
    }

    static void Awake(PrivateArea __instance)
    {
        if(__instance.m_ownerFaction!=Character.Faction.Players) return;
        wards.Add(__instance); Apply(__instance);
    }

    static void Apply(PrivateArea ward)
    {
        float radius=Plugin.Settings.Get<float>("Building","Ward Radius (m)");
        overrides.Set(ward,nameof(PrivateArea.m_radius),()=>ward.m_radius,v=>ward.m_radius=v,radius);
        if(ward.m_areaMarker!=null) overrides.Set(ward.m_areaMarker,nameof(PrivateArea.m_radius),()=>ward.m_areaMarker.m_radius,v=>ward.m_areaMarker.m_radius=v,radius);
        Fields.Set(ward,"m_connectionUpdateTime",-1000f);
    }

    static void Destroyed(PrivateArea __instance)
    {
        // Stored originals are dropped, not restored, for a ward being destroyed.
        wards.Remove(__instance); overrides.Forget(__instance); overrides.Forget(__instance.m_areaMarker);
    }

    internal static void Refresh()
    {
        overrides.Restore();
        // Removes wards whose Unity objects were destroyed, which compare equal to null, before
        // reapplying.
        wards.RemoveWhere(w=>w==null);
        foreach(var ward in wards) Apply(ward);
    }

    internal static void Close() { overrides.Restore(); wards.Clear(); }
}
