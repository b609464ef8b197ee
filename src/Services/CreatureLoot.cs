/*
 * Makes creature ragdolls drop their loot at once when Instant Loot Drops is on, and limits
 * SpawnLoot to one run per ragdoll ZDO. Postfixes on Ragdoll.Start and FixedUpdate call SpawnLoot
 * on the owner while the ZDO still has a positive drops count. A prefix on SpawnLoot lets the
 * original run only for an owned ragdoll that is not marked spawned and not already mid-spawn. A
 * finalizer marks the ZDO spawned and zeroes its drops once the original has run without an
 * exception.
 */
using System;
using System.Collections.Generic;
using BetterTweaks.Patching;
using HarmonyLib;
using UnityEngine;

namespace BetterTweaks.Services;

internal static class CreatureLoot
{
    /// <summary>
    /// ZDOs whose SpawnLoot is in progress, so a reentrant call for the same ZDO is skipped.
    /// </summary>
    private static readonly HashSet<ZDO> spawningLoot = new();

    internal static void Install(PatchRegistry p)
    {
        p.Add(
            typeof(Ragdoll),
            "Start",
            Type.EmptyTypes,
            typeof(CreatureLoot),
            postfix: nameof(EarlyLoot));

        p.Add(
            typeof(Ragdoll),
            "FixedUpdate",
            Type.EmptyTypes,
            typeof(CreatureLoot),
            postfix: nameof(EarlyLoot));

        p.Add(
            typeof(Ragdoll),
            "SpawnLoot",
            [typeof(Vector3)],
            typeof(CreatureLoot),
            nameof(BeginLoot),
            finalizer: nameof(EndLoot));
    }

    private static void EarlyLoot(
        Ragdoll __instance)
    {
        if (!Plugin.Settings.On("Enemies",
                "Instant Loot Drops"))
            return;

        ZNetView nview =
            __instance.GetComponent<ZNetView>();

        if (nview == null
            || !nview.IsValid()
            || !nview.IsOwner())
            return;

        // A drops count of zero or less means nothing is pending.
        if (nview.GetZDO()
                .GetInt(ZDOVars.s_drops, 0) <= 0)
            return;

        Fields.Call(
            __instance,
            "SpawnLoot",
            [typeof(Vector3)],
            [__instance.transform.position]);
    }

    /// <summary>
    /// Returning false skips the original SpawnLoot. __state carries the ZDO to the finalizer only
    /// when this call added it to spawningLoot.
    /// </summary>
    private static bool BeginLoot(
        Ragdoll __instance,
        out ZDO __state)
    {
        __state = null;

        ZNetView nview =
            __instance
                .GetComponent<ZNetView>();

        if (nview == null
            || !nview.IsValid()
            || !nview.IsOwner())
            return false;

        ZDO zdo = nview.GetZDO();

        if (zdo.GetBool(
                "lorrira.bettertweaks.loot.spawned.v1",
                false))
            return false;

        if (zdo
                .GetInt(
                    ZDOVars.s_drops,
                    0) <= 0)
            return false;

        if (!spawningLoot.Add(zdo))
            return false;

        __state = zdo;
        return true;
    }

    /// <summary>
    /// The finalizer removes the in-progress entry whenever __state is set, and returning
    /// __exception passes any error on unchanged.
    /// </summary>
    private static Exception EndLoot(
        ZDO __state,
        bool __runOriginal,
        Exception __exception)
    {
        if (__state is not null)
            spawningLoot.Remove(__state);

        if (__state is not null
            && __runOriginal
            && __exception is null)
        {
            __state.Set(
                "lorrira.bettertweaks.loot.spawned.v1",
                true);

            __state.Set(
                ZDOVars.s_drops,
                0,
                false);
        }

        return __exception;
    }
}
