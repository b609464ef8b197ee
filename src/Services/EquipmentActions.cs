/*
 * Lets equipping, unequipping and crossbow reloading go on while the player moves, and keeps
 * crossbows loaded across unequip and re-equip. Prefix and finalizer pairs on CheckRun and
 * UnequipItem keep per-player nesting counters, so other patches can tell when they run inside
 * those methods. Inside CheckRun, ClearActionQueue is replaced by a filter that keeps equip,
 * unequip and allowed reload actions, and InMinorActionSlowdown is relaxed for them. The loaded
 * state is stored under LoadedKey in the item's custom data and reapplied through SetWeaponLoaded
 * on equip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BetterTweaks.Patching;
using HarmonyLib;
using UnityEngine;
using static BetterTweaks.Patching.Fields;

namespace BetterTweaks.Services;

internal static class EquipmentActions
{
    /// <summary>
    /// The value "1" marks a crossbow as loaded; only that exact value counts.
    /// </summary>
    internal const string LoadedKey =
        "lorrira.bettertweaks.crossbowLoaded";

    /// <summary>
    /// Per-player nesting depth of CheckRun calls in progress; a missing entry means depth 0.
    /// </summary>
    private static readonly Dictionary<
        Player,
        int> running = new();

    /// <summary>
    /// Per-player nesting depth of crossbow UnequipItem calls, which keeps AfterReset from clearing
    /// the loaded mark during an unequip.
    /// </summary>
    private static readonly Dictionary<
        Player,
        int> unequipping = new();

    internal static void Install(
        PatchRegistry patches)
    {
        Type container =
            typeof(EquipmentActions);

        patches.Add(
            typeof(Player),
            "CheckRun",
            [typeof(Vector3), typeof(float)],
            container,
            nameof(BeginRun),
            finalizer: nameof(EndRun));

        patches.Add(
            typeof(Player),
            "ClearActionQueue",
            Type.EmptyTypes,
            container,
            nameof(ClearQueue));

        patches.Add(
            typeof(Player),
            "InMinorActionSlowdown",
            Type.EmptyTypes,
            container,
            nameof(Slowdown),
            nameof(ReloadSlowdown));

        patches.Add(
            typeof(Player),
            "SetWeaponLoaded",
            [typeof(ItemDrop.ItemData)],
            container,
            postfix: nameof(Loaded));

        patches.Add(
            typeof(Player),
            "ResetLoadedWeapon",
            Type.EmptyTypes,
            container,
            nameof(BeforeReset),
            nameof(AfterReset));

        patches.Add(
            typeof(Humanoid),
            "UnequipItem",
            [
                typeof(ItemDrop.ItemData),
                typeof(bool)
            ],
            container,
            nameof(BeginUnequip),
            finalizer: nameof(EndUnequip));

        patches.Add(
            typeof(Humanoid),
            "EquipItem",
            [
                typeof(ItemDrop.ItemData),
                typeof(bool)
            ],
            container,
            postfix: nameof(Equipped));
    }

    private static bool Keep =>
        Plugin.Settings.Tweak(
            "Keep Crossbows Loaded");

    /// <summary>
    /// Needs an attack that requires reload and either the Crossbow animation state or the name
    /// $item_graplinghook; a null item gives false.
    /// </summary>
    private static bool Crossbow(
        ItemDrop.ItemData item) =>
        item?
            .m_shared
            .m_attack is { } attack
        && attack.m_requiresReload
        && (item.m_shared.m_animationState.ToString() == "Crossbow"
            || item.m_shared
                   .m_name is "$item_graplinghook");

    private static int Depth(
        Dictionary<Player, int> scope,
        Player player) =>
        scope.TryGetValue(player, out int v) ? v : 0;

    private static void BeginRun(
        Player __instance) =>
        running[__instance] =
            Depth(running, __instance) + 1;

    /// <summary>
    /// Decrements the depth and removes the entry at depth 1 or less, so no zero entries are kept.
    /// As a finalizer it also runs when CheckRun throws, which keeps the count balanced.
    /// </summary>
    private static void EndRun(
        Player __instance)
    {
        if (Depth(running, __instance) <= 1)
            running.Remove(__instance);
        else
            running[__instance]--;
    }

    /// <summary>
    /// Outside CheckRun, or with neither feature on, the original runs. Otherwise the queue is
    /// filtered from the end so removals do not shift unvisited indexes, and the original is
    /// skipped.
    /// </summary>
    private static bool ClearQueue(
        Player __instance)
    {
        if (Depth(running, __instance) == 0)
            return true;

        bool moving =
            Plugin.Settings.On(
                "MovingEquipment",
                "Enabled");

        bool reload =
            Plugin.Settings.Tweak(
                "Crossbow Reload While Moving")
            && Crossbow(__instance
                .GetCurrentWeapon());

        if (!moving && !reload)
            return true;

        IList queue =
            Fields.Get<IList>(
                __instance,
                "m_actionQueue");

        for (int i = queue.Count - 1; i >= 0; i--)
        {
            string type =
                Fields.Get<object>(queue[i],
                    "m_type").ToString();

            // Keeps Equip and Unequip when moving equipment is on, and Reload when crossbow reload
            // is allowed. With only moving enabled, a queue of Equip, Reload, Unequip keeps Equip
            // and Unequip.
            if (!(moving
                  && (type == "Equip"
                      || type == "Unequip"))
                && !(reload && type == "Reload"))
                queue.RemoveAt(i);
        }

        return false;
    }

    /// <summary>
    /// Falls back to the original unless the feature is on, this is the local player, and it is
    /// running or its move direction's squared length exceeds 0.0001. Then an empty queue or an
    /// Equip or Unequip at its head reports no slowdown and skips the original.
    /// </summary>
    private static bool Slowdown(
        Player __instance,
        ref bool __result)
    {
        if (!Plugin.Settings.On(
                "MovingEquipment",
                "Enabled")
            || __instance !=
            Player.m_localPlayer
            || (!__instance.IsRunning()
                && Fields.Get<Vector3>(__instance,
                    "m_moveDir")
                .sqrMagnitude <= 0.0001f))
            return true;

        IList queue =
            Fields.Get<IList>(
                __instance,
                "m_actionQueue");

        if (queue.Count > 0)
        {
            string type =
                Fields.Get<object>(queue[0],
                    "m_type").ToString();

            if (type != "Equip" && type != "Unequip")
                return true;
        }

        __result = false;
        return false;
    }

    /// <summary>
    /// Postfix that clears a true slowdown only while running, with the tweak on and a crossbow
    /// Reload at the head of the queue.
    /// </summary>
    private static void ReloadSlowdown(
        Player __instance,
        ref bool __result)
    {
        if (!__result || !__instance.IsRunning())
            return;

        IList queue =
            Fields.Get<IList>(
                __instance,
                "m_actionQueue");

        if (queue.Count == 0)
            return;

        if (Fields.Get<object>(
                    queue[0],
                    "m_type")
                .ToString() == "Reload"
            && Plugin.Settings.Tweak(
                "Crossbow Reload While Moving")
            && Crossbow(Fields.Get<ItemDrop.ItemData>(
                queue[0],
                "m_item")))
            __result = false;
    }

    private static void Loaded(
        Player __instance,
        ItemDrop.ItemData __0)
    {
        if (Keep && Crossbow(__0))
            __0.m_customData[LoadedKey] = "1";
    }

    /// <summary>
    /// Captures the loaded weapon before the reset runs, so AfterReset knows which item lost its
    /// load.
    /// </summary>
    private static void BeforeReset(
        Player __instance,
        out ItemDrop.ItemData __state) =>
        __state =
            Fields.Get<ItemDrop.ItemData>(
                __instance,
                "m_weaponLoaded");

    /// <summary>
    /// Removes the mark only when the reset is not inside UnequipItem, so the mark set in
    /// BeginUnequip survives the unequip.
    /// </summary>
    private static void AfterReset(
        Player __instance,
        ItemDrop.ItemData __state)
    {
        if (__state is not null
            && Depth(unequipping,
                __instance) == 0)
            __state.m_customData.Remove(LoadedKey);
    }

    /// <summary>
    /// __state stays null for non-players, for the tweak off and for non-crossbows, so EndUnequip
    /// then does nothing. For a crossbow, the mark is set only if it is the loaded weapon, and the
    /// depth is raised either way.
    /// </summary>
    private static void BeginUnequip(
        Humanoid __instance,
        ItemDrop.ItemData __0,
        out Player __state)
    {
        __state = __instance as Player;

        if (__state == null || !Keep || !Crossbow(__0))
        {
            __state = null;
            return;
        }

        if (Fields.Get<ItemDrop.ItemData>(
                __state,
                "m_weaponLoaded")
            == __0)
            __0.m_customData[LoadedKey] = "1";

        unequipping[__state] =
            Depth(unequipping, __state) + 1;
    }

    private static void EndUnequip(
        Player __state)
    {
        if (__state == null)
            return;

        if (Depth(unequipping, __state) <= 1)
            unequipping.Remove(__state);
        else
            unequipping[__state]--;
    }

    /// <summary>
    /// Acts only on a successful equip of a crossbow marked "1". It calls SetWeaponLoaded, whose
    /// Loaded postfix writes the same mark again.
    /// </summary>
    private static void Equipped(
        Humanoid __instance,
        ItemDrop.ItemData __0,
        bool __result)
    {
        if (!__result
            || !Keep
            || __instance is not Player player
            || !Crossbow(__0)
            || !(__0.m_customData.TryGetValue(
                     LoadedKey,
                     out string value)
                 && value == "1"))
            return;

        Fields.Call(
            player,
            "SetWeaponLoaded",
            [typeof(ItemDrop.ItemData)],
            [__0]);
    }

    /// <summary>
    /// Drops all nesting counters and the player references they hold.
    /// </summary>
    internal static void Close()
    {
        running.Clear();
        unequipping.Clear();
    }
}
