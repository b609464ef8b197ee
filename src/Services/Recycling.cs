/*
 * Turns a stack dragged from the local player's inventory into resource refunds, or deletes it
 * when nothing comes back. Refunds works out the returned items from the item's recipe and a
 * configured return percentage. Dispose checks the player and inventory state and has
 * RecyclingPlan build a new item list that fits those refunds. It then swaps that list into the
 * inventory, restoring stacks, grid positions and equipment if applying it throws. DisposeDrag and
 * Tick feed Dispose from the GUI's drag state, and the busy flag and InventoryTransfers commit
 * flag make Dispose refuse to start while a commit is in progress.
 */
using BetterTweaks.Patching;
using BetterTweaks.Persistence;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BetterTweaks.Services;

internal static class Recycling
{
    /// <summary>
    /// Set only while Dispose applies a plan, and cleared in its finally block; Dispose returns
    /// false at once while it is set.
    /// </summary>
    static bool busy;

    internal static void Install(PatchRegistry p)
    {
        RecyclingPanel.Install(p);
    }

    /// <summary>
    /// Returns an empty list, meaning plain deletion, when the item has no drop prefab, its prefab
    /// name contains FishRaw, it has no recipe with a positive yield, the percentage is zero or
    /// less, or amount covers no full recipe batch. Throws when the recipe needs only one
    /// ingredient, because which one was spent cannot be known.
    /// </summary>
    internal static List<ItemDrop.ItemData> Refunds(ItemDrop.ItemData item, int amount)
    {
        var refunds = new List<ItemDrop.ItemData>();
        if (item.m_dropPrefab == null || item.m_dropPrefab.name.Contains("FishRaw"))
            return refunds;
        var recipe = ObjectDB.instance.GetRecipe(item);
        if (recipe == null || recipe.m_amount <= 0)
            return refunds;
        // Integer division drops leftovers: a recipe yielding 3 with amount 7 gives 2 completions,
        // and the seventh item refunds nothing.
        var completions = amount / recipe.m_amount;
        var fraction = Plugin.Settings.Percent("Recycling", "ReturnResources");
        if (fraction <= 0f || completions == 0)
            return refunds;
        if (recipe.m_requireOnlyOneIngredient)
            throw new InvalidOperationException("The ingredient used for this recipe is unknown; this item cannot be recycled.");
        if (item.m_quality < 1 || item.m_quality > 256)
            throw new InvalidOperationException("Unsupported item quality.");
        foreach (var resource in recipe.m_resources)
        {
            if (!resource.m_resItem) continue;
            var resourceData = resource.m_resItem.m_itemData;
            // A resource counts as an upgrade resource if it is flagged as one, or if "Upgrader"
            // appears in its prefab name or shared name, ignoring case.
            bool upgrade = resource.m_upgraderResource
                || resource.m_resItem.name.IndexOf("Upgrader", StringComparison.OrdinalIgnoreCase) >= 0
                || resourceData.m_shared.m_name.IndexOf("Upgrader", StringComparison.OrdinalIgnoreCase) >= 0;
            var total = 0;
            // Ordinary resources are summed only over quality levels 1 to 4, and upgrade resources
            // only over levels above 4. Each level's cost is scaled, rounded and clamped at zero,
            // then multiplied by completions. For example, costs 5 and 2 at levels 1 and 2,
            // fraction 0.6 and 2 completions give 2*3 + 2*1 = 8. checked makes an overflow throw
            // instead of wrapping.
            for (var q = 1; q <= item.m_quality; q++)
                if ((upgrade && q > 4) || (!upgrade && q <= 4))
                    total = checked(total + completions * Mathf.Max(0, Mathf.RoundToInt(resource.GetAmount(q) * fraction)));
            if (resourceData.m_shared.m_maxStackSize < 1) throw new InvalidOperationException("Invalid refund stack size.");
            // Splits the total into stacks no larger than the resource's max stack size, so 130
            // with a limit of 50 becomes 50, 50 and 30; the 4096-entry cap bounds the list.
            while (total > 0)
            {
                if (refunds.Count >= 4096) throw new InvalidOperationException("Refund exceeds supported inventory size.");
                // Each refund clones the resource prefab's item data, takes the source item's
                // world level and inherits its cheated flag.
                var refund = resourceData.Clone();
                refund.m_dropPrefab = resource.m_resItem.gameObject;
                refund.m_equipped = false;
                refund.m_worldLevel = item.m_worldLevel;
                refund.m_cheated |= item.m_cheated;
                refund.m_stack = Math.Min(total, refund.m_shared.m_maxStackSize);
                total -= refund.m_stack;
                refunds.Add(refund);
            }
        }
        return refunds;
    }

