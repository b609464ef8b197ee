/*
 * Applies workbench settings to crafting stations, their extensions and building pieces. Postfixes
 * register each station on Start and each extension on Awake. They apply build range, optional
 * roof check removal and attachment range through an OwnedOverrides store, which gets a getter and
 * setter for each value. OnDestroy prefixes drop objects from the sets and the store. A
 * GetExtensions postfix sets the enemy spawn radius, and a ZNetScene.Awake postfix lowers piece
 * space requirements. Refresh calls Restore and then reapplies current settings; Close calls
 * Restore and forgets tracked objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BetterTweaks.Patching;
using HarmonyLib;
using UnityEngine;

namespace BetterTweaks.Services;

internal static class CraftingStations
{
    /// <summary>
    /// Destroyed Unity objects compare equal to null, and RefreshStations purges them from both
    /// sets.
    /// </summary>
    private static readonly HashSet<CraftingStation> stations =
        [];

    private static readonly HashSet<StationExtension> extensions =
        [];

    private static readonly OwnedOverrides overrides =
        new();

    /// <summary>
    /// True only during RefreshStations(true), so the SpawnRadius postfix triggered by the forced
    /// GetExtensions call does not set the radius again.
    /// </summary>
    private static bool restoring;

    internal static void Install(
        PatchRegistry patches)
    {
        patches.Add(
            typeof(CraftingStation),
            "Start",
            Type.EmptyTypes,
            typeof(CraftingStations),
            postfix: nameof(Ready));

        patches.Add(
            typeof(StationExtension),
            "Awake",
            Type.EmptyTypes,
            typeof(CraftingStations),
            postfix: nameof(Extension));

        patches.Add(
            typeof(CraftingStation),
            "OnDestroy",
            Type.EmptyTypes,
            typeof(CraftingStations),
            nameof(Destroyed));

        patches.Add(
            typeof(StationExtension),
            "OnDestroy",
            Type.EmptyTypes,
            typeof(CraftingStations),
            nameof(ExtensionDestroyed));

        patches.Add(
            typeof(CraftingStation),
            "GetExtensions",
            Type.EmptyTypes,
            typeof(CraftingStations),
            postfix: nameof(SpawnRadius));

        patches.Add(
            typeof(ZNetScene),
            "Awake",
            Type.EmptyTypes,
            typeof(CraftingStations),
            postfix:
            nameof(CompactSpacing));
    }

    private static void Ready(
        CraftingStation __instance)
    {
        stations.Add(__instance);
        Configure(__instance);
    }

    private static void Destroyed(
        CraftingStation __instance)
    {
        stations.Remove(__instance);
        overrides.Forget(__instance);
    }

    private static void ExtensionDestroyed(
        StationExtension __instance)
    {
        extensions.Remove(__instance);
        overrides.Forget(__instance);
    }

    /// <summary>
    /// Build range is always set from the setting. The roof requirement is set to false only when
    /// disableRoofCheck is on, and is otherwise left alone.
    /// </summary>
    private static void Configure(
        CraftingStation station)
    {
        overrides.Set(
            station,
            "m_rangeBuild",
            () => station.m_rangeBuild,
            value => station.m_rangeBuild = value,
            Plugin.Settings.Get<float>(
                "Workbench",
                "workbenchRange"));

        if (Plugin.Settings.On(
                "Workbench",
                "disableRoofCheck"))
            overrides.Set(
                station,
                "m_craftRequireRoof",
                () => station.m_craftRequireRoof,
                value => station.m_craftRequireRoof = value,
                false);
    }

    private static void Extension(
        StationExtension __instance)
    {
        extensions.Add(__instance);

        overrides.Set(
            __instance,
            "m_maxStationDistance",
            () => __instance.m_maxStationDistance,
            value => __instance.m_maxStationDistance = value,
            Plugin.Settings.Get<float>(
                "Workbench",
                "workbenchAttachmentRange"));
    }

    /// <summary>
    /// A radius of 0 or less leaves the collider untouched. Only sphere and capsule colliders are
    /// handled; other shapes are ignored.
    /// </summary>
    private static void SpawnRadius(
        CraftingStation __instance)
    {
        if (restoring)
            return;

        float radius = Plugin.Settings.Get<float>(
            "Workbench",
            "workbenchEnemySpawnRange");

        if (radius <= 0)
            return;

        if (__instance.m_effectAreaCollider
            is SphereCollider sphere)
            overrides.Set(
                __instance,
                "radius",
                () => sphere.radius,
                value => sphere.radius = value,
                radius);
        else if (__instance.m_effectAreaCollider
                 is CapsuleCollider capsule)
            overrides.Set(
                __instance,
                "radius",
                () => capsule.radius,
                value => capsule.radius = value,
                radius);
    }

    /// <summary>
    /// Runs on ZNetScene.Awake and on Refresh. Only pieces needing 2 or more space are set to 1:
    /// 2.5 becomes 1, while 1.5 stays.
    /// </summary>
    private static void CompactSpacing()
    {
        if (ZNetScene.instance == null
            || !Plugin.Settings.Tweak(
                "Station Extensions Changes"))
            return;

        foreach (GameObject prefab in
                 ZNetScene.instance.m_prefabs)
        {
            Piece piece =
                prefab.GetComponent<Piece>();

            if (piece == null
                || piece.m_spaceRequirement < 2f) continue;
            overrides.Set(
                piece,
                "m_spaceRequirement",
                () => piece.m_spaceRequirement,
                value =>
                    piece.m_spaceRequirement = value,
                1f);
        }
    }

    /// <summary>
    /// Purges destroyed objects and reapplies settings unless restoring. It then sets each
    /// station's m_updateExtensionTimer to 2 and calls GetExtensions, so the SpawnRadius postfix
    /// runs for every station.
    /// </summary>
    private static void RefreshStations(bool restore)
    {
        stations.RemoveWhere(
            station => station == null);

        extensions.RemoveWhere(
            extension => extension == null);

        restoring = restore;

        // The finally block clears restoring even if a reflected call throws.
        try
        {
            if (!restore)
                foreach (StationExtension extension in
                         extensions.ToArray())
                    Extension(extension);

            foreach (CraftingStation station in
                     stations.ToArray())
            {
                if (!restore)
                    Configure(station);

                Fields.Set(
                    station,
                    "m_updateExtensionTimer",
                    2f);

                Fields.Call(
                    station,
                    "GetExtensions",
                    Type.EmptyTypes,
                    Array.Empty<object>());
            }
        }
        finally
        {
            restoring = false;
        }
    }

    /// <summary>
    /// Restore runs before reapplying, so each value is set again from the current settings.
    /// </summary>
    internal static void Refresh()
    {
        overrides.Restore();
        CompactSpacing();
        RefreshStations(false);
    }

    /// <summary>
    /// Restores first, then refreshes stations with restoring set so SpawnRadius stays inactive,
    /// then forgets all tracked objects.
    /// </summary>
    internal static void Close()
    {
        overrides.Restore();
        RefreshStations(true);
        stations.Clear();
        extensions.Clear();
    }
}
