/*
 * Adds equipment behaviours for the local player by hooking the game's equip, unequip,
 * equipment-update and hand-hiding methods. Weapon toggles made mid-attack are queued, a
 * one-handed weapon pulls in the best shield and drops it again on unequip, and hand items hidden
 * while swimming are either kept or re-equipped on land. The hooks share per-thread depth counters
 * and an updating marker, so equips made by this class, by hiding, or inside another equip are
 * told apart from the player's own. Tick must run regularly to drain the queue and restore
 * swimming hands, and Close resets the shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BetterTweaks.Patching;
using UnityEngine;

namespace BetterTweaks.Services
{
    internal static class EquipmentRules
    {
        /// <summary>
        /// One queued toggle: the item and whether it should end up equipped.
        /// </summary>
        private sealed class Pending
        {
            internal ItemDrop.ItemData Item;
            internal bool Equip;
        }

        /// <summary>
        /// Hand items recorded when UpdateEquipment hid them for swimming, restored later by Tick.
        /// </summary>
        private sealed class Hands
        {
            internal ItemDrop.ItemData Left;
            internal ItemDrop.ItemData Right;
        }

        /// <summary>
        /// Per-player toggle queues, capped at 32 entries in Queue and drained one entry per Tick.
        /// </summary>
        private static readonly Dictionary<Player, List<Pending>> queued = new Dictionary<Player, List<Pending>>();
        private static readonly Dictionary<Player, Hands> swimming = new Dictionary<Player, Hands>();
        /// <summary>
        /// Humanoid currently inside UpdateEquipment on this thread; hides and equips made there
        /// are the game's automatic swimming handling, not player actions.
        /// </summary>
        [ThreadStatic] private static Humanoid updating;
        /// <summary>
        /// Depth counters: automating covers equips made by this class, hiding covers
        /// HideHandItems, and equipping covers EquipItem. Nonzero values make the hooks ignore
        /// nested calls.
        /// </summary>
        [ThreadStatic] private static int automating;
        [ThreadStatic] private static int hiding;
        [ThreadStatic] private static int equipping;

        private static bool Enabled(string key)
        {
            return Plugin.Settings.Get<bool>("Player", key);
        }

        internal static void Install(PatchRegistry p)
        {
            // Each registration names the target method, its parameter types and the hook methods
            // on this class; null leaves that slot empty.
            p.Add(typeof(Player), "ToggleEquipped", new[] { typeof(ItemDrop.ItemData) }, typeof(EquipmentRules), "Queue", null, null);
            p.Add(typeof(Humanoid), "EquipItem", new[] { typeof(ItemDrop.ItemData), typeof(bool) }, typeof(EquipmentRules), "Equipping", "Equipped", "EndEquip");
            p.Add(typeof(Humanoid), "UnequipItem", new[] { typeof(ItemDrop.ItemData), typeof(bool) }, typeof(EquipmentRules), null, "Unequipped", null);
            p.Add(typeof(Humanoid), "UpdateEquipment", new[] { typeof(float) }, typeof(EquipmentRules), "UpdateEquipment", null, "EndUpdate");
            p.Add(typeof(Humanoid), "HideHandItems", new[] { typeof(bool), typeof(bool) }, typeof(EquipmentRules), "Hide", "Hidden", "EndHide");
            p.Add(typeof(Humanoid), "ShowHandItems", new[] { typeof(bool), typeof(bool) }, typeof(EquipmentRules), "Show", null, null);
        }

        private static bool Queue(Player __instance, ItemDrop.ItemData __0, ref bool __result)
        {
            // Falls through to the original toggle unless queueing applies: the setting is on,
            // this is the local player mid-attack, and the item is equipable and in the inventory.
            if (!Enabled("queueWeaponChanges") || !__instance.InAttack() || __instance != Player.m_localPlayer || __0 == null || !__0.IsEquipable() || !__instance.GetInventory().ContainsItem(__0)) return true;
            List<Pending> list;
            if (!queued.TryGetValue(__instance, out list)) queued.Add(__instance, list = new List<Pending>());
            Pending current = list.FirstOrDefault((Pending p) => p.Item == __0);
            // The desired state flips the already queued state, or the live state if nothing is
            // queued. Example: toggling an unequipped sword twice first queues equip=true, then
            // computes false, removes that entry and adds nothing, since false matches the live
            // state.
            bool equip = !(current != null ? current.Equip : __instance.IsItemEquiped(__0));
            if (current != null) list.Remove(current);
            if (equip != __instance.IsItemEquiped(__0) && list.Count < 32) list.Add(new Pending { Item = __0, Equip = equip });
            // Skips the original and reports success, so callers treat the toggle as handled.
            __result = true;
            return false;
        }

        private static void Equipped(Humanoid __instance, ItemDrop.ItemData __0, bool __result)
        {
            if (!__result || !(__instance is Player player) || player != Player.m_localPlayer || automating > 0 || hiding > 0 || __0 == null) return;
            // An equip outside UpdateEquipment is a player choice, so any remembered swimming
            // hands are dropped.
            if (updating != player) swimming.Remove(player);
            if (!Enabled("autoEquipShield") || __0.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) return;
            var left = Fields.Get<ItemDrop.ItemData>(player, "m_leftItem");
            if (left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return;
            // Picks the shield with the highest base block power; durability only rules a shield
            // out when that shield uses durability.
            ItemDrop.ItemData best = player.GetInventory().GetAllItems()
                .Where((ItemDrop.ItemData i) => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && (!i.m_shared.m_useDurability || i.m_durability > 0f))
                .OrderByDescending((ItemDrop.ItemData i) => i.GetBaseBlockPower()).FirstOrDefault();
            if (best == null) return;
            // Raising automating makes the nested EquipItem's own Equipped call return early
            // instead of recursing.
            automating++;
            try { player.EquipItem(best, false); }
            finally { automating--; }
        }

        /// <summary>
        /// Each counter hook saves the previous depth and restores it in the finalizer, so an
        /// exception cannot leave the counter raised; returning the exception passes it on
        /// unchanged.
        /// </summary>
        private static void Equipping(out int __state) { __state = equipping; equipping++; }
        private static Exception EndEquip(int __state, Exception __exception) { equipping = __state; return __exception; }

        private static void Unequipped(Humanoid __instance, ItemDrop.ItemData __0)
        {
            // If the weapon is still equipped, the unequip did not take effect, so the shield
            // stays. A weapon swapped out inside EquipItem keeps the shield too.
            if (!(__instance is Player player) || player != Player.m_localPlayer || automating > 0 || hiding > 0 || equipping > 0 || !Enabled("autoUnequipShield") || __0 == null || __0.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon || player.IsItemEquiped(__0)) return;
            var left = Fields.Get<ItemDrop.ItemData>(player, "m_leftItem");
            // Only a shield in the left hand is removed.
            if (left == null || left.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return;
            automating++;
            try { player.UnequipItem(left, false); }
            finally { automating--; }
        }

        /// <summary>
        /// Saves the outer marker in __state so that EndUpdate can restore it after nested updates.
        /// </summary>
        private static void UpdateEquipment(Humanoid __instance, out Humanoid __state)
        {
            __state = updating;
            updating = __instance;
        }

        private static Exception EndUpdate(Humanoid __state, Exception __exception)
        {
            updating = __state;
            return __exception;
        }

        private static bool Hide(Humanoid __instance, ref bool __result, out int __state)
        {
            __state = hiding;
            // hiding is raised before any early return because EndHide restores it in every case.
            hiding++;
            if (!(__instance is Player player) || player != Player.m_localPlayer) return true;
            // A hide outside UpdateEquipment is deliberate, which makes any remembered swimming
            // hands stale.
            if (updating != player) { swimming.Remove(player); return true; }
            if (!player.IsSwimming() || player.IsOnGround()) return true;
            // Refuses the hide while swimming off the ground and reports false, so Hidden records
            // nothing.
            if (Enabled("dontUnequipItemsWhenSwimming")) { __result = false; return false; }
            return true;
        }

        private static void Hidden(Humanoid __instance, bool __result)
        {
            if (!__result || !(__instance is Player player) || player != Player.m_localPlayer || updating != player || !Enabled("reequipItemsAfterSwimming") || !player.IsSwimming()) return;
            // Reads the game's hidden-hand fields right after the hide filled them.
            swimming[player] = new Hands { Left = Fields.Get<ItemDrop.ItemData>(player, "m_hiddenLeftItem"), Right = Fields.Get<ItemDrop.ItemData>(player, "m_hiddenRightItem") };
        }

        private static Exception EndHide(int __state, Exception __exception)
        {
            hiding = __state;
            return __exception;
        }

        private static void Show(Humanoid __instance)
        {
            // A show that Restore did not make means the hands came back some other way, so the
            // record is dropped.
            if (__instance is Player player && automating == 0) swimming.Remove(player);
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // Drops entries for players that are gone, dead or no longer local.
            foreach (Player old in queued.Keys.Where((Player p) => p == null || p != player || p.IsDead()).ToArray()) queued.Remove(old);
            foreach (Player old in swimming.Keys.Where((Player p) => p == null || p != player || p.IsDead()).ToArray()) swimming.Remove(old);
            if (player == null || player.IsDead()) return;
            if (!Enabled("queueWeaponChanges")) queued.Clear();
            if (!Enabled("reequipItemsAfterSwimming")) swimming.Clear();
            // Waits until no attack, dodge, stagger, knockback, minor action or teleport is under
            // way.
            if (player.InAttack() || player.InDodge() || player.IsStaggering() || player.IsKnockedBack() || player.InMinorAction() || player.IsTeleporting()) return;
            List<Pending> pending;
            if (queued.TryGetValue(player, out pending) && pending.Count > 0)
            {
                // Runs one queued toggle per Tick, oldest first; the reflective ToggleEquipped
                // call passes through Queue because the player is no longer attacking.
                Pending work = pending[0];
                pending.RemoveAt(0);
                if (player.GetInventory().ContainsItem(work.Item) && player.IsItemEquiped(work.Item) != work.Equip)
                    Fields.Call(player, "ToggleEquipped", new[] { typeof(ItemDrop.ItemData) }, new object[] { work.Item });
            }
            Hands hands;
            // Restores only once the player is out of water and on the ground.
            if (player.IsSwimming() || !player.IsOnGround() || !swimming.TryGetValue(player, out hands)) return;
            swimming.Remove(player);
            automating++;
            // automating stops Equipped from adding a shield or clearing state, and stops Show
            // from dropping the record.
            try { Restore(player, hands.Right, "m_hiddenRightItem"); Restore(player, hands.Left, "m_hiddenLeftItem"); }
            finally { automating--; }
        }

        private static void Restore(Player player, ItemDrop.ItemData item, string field)
        {
            // Skips the item if the hidden slot changed since it was recorded or the item has left
            // the inventory.
            if (item == null || Fields.Get<ItemDrop.ItemData>(player, field) != item || !player.GetInventory().ContainsItem(item)) return;
            // Clears the hidden slot after a successful equip so that it no longer holds the item.
            if (player.EquipItem(item, true)) Fields.Set(player, field, null);
        }

        internal static void Close()
        {
            queued.Clear();
            swimming.Clear();
            updating = null;
            // Resets the shared queues and this thread's marker and counters.
            automating = hiding = 0;
        }
    }
}