    /// <summary>
    /// Returns true only once the new item list is in place. Returns false with no change when a
    /// guard refuses, when Refunds or planning throws (its message is shown), or when RecyclingPlan
    /// finds no room and returns null.
    /// </summary>
    internal static bool Dispose(Player p, ItemDrop.ItemData item, int amount)
    {
        if (busy || InventoryTransfers.Committing || Plugin.LoadError != null || p == null || p != Player.m_localPlayer || p.IsDead() || p.IsTeleporting())
            return false;
        var inventory = p.GetInventory();
        if (item == null || !inventory.GetAllItems().Contains(item) || amount < 1 || amount > item.m_stack)
            return false;
        List<ItemDrop.ItemData> refunds;
        RecyclingPlan plan;
        try
        {
            refunds = Refunds(item, amount);
            plan = RecyclingPlan.Create(inventory.GetAllItems(), item, amount, refunds, InventorySlots.VisibleCells(inventory));
        }
        catch (Exception ex)
        {
            p.Message(MessageHud.MessageType.Center, ex.Message);
            return false;
        }
        if (plan == null)
        {
            p.Message(MessageHud.MessageType.Center, "Not enough inventory space for recycling refunds");
            return false;
        }

        // This snapshot of list order, stacks, positions and equipped items is used to detect
        // changes caused by unequipping and to restore everything on failure.
        var items = inventory.GetAllItems().ToArray();
        var stacks = items.ToDictionary(i => i, i => i.m_stack);
        var positions = items.ToDictionary(i => i, i => i.m_gridPos);
        var equipped = items.Where(p.IsItemEquiped).ToArray();
        busy = true;
        InventoryTransfers.BeginCommit();
        try
        {
            // Only a full-stack disposal removes the item, so only then does it need unequipping;
            // a partial one leaves the item in place.
            if (amount == item.m_stack)
            {
                p.RemoveEquipAction(item);
                p.UnequipItem(item, triggerEquipEffects: false);
                if (p.IsItemEquiped(item)) throw new InvalidOperationException("Item could not be unequipped.");
            }
            // Unequipping can touch the inventory; if the list, any stack or any position differs
            // from the snapshot, the plan no longer matches and the commit is abandoned.
            if (!inventory.GetAllItems().SequenceEqual(items) || items.Any(i => i.m_stack != stacks[i] || i.m_gridPos != positions[i]))
                throw new InvalidOperationException("Inventory changed during recycling.");
            // The plan sets new counts on existing items and then replaces the whole list, so both
            // steps must happen together.
            foreach (var entry in plan.Counts) entry.Key.m_stack = entry.Value;
            inventory.GetAllItems().Clear();
            inventory.GetAllItems().AddRange(plan.Items);
            InventorySlots.Notify(inventory);
        }
        catch (Exception ex)
        {
            // Puts back the original list, stacks and positions, then re-equips what was equipped.
            // A failure there is only logged, so LoadError is still set, and a non-null LoadError
            // makes Dispose and CanInteract refuse from then on.
            inventory.GetAllItems().Clear();
            inventory.GetAllItems().AddRange(items);
            foreach (var entry in stacks)
            {
                entry.Key.m_stack = entry.Value;
                entry.Key.m_gridPos = positions[entry.Key];
            }
            try
            {
                foreach (var eq in equipped)
                    if (!p.IsItemEquiped(eq) && !p.EquipItem(eq, triggerEquipEffects: false))
                        throw new InvalidOperationException("Equipment restoration failed.");
                InventorySlots.Notify(inventory);
            }
            catch (Exception inner) { Plugin.Warn("Recycling restoration callback failed: " + inner.Message); }
            Plugin.LoadError = "Recycling interrupted; item records restored and saving blocked: " + ex.Message;
            Plugin.Warn(Plugin.LoadError);
            return false;
        }
        finally
        {
            // Runs on success and failure alike, so neither flag stays set after a throw.
            busy = false;
            InventoryTransfers.Committing = false;
        }
        // Feedback comes after the commit; a failure here is only logged, because the inventory
        // change already stands.
        try
        {
            p.Message(MessageHud.MessageType.Center, refunds.Count == 0 ? "Item Deleted" : "Item Recycled");
            RecyclingPanel.PlaySound();
        }
        catch (Exception ex) { Plugin.Warn("Recycling committed; feedback failed: " + ex.Message); }
        return true;
    }

    /// <summary>
    /// True only when the feature is enabled and the inventory is open with a local player who is
    /// alive and not teleporting. It also needs no text input, console, menu, focused chat, split
    /// dialog or variant dialog open.
    /// </summary>
    internal static bool CanInteract =>
        Plugin.LoadError == null
        && Plugin.Settings.On("Recycling", "Enabled")
        && InventoryGui.IsVisible()
        && Player.m_localPlayer != null
        && !Player.m_localPlayer.IsDead()
        && !Player.m_localPlayer.IsTeleporting()
        && !TextInput.IsVisible()
        && !Console.IsVisible()
        && !Menu.IsVisible()
        && (Chat.instance == null || !Chat.instance.HasFocus())
        && InventoryGui.instance != null
        && !InventoryGui.instance.m_splitDialog.IsActive
        && !InventoryGui.instance.m_variantDialog.gameObject.activeSelf;

    /// <summary>
    /// Acts only when the dragged item came from the local player's own inventory. On success,
    /// calling SetupDragItem with nulls clears the drag, and the crafting panel is refreshed.
    /// </summary>
    internal static void DisposeDrag()
    {
        if (!CanInteract) return;
        var gui = InventoryGui.instance;
        var p = Player.m_localPlayer;
        if (gui == null || p == null) return;
        var item = Fields.Get<ItemDrop.ItemData>(gui, "m_dragItem");
        if (Fields.Get<Inventory>(gui, "m_dragInventory") != p.GetInventory()) return;
        if (Dispose(p, item, Fields.Get<int>(gui, "m_dragAmount")))
        {
            Fields.Call(gui, "SetupDragItem", new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) }, new object[] { null, null, 0 });
            Fields.Call(gui, "UpdateCraftingPanel", new[] { typeof(bool) }, new object[] { false });
        }
    }

    internal static void Tick()
    {
        if (CanInteract && ZInput.GetKeyDown(Plugin.Settings.Get<KeyCode>("Recycling", "DiscardHotkey"), true))
            DisposeDrag();
    }
}
