/*
 * Lets the player's single game-side utility field stand for several utility slots, and pins
 * armor, trinket and ammo to fixed inventory cells when they are equipped or unequipped. It does
 * this through hooks around the game's equip methods. Before EquipItem or UnequipItem runs, the
 * utility field is swapped for the item that should be affected. Afterwards, Restore puts the
 * remembered primary item back. Items worn in the extra utility slots are kept in `active`, and
 * operations still in progress are kept in `scopes`. Extra merges both, and the postfixes add its
 * items to equipped checks, set counts, weight, eitr, modifiers, durability and status effects.
 */
using BetterTweaks.Patching;
using Splatform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BetterTweaks.Services
{
    // Adds extra utility equipment slots to the player's inventory and counts
    // the items worn in them as equipped everywhere.
    internal static class EquipmentSlots
    {
        /// <summary>
        /// Slot numbers as understood by InventorySlots. Helmet through Utility3 (8–15) make up the
        /// equipment range that BeginUnequip tests against EquipmentEnd. The utility slots are 12,
        /// 14 and 15, with the trinket at 13 between them.
        /// </summary>
        private const int HelmetSlot = 8;
        private const int ChestSlot = 9;
        private const int LegSlot = 10;
        private const int ShoulderSlot = 11;
        private const int Utility1 = 12;
        private const int TrinketSlot = 13;
        private const int Utility2 = 14;
        private const int Utility3 = 15;
        private const int EquipmentEnd = 16;
        private const int AmmoSlot = 28;

        /// <summary>
        /// The game's one utility field. The scoped operations temporarily write a different item
        /// into it so the original methods act on that item.
        /// </summary>
        private static readonly FieldInfo Utility = typeof(Humanoid).GetField("m_utilityItem", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Read by StatusEffects to collect what the game itself holds as equipped. Install refuses
        /// to run if any of these fields is missing.
        /// </summary>
        private static readonly FieldInfo[] Gear = new[] { "m_leftItem", "m_rightItem", "m_chestItem", "m_legItem", "m_helmetItem", "m_shoulderItem", "m_utilityItem", "m_trinketItem" }
            .Select(n => typeof(Humanoid).GetField(n, BindingFlags.Instance | BindingFlags.NonPublic)).ToArray();

        /// <summary>
        /// Items equipped through Utility2 or Utility3, which the utility field no longer holds
        /// once Restore has run. Extra filters these on every read, and Prune drops stale entries.
        /// </summary>
        private static readonly Dictionary<Player, HashSet<ItemDrop.ItemData>> active = new Dictionary<Player, HashSet<ItemDrop.ItemData>>();
        /// <summary>
        /// Open equip or unequip operations. While a substituted scope is unrestored, its Primary
        /// is out of the utility field, so Extra still counts it.
        /// </summary>
        private static readonly List<Scope> scopes = new List<Scope>();
        /// <summary>
        /// Grid cell requested for an item's queued unequip. BeginUnequip reads this cell and then
        /// removes the entry.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, (Player Player, Vector2i Position)> unequipTargets = new Dictionary<ItemDrop.ItemData, (Player, Vector2i)>();

        /// <summary>
        /// Primary is the utility field before the operation, and Restore writes it back. Displaced
        /// is the item already in the target slot, and Destination is the cell for Item. Return is
        /// Item's old cell, where Displaced is moved, or the cell an unequipped item goes to.
        /// Restored makes a second Restore call a no-op.
        /// </summary>
        private sealed class Scope { internal Player Player; internal ItemDrop.ItemData Item, Primary, Displaced; internal Vector2i Destination, Return; internal bool Substituted, Restored, ReturnToInventory; }

        /// <summary>
        /// The missing-field check throws before anything is registered. Each equip and unequip
        /// operation gets a prefix that may open a Scope and a finalizer, EndScope, that always
        /// closes it.
        /// </summary>
        internal static void Install(PatchRegistry p)
        {
            if (Utility == null || Gear.Any(f => f == null)) throw new MissingFieldException("Required Humanoid equipment fields are unavailable.");
            LanternUtility.Install(p);
            UtilityVisuals.Install(p);
            var t = typeof(EquipmentSlots);
            p.Add(typeof(Player), nameof(Player.RemoveEquipAction), new[] { typeof(ItemDrop.ItemData) }, t, null, nameof(ClearUnequipTargets));
            p.Add(typeof(Player), nameof(Player.ClearActionQueue), Type.EmptyTypes, t, null, nameof(ClearUnequipTargets));
            p.Add(typeof(Humanoid), nameof(Humanoid.EquipItem), new[] { typeof(ItemDrop.ItemData), typeof(bool) }, t, nameof(BeginEquip), nameof(Equipped), nameof(EndScope));
            p.Add(typeof(Humanoid), nameof(Humanoid.UnequipItem), new[] { typeof(ItemDrop.ItemData), typeof(bool) }, t, nameof(BeginUnequip), null, nameof(EndScope));
            p.Add(typeof(Humanoid), nameof(Humanoid.UnequipAllItems), Type.EmptyTypes, t, nameof(UnequipExtras));
            p.Add(typeof(Player), nameof(Player.UnequipDeathDropItems), Type.EmptyTypes, t, nameof(UnequipExtras));
            p.Add(typeof(Player), nameof(Player.OnInventoryChanged), Type.EmptyTypes, t, null, nameof(Prune));
            p.Add(typeof(Humanoid), nameof(Humanoid.IsItemEquiped), new[] { typeof(ItemDrop.ItemData) }, t, null, nameof(IsEquipped));
            p.Add(typeof(Humanoid), nameof(Humanoid.IsItemTypeEquiped), new[] { typeof(ItemDrop.ItemData) }, t, null, nameof(IsTypeEquipped));
            p.Add(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects), Type.EmptyTypes, t, nameof(StatusEffects));
            p.Add(typeof(Humanoid), nameof(Humanoid.GetSetCount), new[] { typeof(string) }, t, null, nameof(SetCount));
            p.Add(typeof(Humanoid), "GetEquipmentWeight", Type.EmptyTypes, t, null, nameof(Weight));
            p.Add(typeof(Humanoid), nameof(Humanoid.UpdateEquipment), new[] { typeof(float) }, t, null, nameof(Durability));
            p.Add(typeof(Player), "GetEquipmentEitrRegenModifier", Type.EmptyTypes, t, null, nameof(Eitr));
            p.Add(typeof(Player), "UpdateModifiers", Type.EmptyTypes, t, null, nameof(Modifiers));
            p.Add(typeof(Player), nameof(Player.Load), new[] { typeof(ZPackage) }, t, nameof(Forgotten));
        }

        /// <summary>
        /// Example: a lantern sits in the utility field and A was equipped into Utility2. Extra
        /// yields A. While B is being equipped into Utility3, the field is emptied and the lantern
        /// becomes that scope's Primary, so Extra yields A and the lantern. The current field value
        /// is excluded because the game already counts it.
        /// </summary>
        private static IEnumerable<ItemDrop.ItemData> Extra(Player player)
        {
            var primary = Utility.GetValue(player);
            var remembered = active.TryGetValue(player, out var set) ? (IEnumerable<ItemDrop.ItemData>)set : Enumerable.Empty<ItemDrop.ItemData>();
            return remembered.Concat(scopes.Where(s => s.Player == player && s.Substituted && !s.Restored).Select(s => s.Primary))
                .Where(i => i != null && i != primary && i.m_equipped && player.GetInventory().ContainsItem(i)).Distinct();
        }

        /// <summary>
        /// Sorted by slot number and capped at two items.
        /// </summary>
        internal static IEnumerable<ItemDrop.ItemData> VisibleExtras(Player player)
            => Extra(player).OrderBy(i => InventorySlots.SlotFor(player, i)).Take(2);
        internal static bool Changing(Player player) => scopes.Any(s => s.Player == player && !s.Restored);

        /// <summary>
        /// Returning false with __result false refuses the equip without running the original
        /// method. Items in a cosmetic slot are never equipped this way. Items already equipped,
        /// including extras through the IsEquipped postfix, pass through.
        /// </summary>
        private static bool BeginEquip(Humanoid __instance, ItemDrop.ItemData item, ref bool __result, out Scope __state)
        {
            __state = null;
            if (__instance is Player owner && item != null && owner.GetInventory().ContainsItem(item)
                && CosmeticArmor.IsSlot(InventorySlots.SlotFor(owner, item))) { __result = false; return false; }
            if (!(__instance is Player player) || item == null || !(InventorySlots.EquipmentFor(player)
                || (InventorySlots.AmmoFor(player) && AmmoSlots.IsAmmo(item))) || !player.GetInventory().ContainsItem(item) || player.IsItemEquiped(item)) return true;
            int target;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    // This is rechecked because armor equipment alone can let ammo reach this
                    // point.
                    if (!InventorySlots.AmmoFor(player)) return true;
                    target = AmmoSlot;
                    break;
                case ItemDrop.ItemData.ItemType.Helmet:
                    target = HelmetSlot; break;
                case ItemDrop.ItemData.ItemType.Chest:
                    target = ChestSlot; break;
                case ItemDrop.ItemData.ItemType.Legs:
                    target = LegSlot; break;
                case ItemDrop.ItemData.ItemType.Shoulder:
                    target = ShoulderSlot; break;
                case ItemDrop.ItemData.ItemType.Trinket:
                    target = TrinketSlot; break;
                case ItemDrop.ItemData.ItemType.Utility:
                    // Example: with two utility slots the candidates are {12, 14}. An item sitting
                    // in 14 keeps slot 14. An item from the backpack goes to the first empty
                    // candidate. If none is empty, FirstOrDefault yields 0 and Utility1 is used.
                    var utilityCandidates = new[] { Utility1, Utility2, Utility3 }.Take(InventorySlots.UtilitiesFor(player)).ToArray();
                    // A second utility with the same name is refused if it is worn or parked in a
                    // utility slot.
                    if (player.GetInventory().GetAllItems().Any(i => i != item && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility
                        && i.m_shared.m_name == item.m_shared.m_name && (i.m_equipped || utilityCandidates.Contains(InventorySlots.SlotFor(player, i))))) { __result = false; return false; }
                    var preferred = InventorySlots.SlotFor(player, item);
                    target = utilityCandidates.Contains(preferred) ? preferred : utilityCandidates.FirstOrDefault(s => InventorySlots.At(player, s) == null);
                    if (target == 0) target = Utility1;
                    break;
                default: return true;
            }
            var inventory = player.GetInventory();
            var displaced = InventorySlots.At(player, target);
            if (displaced == item) displaced = null;
            var destination = InventorySlots.PositionFor(player, target);
            var returnPosition = item.m_gridPos;
            // Equipping swaps cells: the displaced item must fit where the new item was, ignoring
            // both items.
            if (displaced != null && !InventorySlots.CanPlace(player, displaced, returnPosition,
                inventory.GetAllItems().Where(i => i != item && i != displaced).ToArray()))
            { __result = false; return false; }
            var state = new Scope { Player = player, Item = item, Displaced = displaced, Primary = (ItemDrop.ItemData)Utility.GetValue(player), Destination = destination, Return = returnPosition };
            __state = state;
            scopes.Add(state);
            // For Utility2 and Utility3, the field holds the displaced item if it is worn,
            // otherwise nothing. The original method's replace step then touches that item, not
            // the primary. Utility1 uses the field unchanged.
            if (target == Utility2 || target == Utility3)
            {
                state.Substituted = true;
                Utility.SetValue(player, displaced?.m_equipped == true ? displaced : null);
            }
            return true;
        }

        private static void Equipped(bool __result, Scope __state)
        {
            // Runs only if the original method actually equipped the item.
            if (__state == null || !__result || !__state.Item.m_equipped) return;
            var s = __state;
            if (s.Displaced != null)
            {
                // The displaced item must have been unequipped by the original method. This
                // exception reaches EndScope, which blocks saving.
                if (s.Displaced.m_equipped) throw new InvalidOperationException("Cannot replace a slot whose previous item is still equipped.");
                s.Displaced.m_gridPos = s.Return;
                s.Displaced.m_customData.Remove("bettertweaks_parked");
                InventorySlots.SetAssignment(s.Player, s.Displaced);
            }
            s.Item.m_gridPos = s.Destination;
            s.Item.m_customData.Remove("bettertweaks_parked");
            InventorySlots.SetAssignment(s.Player, s.Item);
            // Restore takes the item out of the utility field, so `active` becomes the only record
            // that it is worn.
            if (s.Substituted)
            {
                if (!active.TryGetValue(s.Player, out var set)) active[s.Player] = set = new HashSet<ItemDrop.ItemData>();
                set.Add(s.Item);
            }
            Restore(s);
            InventorySlots.Notify(s.Player.GetInventory());
        }

        /// <summary>
        /// Any earlier queued action is removed first. If UseItem queued nothing, the target is
        /// dropped so it cannot steer a later, unrelated unequip.
        /// </summary>
        internal static void QueueUnequip(Player player, ItemDrop.ItemData item, Vector2i position)
        {
            player.RemoveEquipAction(item);
            unequipTargets[item] = (player, position);
            player.UseItem(player.GetInventory(), item, true);
            if (!player.IsEquipActionQueued(item)) unequipTargets.Remove(item);
        }

        /// <summary>
        /// Runs after queued actions are removed or cleared, dropping targets whose action is gone.
        /// </summary>
        private static void ClearUnequipTargets(Player __instance)
        {
            foreach (var item in unequipTargets.Where(p => p.Value.Player == __instance && !__instance.IsEquipActionQueued(p.Key)).Select(p => p.Key).ToArray())
                unequipTargets.Remove(item);
        }

        /// <summary>
        /// Nested unequips see Changing as true or get false for triggerEquipEffects, so they never
        /// move items back to the inventory. This covers unequips made by equips, Prune and
        /// UnequipExtras.
        /// </summary>
        private static bool BeginUnequip(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, out Scope __state)
        {
            __state = null;
            if (!(__instance is Player player) || item == null) return true;
            var isExtra = Extra(player).Contains(item);
            var returnToInventory = triggerEquipEffects && item.m_equipped && !Changing(player)
                && ((InventorySlots.EquipmentFor(player) && InventorySlots.SlotFor(player, item) is >= HelmetSlot and < EquipmentEnd)
                || (InventorySlots.AmmoFor(player) && InventorySlots.SlotFor(player, item) == AmmoSlot));
            Vector2i target = new Vector2i(-1, -1);
            if (returnToInventory)
            {
                var inventory = player.GetInventory();
                // A requested cell is used only if it is visible or allowed for cosmetics, and
                // empty. Otherwise the first empty visible cell is used.
                if (unequipTargets.TryGetValue(item, out var requested) && requested.Player == player
                    && (InventorySlots.VisibleCells(inventory).Contains(requested.Position) || CosmeticArmor.Allows(player, item, requested.Position))
                    && inventory.GetItemAt(requested.Position.x, requested.Position.y) == null) target = requested.Position;
                else target = InventorySlots.VisibleCells(inventory).Where(c => inventory.GetItemAt(c.x, c.y) == null).DefaultIfEmpty(new Vector2i(-1, -1)).First();
                unequipTargets.Remove(item);
                // Skipping the original method keeps the item equipped when there is nowhere to
                // put it.
                if (target.x < 0) { player.Message(MessageHud.MessageType.Center, "No empty inventory slot to unequip this item."); return false; }
            }
            if (!isExtra && !returnToInventory) return true;
            __state = new Scope { Player = player, Item = item, Primary = (ItemDrop.ItemData)Utility.GetValue(player), Substituted = isExtra, ReturnToInventory = returnToInventory, Return = target };
            scopes.Add(__state);
            // Puts the extra item into the utility field so the original unequip acts on it rather
            // than on the primary.
            if (isExtra) Utility.SetValue(player, item);
            return true;
        }

        /// <summary>
        /// The field may only hold nothing, Item or Displaced by now. Anything else means another
        /// utility was equipped during the operation. SetupEquipment is called again once the
        /// primary is back.
        /// </summary>
        private static void Restore(Scope state)
        {
            if (state.Restored) return;
            state.Restored = true;
            scopes.Remove(state);
            if (!state.Substituted) return;
            var current = Utility.GetValue(state.Player);
            if (current != null && current != state.Item && current != state.Displaced) throw new InvalidOperationException("Utility equipment changed during a scoped equipment operation.");
            Utility.SetValue(state.Player, state.Primary);
            Fields.Call(state.Player, "SetupEquipment", Type.EmptyTypes);
        }

        /// <summary>
        /// Equip scopes are already restored in Equipped, so Restore does nothing here. An
        /// exception from Restore is kept only if none came earlier. Any exception records
        /// LoadError, which blocks saving, and is returned so it keeps propagating.
        /// </summary>
        private static Exception EndScope(Scope __state, Exception __exception)
        {
            if (__state == null) return __exception;
            if (!__state.Item.m_equipped && active.TryGetValue(__state.Player, out var set)) set.Remove(__state.Item);
            try { Restore(__state); } catch (Exception e) { if (__exception == null) __exception = e; }
            // Only a completed unequip that was asked to return to the inventory moves the item
            // into the chosen cell.
            if (__exception == null && __state.ReturnToInventory && !__state.Item.m_equipped)
            {
                __state.Item.m_gridPos = __state.Return;
                InventorySlots.SetAssignment(__state.Player, __state.Item);
                InventorySlots.Notify(__state.Player.GetInventory());
            }
            if (__exception != null) Plugin.LoadError = "Equipment operation stopped; character saving is blocked: " + __exception.Message;
            return __exception;
        }

        /// <summary>
        /// Only raises the result from false to true; it never lowers it.
        /// </summary>
        private static void IsEquipped(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        { if (!__result && item != null && __instance is Player player && Extra(player).Contains(item)) __result = true; }
        private static void IsTypeEquipped(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        { if (!__result && item != null && __instance is Player player && Extra(player).Any(i => i.m_shared.m_name == item.m_shared.m_name)) __result = true; }
        /// <summary>
        /// Snapshot first, because each unequip removes entries from `active` through EndScope.
        /// Passing false for triggerEquipEffects makes each unequip substitute without returning
        /// the item to the inventory.
        /// </summary>
        private static void UnequipExtras(Humanoid __instance)
        { if (__instance is Player player) foreach (var item in Extra(player).ToArray()) __instance.UnequipItem(item, triggerEquipEffects: false); }

        /// <summary>
        /// Skipped while an operation is open, so half-swapped state is never pruned.
        /// </summary>
        private static void Prune(Player __instance)
        {
            if (!active.TryGetValue(__instance, out var set) || Changing(__instance)) return;
            try
            {
                var needsRefresh = false;
                foreach (var item in set.Where(i => !i.m_equipped || !__instance.GetInventory().ContainsItem(i)).ToArray())
                {
                    // A worn item that has left the inventory is no longer in Extra, so
                    // BeginUnequip would not substitute it. This scope places the item in the
                    // field itself, and Changing stops BeginUnequip from opening a second scope.
                    if (item.m_equipped)
                    {
                        var state = new Scope { Player = __instance, Item = item, Primary = (ItemDrop.ItemData)Utility.GetValue(__instance), Substituted = true };
                        scopes.Add(state);
                        Utility.SetValue(__instance, item);
                        try { __instance.UnequipItem(item, triggerEquipEffects: false); }
                        finally { Restore(state); }
                    }
                    else needsRefresh = true;
                    set.Remove(item);
                }
                if (needsRefresh) Fields.Call(__instance, "SetupEquipment", Type.EmptyTypes);
            }
            catch (Exception e)
            {
                Plugin.LoadError = "Equipment cleanup stopped; character saving is blocked: " + e.Message;
                throw;
            }
        }

        /// <summary>
        /// `&amp;&amp;` binds tighter than `||`. The original method runs for non-players, and also
        /// when (equipment is off or there are fewer than two utility slots) and nothing extra is
        /// worn.
        /// </summary>
        private static bool StatusEffects(Humanoid __instance)
        {
            if (!(__instance is Player player) || (!InventorySlots.EquipmentFor(player) || InventorySlots.UtilitiesFor(player) < 2) && !Extra(player).Any()) return true;
            var equipped = Gear.Select(f => (ItemDrop.ItemData)f.GetValue(player)).Where(i => i != null).Concat(Extra(player)).Distinct().ToArray();
            var desired = new HashSet<StatusEffect>(equipped.Select(i => i.m_shared.m_equipStatusEffect).Where(e => e != null));
            foreach (var item in equipped)
            {
                var shared = item.m_shared;
                // Example: a set needs three pieces, helmet and chest are in the game's fields,
                // and a third piece is in Utility2. The count is 3, so the set effect is added.
                if (shared.m_setStatusEffect != null && !string.IsNullOrEmpty(shared.m_setName) && shared.m_setSize > 1
                    && equipped.Count(i => i.m_shared.m_setName == shared.m_setName) >= shared.m_setSize) desired.Add(shared.m_setStatusEffect);
            }
            var previous = Fields.Get<HashSet<StatusEffect>>(player, "m_equipmentStatusEffects");
            var man = player.GetSEMan();
            // Only the difference is applied: effects no longer wanted are removed and new ones
            // are added. The stored set is then replaced.
            foreach (var old in previous.Where(e => !desired.Contains(e)).ToArray()) man.RemoveStatusEffect(old.NameHash(), false);
            foreach (var add in desired.Where(e => !previous.Contains(e))) man.AddStatusEffect(add, false);
            previous.Clear();
            previous.UnionWith(desired);
            return false;
        }
        private static void SetCount(Humanoid __instance, string setName, ref int __result)
        { if (__instance is Player player) __result += Extra(player).Count(i => i.m_shared.m_setName == setName); }
        private static void Weight(Humanoid __instance, ref float __result)
        { if (__instance is Player player) __result += Extra(player).Sum(i => i.m_shared.m_weight); }
        private static void Eitr(Player __instance, ref float __result)
        { __result += Extra(__instance).Sum(i => i.m_shared.m_eitrRegenModifier); }
        /// <summary>
        /// Assumes each source field at index i matches the value at the same index. Each extra
        /// item's value is added to the totals the original method computed.
        /// </summary>
        private static void Modifiers(Player __instance)
        {
            var extras = Extra(__instance).ToArray();
            if (extras.Length == 0) return;
            var fields = Fields.Get<FieldInfo[]>(__instance, "s_equipmentModifierSourceFields");
            if (fields == null) return;
            var values = Fields.Get<float[]>(__instance, "m_equipmentModifierValues");
            for (var i = 0; i < fields.Length; i++) values[i] += extras.Sum(item => (float)fields[i].GetValue(item.m_shared));
        }
        /// <summary>
        /// Each extra item with durability is drained through the player's own drain method, once
        /// per UpdateEquipment call, using the same dt.
        /// </summary>
        private static void Durability(Humanoid __instance, float dt)
        {
            if (!(__instance is Player player)) return;
            foreach (var item in Extra(player).Where(i => i.m_shared.m_useDurability).ToArray())
                Fields.Call(player, "DrainEquipedItemDurability", new[] { typeof(ItemDrop.ItemData), typeof(float) }, item, dt);
        }
        /// <summary>
        /// Runs before Load, so a reloaded player starts with no remembered extras, scopes or
        /// unequip targets.
        /// </summary>
        internal static void Forgotten(Player __instance)
        {
            active.Remove(__instance);
            scopes.RemoveAll(s => s.Player == __instance);
            foreach (var item in unequipTargets.Where(p => p.Value.Player == __instance).Select(p => p.Key).ToArray()) unequipTargets.Remove(item);
        }
        internal static void Close()
        {
            UtilityVisuals.Close();
            active.Clear(); scopes.Clear(); unequipTargets.Clear();
        }
    }
}
