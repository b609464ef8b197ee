/*
 * Moves items between inventories when either side belongs to a player tracked by InventorySlots,
 * and otherwise leaves the game's own inventory code to run. Install hooks single moves,
 * positioned moves, move-all, stack-all and item creation. The handlers return true to let the
 * game method run and false to replace it. Each handler checks its inputs, builds a plan from the
 * planner classes without touching anything, and then hands Commit a closure that applies the
 * plan. Commit snapshots both inventories and restores them if that closure throws. The
 * thread-static Committing flag and Plugin.LoadError block nested commits and any commit after a
 * failure.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using System.Collections.Generic;
using UnityEngine;
using BetterTweaks.Patching;
using BetterTweaks.Persistence;

namespace BetterTweaks.Services;

static class InventoryTransfers
{
    /// <summary>
    /// Set only by BeginCommit and cleared in Commit's finally block. It is per thread, so a commit
    /// on one thread does not block another thread.
    /// </summary>
    [ThreadStatic] internal static bool Committing;
    /// <summary>
    /// Throws before any state is touched, so a caller inside Commit's try block still gets the
    /// rollback.
    /// </summary>
    internal static void BeginCommit() { if (Plugin.LoadError != null || Committing) throw new InvalidOperationException("Inventory commit is blocked or already in progress."); Committing = true; }
    internal static void Install(PatchRegistry p) { var t = typeof(InventoryTransfers);
        p.Add(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) }, t, nameof(Move));
        p.Add(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) }, t, nameof(MovePosition));
        p.Add(typeof(Inventory), nameof(Inventory.MoveAll), new[] { typeof(Inventory) }, t, nameof(MoveAll));
        p.Add(typeof(Inventory), nameof(Inventory.StackAll), new[] { typeof(Inventory), typeof(bool) }, t, nameof(StackAll));
        p.Add(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) }, t, nameof(Create)); }

    /// <summary>
    /// A transfer is handled here when either inventory has an InventorySlots owner.
    /// Unowned-to-unowned moves keep the game's behaviour.
    /// </summary>
    static bool Managed(Inventory a, Inventory b) => InventorySlots.Owner(a) != null || InventorySlots.Owner(b) != null;
    static bool Move(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
    { if (!Managed(__instance, fromInventory)) return true; Transfer(__instance, fromInventory, item); return false; }
    static bool MoveAll(Inventory __instance, Inventory fromInventory)
    { if (!Managed(__instance, fromInventory)) return true; if (__instance == fromInventory) return false;
        // The item list is copied first because Transfer removes items from the source list while
        // the loop runs.
        foreach (var i in fromInventory.GetAllItems().ToArray()) Transfer(__instance, fromInventory, i); return false; }
    static bool StackAll(Inventory __instance, Inventory fromInventory, bool message, ref int __result)
    { if (!Managed(__instance, fromInventory)) return true; __result = 0; if (__instance == fromInventory) return false;
        // Only items whose name already exists in the destination are tried. The count uses the
        // stack size before the transfer, since a full transfer may give the original object a
        // different size. For example, two successful transfers of 20 and 5 report 25.
        foreach (var i in fromInventory.GetAllItems().ToArray()) if (__instance.ContainsItemByName(i.m_shared.m_name)) { int before = i.m_stack; if (Transfer(__instance, fromInventory, i)) __result += before; }
        if (message && Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, __result > 0 ? "$msg_stackall " + __result : "$msg_stackall_none");
        if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.ItemStackAll); return false; }
    static bool MovePosition(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y, ref bool __result)
    { if (!Managed(__instance, fromInventory)) return true; Vector2i cell = new(x, y); __result = false;
        // Rejects a missing or equipped item, an amount outside 1..stack, and an item not found in
        // the source. In each case the move is not done and __result stays false.
        if (item == null || amount <= 0 || amount > item.m_stack || !fromInventory.ContainsItem(item) || item.m_equipped) return false;
        var owner = InventorySlots.Owner(__instance);
        // If the destination owner does not allow the item at the chosen cell (ignoring the item's
        // own current spot), the positioned move falls back to automatic placement through
        // Transfer.
        if (owner != null && !InventorySlots.CanPlace(owner, item, cell, __instance.GetAllItems().Where(i => i != item)))
        { __result = Transfer(__instance, fromInventory, item, amount); return false; }
        // The placement test uses the owner's slot rules when there is an owner, and plain grid
        // bounds otherwise. For example, on an 8x4 grid, x=8 is rejected.
        var plan = InventoryDrop.Plan(fromInventory.GetAllItems(), __instance.GetAllItems(), item, amount, cell, (_, _, _) => false,
            (i, c, remaining) => owner != null ? InventorySlots.CanPlace(owner, i, c, remaining) : c.x >= 0 && c.y >= 0 && c.x < __instance.GetWidth() && c.y < __instance.GetHeight());
        if (plan == null) return false;
        Commit(__instance, fromInventory, () => { plan.Apply(fromInventory.GetAllItems(), __instance.GetAllItems());
            // A whole-stack move records the original object's slot assignment, and a split
            // records the new split stack instead.
            if (plan.Operation == InventoryDrop.Kind.Move) Assign(__instance, item); if (plan.Operation == InventoryDrop.Kind.Split) Assign(__instance, plan.Split); });
        __result = plan.Complete; return false;
    }
    /// <summary>
    /// An amount of -1 means the whole stack. A source equal to the destination counts as success
    /// with no change.
    /// </summary>
    internal static bool Transfer(Inventory destination, Inventory source, ItemDrop.ItemData item, int amount = -1)
    { if (source == null || destination == null || item == null || !source.ContainsItem(item) || item.m_equipped) return false;
        if (source == destination) return true; amount = amount < 0 ? item.m_stack : amount;
        if (amount <= 0 || amount > item.m_stack || InventorySlots.StackProtected(item)) return false;
        var owner = InventorySlots.Owner(destination);
        var plan = InventoryInsertion.Plan(item, amount, destination.GetAllItems(), owner != null ? InventorySlots.CandidateCells(owner, item) : InventorySlots.VisibleCells(destination), i => owner == null || InventorySlots.StackAllowed(owner, i));
        if (plan == null) return false; bool full = amount == item.m_stack;
        // For a whole-stack move, the last new stack reuses the original object and all others are
        // clones. For example, moving all 50 into new stacks of 30 and 20 makes a clone of 30 and
        // reuses the original as 20. Clones are made before Commit, so they are not in its
        // snapshot; they are only added during apply.
        var additions = plan.NewStacks.Select((n, index) => (item: full && index == plan.NewStacks.Count - 1 ? item : item.Clone(), n.amount, n.cell)).ToArray();
        // A partial move only lowers the source stack. A full move takes the object out of the
        // source list because it is re-added in the destination.
        Commit(destination, source, () => { if (full) source.GetAllItems().Remove(item); else item.m_stack -= amount;
            foreach (var (candidate, add) in plan.Stacks) candidate.m_stack += add;
            foreach (var (clone, stack, cell) in additions) { clone.m_stack = stack; clone.m_gridPos = cell; clone.m_equipped = false; Assign(destination, clone); destination.GetAllItems().Add(clone); } });
        return true; }
    /// <summary>
    /// Fills existing destination stacks greedily in list order and never creates new stacks. It
    /// returns the amount moved, or 0 when a guard fails or no stack has room. For example, 30
    /// items with targets having room for 10 and 25 move 10 then 20, leave 0, and remove the item
    /// from the source.
    /// </summary>
    internal static int StackExisting(Inventory destination, Inventory source, ItemDrop.ItemData item)
    { if (Plugin.LoadError != null || source == null || destination == null || source == destination || item == null || item.m_stack <= 0 || item.m_equipped || !source.ContainsItem(item) || InventorySlots.StackProtected(item)) return 0;
        int remaining = item.m_stack; var changes = new List<(ItemDrop.ItemData, int)>(); var owner = InventorySlots.Owner(destination);
        foreach (var target in destination.GetAllItems()) if (!target.m_equipped && !InventorySlots.StackProtected(target) && (owner == null || InventorySlots.StackAllowed(owner, target))
            && InventoryRecords.CanStack(item, target)) { int add = Math.Min(remaining, target.m_shared.m_maxStackSize - target.m_stack); if (add <= 0) continue; changes.Add((target, add)); remaining -= add; if (remaining == 0) break; }
        int moved = item.m_stack - remaining; if (moved == 0) return 0;
        // The stack is set to the remainder, not reduced, so the value checked at planning time is
        // what gets written.
        Commit(destination, source, () => { item.m_stack = remaining; if (remaining == 0) source.GetAllItems().Remove(item); foreach (var (target, add) in changes) target.m_stack += add; });
        return moved; }
    static void Assign(Inventory inventory, ItemDrop.ItemData item) { var owner = InventorySlots.Owner(inventory); if (owner != null) InventorySlots.SetAssignment(owner, item); }
    /// <summary>
    /// The list snapshots keep the same object references. The item snapshots copy stack, cell,
    /// equipped state and a new copy of the custom data. This lets a rollback undo changes made in
    /// place to items, not just list membership.
    /// </summary>
    internal static void Commit(Inventory destination, Inventory source, Action apply)
    { var sourceBefore = source.GetAllItems().ToArray(); var destinationBefore = destination.GetAllItems().ToArray();
        var states = sourceBefore.Concat(destinationBefore).Distinct().Select(i => (item: i, stack: i.m_stack, cell: i.m_gridPos, equipped: i.m_equipped, custom: new Dictionary<string, string>(i.m_customData))).ToArray();
        BeginCommit();
        try { apply(); InventorySlots.Notify(source); if (source != destination) InventorySlots.Notify(destination); }
        catch (Exception e) { source.GetAllItems().Clear(); source.GetAllItems().AddRange(sourceBefore); if (source != destination) { destination.GetAllItems().Clear(); destination.GetAllItems().AddRange(destinationBefore); }
            foreach (var s in states) { s.item.m_stack = s.stack; s.item.m_gridPos = s.cell; s.item.m_equipped = s.equipped; s.item.m_customData = s.custom; }
            Plugin.LoadError = "Inventory transfer interrupted; records restored and saving blocked: " + e.Message; RestoreContainers(new[] { source, destination }); throw; }
        finally { Committing = false; }
    }
    internal static void RestoreContainers(Inventory[] restored)
    { foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsInactive.Include, FindObjectsSortMode.None)) if (restored.Contains(container.GetInventory())) { var nview = Fields.Get<ZNetView>(container, "m_nview"); if (nview && nview.IsValid() && nview.IsOwner()) try { Fields.Call(container, "Save", Type.EmptyTypes, Array.Empty<object>()); } catch (Exception e) { Plugin.Warn("Restored container could not be saved: " + e.Message); } } }
    static bool Create(Inventory __instance, string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool cheated, bool pickedUp, bool dropIfFullInv, ref ItemDrop.ItemData __result)
    { if (InventorySlots.Owner(__instance) == null) return true; __result = null; GameObject prefab = ObjectDB.instance.GetItemPrefab(name); ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        // Requiring a maximum stack size of at least 1 keeps the drop loop below from taking
        // zero-sized chunks and never ending.
        if (drop == null || stack <= 0 || drop.m_itemData.m_shared.m_maxStackSize < 1) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone(); item.m_dropPrefab = prefab; item.m_stack = stack; item.m_quality = quality; item.m_variant = variant;
        item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_worldLevel = (byte)Game.m_worldLevel; item.m_cheated = cheated; item.m_pickedUp = pickedUp; item.m_equipped = false; item.m_durability = item.GetMaxDurability();
        if (__instance.AddItem(item, position)) __result = item;
        else if (dropIfFullInv) { Player owner = InventorySlots.Owner(__instance); int remaining = stack; while (remaining > 0) { int chunk = Math.Min(remaining, item.m_shared.m_maxStackSize); if (ItemDrop.DropItem(item, chunk, owner.transform.position + Vector3.up, Quaternion.identity) == null) { Plugin.LoadError = "Generated item could not be inserted or dropped; saving blocked."; throw new InvalidOperationException(Plugin.LoadError); } remaining -= chunk; } __result = item; }
        return false; }
}
