/*
 * Adds spear thrust behavior for players. Player attacks go to SpearThrusts.Prepare when they
 * start, and animation triggers start or clear a per-player throw state. Each visual update
 * attaches and drives a SpearGrip on compatible right-hand items and turns it off while a throw
 * plays. On the owning instance, SpearAnimationSpeed is attached once a compatible sword_secondary
 * attack is held.
 */
using System.Reflection.Emit;
using BetterTweaks.Combat.Configuration;
using BetterTweaks.Combat.Melee;
using HarmonyLib;
using UnityEngine;

namespace BetterTweaks.Combat.Patches;

[HarmonyPatch]
internal static class SpearThrustPatches
{
    static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
    static readonly AccessTools.FieldRef<VisEquipment, int> RightHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");

    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    [HarmonyPrefix]
    static void Thrust(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
    {
        if (character is Player) SpearThrusts.Prepare(__instance, weapon);
    }

    [HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
    [HarmonyPostfix]
    static void Trigger(ZSyncAnimation __instance, string name)
    {
        var player = __instance.GetComponentInParent<Player>();
        if (!player) return;
        // A spear_throw trigger starts the throw timer. The other two triggers only clear an
        // existing state and never create one.
        if (name == "spear_throw") SpearThrusts.Throws.GetOrCreateValue(player).Start(Time.time);
        else if (name == "sword_secondary" || name == "spear_poke")
            if (SpearThrusts.Throws.TryGetValue(player, out var state)) state.Clear();
    }

    [HarmonyPatch(typeof(VisEquipment), "CustomUpdate")]
    [HarmonyPostfix]
    static void Grip(VisEquipment __instance)
    {
        var player = __instance.GetComponent<Player>();
        var rightItem = RightInstance(__instance);
        if (!player || !rightItem) return;
        var grip = rightItem.GetComponent<SpearGrip>();
        if (!grip)
        {
            // A grip is added only while the option is on and the prefab for the equipped hash is
            // found. After that it keeps getting Apply, with false when the option is off.
            if (!CombatConfig.SpearThrusts.Value || !ObjectDB.instance) return;
            var prefab = ObjectDB.instance.GetItemPrefab(RightHash(__instance))?.GetComponent<ItemDrop>();
            if (!prefab || !SpearThrusts.Compatible(prefab.m_itemData?.m_shared)) return;
            grip = rightItem.AddComponent<SpearGrip>();
            // Initialize receives whether the item's shared name is $item_spear_wolffang.
            grip.Initialize(prefab.m_itemData.m_shared.m_name == "$item_spear_wolffang");
        }
        var throwing = SpearThrusts.Throws.TryGetValue(player, out var state) &&
                       state.IsThrowing(Time.time, player.InAttack());
        grip.Apply(CombatConfig.SpearThrusts.Value && !throwing);
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate))]
    [HarmonyPostfix]
    static void Speed(CharacterAnimEvent __instance)
    {
        if (MeleeAccess.EventOwner(__instance) is not Player player) return;
        var view = player.GetComponent<ZNetView>();
        // Only the owning instance updates the animator speed.
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        var attack = MeleeAccess.Current(player);
        var held = CombatConfig.SpearThrusts.Value && player.InAttack() &&
            attack?.m_attackAnimation == "sword_secondary" &&
            SpearThrusts.Compatible(attack.GetWeapon()?.m_shared);
        var speed = __instance.GetComponent<SpearAnimationSpeed>();
        // No component is created before a hold, and an existing one keeps receiving updates with
        // held false.
        if (!speed && !held) return;
        if (!speed) speed = __instance.gameObject.AddComponent<SpearAnimationSpeed>();
        speed.UpdateSpeed(MeleeAccess.Animator(player), held);
    }
}
