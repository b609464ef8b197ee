/*
 * Patches player and attack methods to apply the Magic settings: an equipped Demister adds eitr
 * capacity and scales eitr regeneration, and the frost staff fires with a configured projectile
 * spread. The regeneration and spread changes are made in a prefix that saves the original value
 * in Harmony's __state and are undone in a finalizer, which restores the field even when the
 * patched method throws. MagicSettings reads each value from Plugin.Settings on every access, so
 * changes apply on the next call, and it also supplies the skeleton equipment loadouts.
 */
using BetterTweaks.Patching;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace BetterTweaks.Services
{
    internal static class MagicFeatures
    {
        internal static void Install(PatchRegistry patches)
        {
            patches.Add(typeof(Player), nameof(Player.GetTotalFoodValue),
                new[] { typeof(float).MakeByRefType(), typeof(float).MakeByRefType(), typeof(float).MakeByRefType() },
                typeof(MagicFeatures), null, nameof(EitrCapacity));
            // The prefix and finalizer wrap UpdateStats so the boosted regeneration exists only
            // while that call runs.
            patches.Add(typeof(Player), nameof(Player.UpdateStats), new[] { typeof(float) },
                typeof(MagicFeatures), nameof(EitrRegen), null, nameof(EndRegen));
            patches.Add(typeof(Attack), nameof(Attack.FireProjectileBurst), Type.EmptyTypes,
                typeof(MagicFeatures), nameof(Accuracy), null, nameof(EndAccuracy));
            SummonFeatures.Install(patches);
        }

        /// <summary>
        /// True when a Demister is equipped in the utility slot or in one of
        /// EquipmentSlots.VisibleExtras and is still in the player's inventory; a null utility item
        /// is handled by the null-conditional check.
        /// </summary>
        private static bool WisplightEquipped(Player player)
        {
            ItemDrop.ItemData utility = Fields.Get<ItemDrop.ItemData>(player, "m_utilityItem");
            return EquipmentSlots.VisibleExtras(player).Concat(new[] { utility }).Any(item =>
                item?.m_dropPrefab != null && item.m_dropPrefab.name == "Demister" && item.m_equipped &&
                player.GetInventory().ContainsItem(item));
        }

        /// <summary>
        /// Postfix that adds the configured flat amount to the third by-ref result of
        /// GetTotalFoodValue.
        /// </summary>
        private static void EitrCapacity(Player __instance, ref float __2)
        {
            if (WisplightEquipped(__instance)) __2 += MagicSettings.WisplightEitr;
        }

        /// <summary>
        /// Saves the original rate in __state before any change. Example: a rate of 2 and a factor
        /// of 1.5 from Percent give 3 during the call.
        /// </summary>
        private static void EitrRegen(Player __instance, out float __state)
        {
            __state = Fields.Get<float>(__instance, "m_eiterRegen");
            if (WisplightEquipped(__instance)) Fields.Set(__instance, "m_eiterRegen",
                __state * MagicSettings.WisplightRegen);
        }

        /// <summary>
        /// Restores the saved rate and returns __exception unchanged, so any error from UpdateStats
        /// is still thrown.
        /// </summary>
        private static Exception EndRegen(Player __instance, float __state, Exception __exception)
        {
            Fields.Set(__instance, "m_eiterRegen", __state);
            return __exception;
        }

        /// <summary>
        /// A null __state tells the finalizer that nothing was changed, which is the case for every
        /// weapon except the frost staff.
        /// </summary>
        private static void Accuracy(Attack __instance, out float? __state)
        {
            __state = null;
            if (Fields.Get<ItemDrop.ItemData>(__instance, "m_weapon")?.m_shared.m_name !=
                "$item_stafficeshards") return;
            __state = __instance.m_projectileAccuracy;
            __instance.m_projectileAccuracy = MagicSettings.Spread;
        }

        private static Exception EndAccuracy(Attack __instance, float? __state, Exception __exception)
        {
            if (__state.HasValue) __instance.m_projectileAccuracy = __state.Value;
            return __exception;
        }
    }

    internal static class MagicSettings
    {
        private static T Get<T>(string section, string key)
        {
            return Plugin.Settings.Get<T>("Magic." + section, key);
        }

        internal static float WisplightEitr { get { return Get<float>("Wisplight", "Base Eitr When Equipped"); } }
        internal static float WisplightRegen { get { return Plugin.Settings.Percent("Magic.Wisplight", "Eitr Regeneration When Equipped"); } }
        internal static float Spread { get { return Get<float>("Staff of Frost", "Projectile Spread"); } }
        internal static bool Unsummoning { get { return Get<bool>("Dead Raiser", "Unsummoning"); } }
        internal static float UnsummonEitr { get { return Get<float>("Dead Raiser", "Unsummon Eitr Cost"); } }
        internal static float HealthPercent { get { return Get<float>("Dead Raiser", "Unsummon Health Return (%)"); } }
        internal static float ArcherChance { get { return Get<float>("Dead Raiser", "Archer Spawn Chance"); } }
        internal static float WalkSpeed { get { return Get<float>("Dead Raiser", "Skeleton Walk Speed"); } }
        internal static float RunSpeed { get { return Get<float>("Dead Raiser", "Skeleton Run Speed"); } }
        internal static float SummonDamage
        { get { return Plugin.Settings.Percent("Magic.Dead Raiser", "Skeleton Damage Multiplier"); } }

        /// <summary>
        /// Quality is clamped to 1..4. Example: quality 7 gives q = 3 and the key "Melee Equipment
        /// Quality 4". The setting must split into exactly seven comma-separated entries or the
        /// default loadout at index q is returned; blank entries become null and the rest are
        /// trimmed.
        /// </summary>
        internal static string[] Loadout(bool ranged, int quality)
        {
            int q = Mathf.Clamp(quality, 1, 4) - 1;
            string[] values = Get<string>("Dead Raiser", (ranged ? "Archer" : "Melee") + " Equipment Quality " +
                (q + 1)).Split(',');
            if (values.Length != 7) return (ranged ? SummonFeatures.ranged : SummonFeatures.melee)[q];
            for (int index = 0; index < values.Length; index++)
                values[index] = string.IsNullOrWhiteSpace(values[index]) ? null : values[index].Trim();
            return values;
        }
    }
}
