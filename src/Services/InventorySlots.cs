/*
 * Turns each tracked player's 8-wide inventory into visible rows plus four hidden rows, whose 32
 * cells serve as quick, equipment, cosmetic and ammo slots, and relocates items that sit in no
 * legal cell. Install patches game methods so that insertion, grid drops, stacking, resizing,
 * death, graves, loading and saving go through the slot rules in LegalIn and CellsFor. Per-player
 * state lives in static dictionaries that Awake or LoadStorage fill and Forgotten or Close empty.
 * A thread-static storage owner makes Rows mean the player being loaded, saved or validated. Items
 * that fit nowhere go to a per-player recovery inventory, which Saving stores with a hidden-slot
 * snapshot that RestoreBackup can replay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BetterTweaks.Patching;
using BetterTweaks.Persistence;
using HarmonyLib;
using UnityEngine;

namespace BetterTweaks.Services
{
    internal static class InventorySlots
    {
        /// <summary>
        /// Settings snapshot that fixes one player's slot geometry, kept per player so that a
        /// settings change after Awake does not move that player's cells. Rows counts visible rows,
        /// Quick is zero when quick slots are toggled off, and Utilities limits the extra utility
        /// slots.
        /// </summary>
        private sealed class Layout { internal int Rows, ExtraRows, Quick, Utilities; internal bool Equipment, Cosmetics, Ammo;
            /// <summary>
            /// Example: 2 extra rows give Rows 6, so Awake sets the inventory height to 6 + 4 = 10.
            /// </summary>
            internal static Layout Capture() => new Layout { Rows = 4 + Plugin.Settings.Get<int>("Equipment.Inventory", "Extra Inventory Rows"), ExtraRows = Plugin.Settings.Get<int>("Equipment.Inventory", "Extra Inventory Rows"), Quick = Plugin.Settings.On("Equipment.Toggles", "Enable Quick Slots") ? Plugin.Settings.Get<int>("Equipment.Quick Slots", "Quick Slot Count") : 0, Ammo = Plugin.Settings.On("Equipment", "Ammo Slot"), Cosmetics = Plugin.Settings.On("Equipment", "Cosmetic Slots"), Equipment = Plugin.Settings.On("Equipment.Toggles", "Enable Equipment Slots"), Utilities = Plugin.Settings.Get<int>("Equipment.Equipment Slots", "Utility Slot Count") };
        }
        /// <summary>
        /// Rows below the visible grid; 4 rows of 8 give the 32 internal slots that Names labels.
        /// </summary>
        internal const int HiddenRows = 4;
        /// <summary>
        /// Player whose layout CurrentLayout and Rows use while this is set. Load, save and
        /// validation set it and put the previous value back afterwards, so nested calls unwind.
        /// Because it is thread-static, other threads fall back to the local player.
        /// </summary>
        [ThreadStatic] private static Player storageOwner;
        /// <summary>
        /// Row count of each recovery inventory, which gives it 8 × 256 cells.
        /// </summary>
        private const int RecoveryHeight = 256;
        /// <summary>
        /// Internal slot names indexed by (y - Rows) * 8 + x: 0–5 quick, 8–15 equipment, 24–27
        /// cosmetic and 28 ammo, with the Empty entries only keeping the indices aligned. Assign
        /// stores these strings on items, so renaming an entry stops saved items from finding their
        /// slot again.
        /// </summary>
        internal static readonly string[] Names = new[] { "Quick1","Quick2","Quick3","Quick4","Quick5","Quick6","Empty6","Empty7",
            "Helmet","Chest","Legs","Shoulder","Utility","Trinket","Utility2","Utility3","Empty16","Empty17","Empty18","Empty19",
            "Empty20","Empty21","Empty22","Empty23","CosmeticHead","CosmeticChest","CosmeticLegs","CosmeticCape","Ammo","Empty29","Empty30","Empty31" };
        /// <summary>
        /// Maps each tracked inventory to its player. Patches test membership here to decide
        /// whether to apply slot rules or let the game's method run.
        /// </summary>
        private static readonly Dictionary<Inventory, Player> players = new Dictionary<Inventory, Player>();
        /// <summary>
        /// Recovery inventory per player for items that fit no legal cell; Validate does nothing
        /// for a player that has none.
        /// </summary>
        private static readonly Dictionary<Player, Inventory> pending = new Dictionary<Player, Inventory>();
        /// <summary>
        /// Items seen at the previous OnInventoryChanged, used to find the ones that are new.
        /// </summary>
        private static readonly Dictionary<Player, HashSet<ItemDrop.ItemData>> knownItems = new Dictionary<Player, HashSet<ItemDrop.ItemData>>();
        private static readonly Dictionary<Player, Layout> layouts = new Dictionary<Player, Layout>();
        /// <summary>
        /// Nesting count of running InventoryGui.UpdateInventory calls; while it is above zero,
        /// GetHeight reports only the visible rows.
        /// </summary>
        private static int uiDepth;
        /// <summary>
        /// Re-entry guard: a Validate call made while another is running returns at once.
        /// </summary>
        private static bool validating;
        /// <summary>
        /// Set while InventoryChanged is equipping items, so a nested change notification is not
        /// evaluated.
        /// </summary>
        private static bool updatingEquipment;
        /// <summary>
        /// Depth of running AutoPickup calls; a nonzero value means items are arriving by pickup.
        /// </summary>
        [ThreadStatic] private static int pickupDepth;
        /// <summary>
        /// Source inventory of the running StackAll, or null. BeginStack and EndStack save and
        /// restore it so that nested calls unwind.
        /// </summary>
        [ThreadStatic] private static Inventory stackingFrom;
        /// <summary>
        /// Custom-data keys stored on the player. The suffix is part of the stored key, so changing
        /// a constant means existing saves are no longer found.
        /// </summary>
        internal const string PendingKey = "lorrira.bettertweaks.pending.v1";
        /// <summary>
        /// Fingerprint of a backup that may be restored automatically. Saving sets it, while Dying
        /// and a successful RestoreBackup remove it.
        /// </summary>
        private const string BackupEligible = "lorrira.bettertweaks.backup.eligible.v1";
        /// <summary>
        /// Fingerprint of the backup that has already been restored, passed to
        /// SlotBackup.CanRestore.
        /// </summary>
        private const string BackupConsumed = "lorrira.bettertweaks.backup.consumed.v1";
        /// <summary>
        /// Fingerprint of the last backup that Saving wrote; RestoreBackup refuses to restore
        /// automatically any backup whose fingerprint differs from it.
        /// </summary>
        private const string BackupProducer = "lorrira.bettertweaks.backup.producer.v1";
        /// <summary>
        /// Marks cosmetic items moved to recovery because cosmetic slots are off;
        /// DropDisabledCosmetics later drops them into the world.
        /// </summary>
        private const string DisabledCosmeticKey = "lorrira.bettertweaks.dropCosmetic";

        /// <summary>
        /// Returns the layout captured for a tracked player. A null or untracked player gets a
        /// fresh capture from the current settings on every call.
        /// </summary>
        private static Layout LayoutFor(Player player) => player != null && layouts.TryGetValue(player, out Layout layout) ? layout : Layout.Capture();
        /// <summary>
        /// The storage owner comes first, so during Load, Save and Validate Rows reflects that
        /// player rather than the local one.
        /// </summary>
        private static Layout CurrentLayout => LayoutFor(storageOwner != null ? storageOwner : Player.m_localPlayer);
        internal static int Rows => CurrentLayout.Rows;
        /// <summary>
        /// Always true, so every Active test in this class passes.
        /// </summary>
        internal static bool Active => true;
        /// <summary>
        /// Copied into an array, so callers can iterate it while the dictionary changes.
        /// </summary>
        internal static Player[] Players => players.Values.ToArray();

        internal static int QuickCount => Active ? CurrentLayout.Quick : 0;

        /// <summary>
        /// Registers the patches. Judging by the signatures of the methods passed, the three names
        /// after this type are the prefix, postfix and finalizer, with null for none. A prefix that
        /// returns false skips the game's method, as usual in Harmony.
        /// </summary>
        internal static void Install(PatchRegistry p)
        {
            QuickSlotController.Install(p);
            QuickSlotHud.Install(p);
            SlotPanel.Install(p);
            ContainerWindow.Install(p);
            InventoryDiagnostics.Install(p);
            var t = typeof(InventorySlots);
            p.Add(typeof(Player), "Awake", Type.EmptyTypes, t, null, nameof(Awake), null);
            // Load is bracketed by BeginStorage and EndStorage, so Rows inside the game's load and
            // inside the Loaded postfix use the loading player's layout.
            p.Add(typeof(Player), "Load", new[] { typeof(ZPackage) }, t, nameof(BeginStorage), nameof(Loaded), nameof(EndStorage));
            p.Add(typeof(Player), "OnSpawned", new[] { typeof(bool) }, t, null, nameof(Spawned), null);
            p.Add(typeof(Player), "SetInventorySize", new[] { typeof(int) }, t, nameof(Resize));
            p.Add(typeof(Inventory), "SlotsUsedPercentage", Type.EmptyTypes, t, nameof(UsedPercentage));
            // Saving also sets the storage owner, and the EndStorage finalizer restores it even
            // when Saving throws to block the save.
            p.Add(typeof(Player), "Save", new[] { typeof(ZPackage) }, t, nameof(Saving), null, nameof(EndStorage));
            p.Add(typeof(Player), "OnDestroy", Type.EmptyTypes, t, null, nameof(Forgotten), null);
            p.Add(typeof(Player), "OnDeath", Type.EmptyTypes, t, nameof(Dying));
            // Retained items are taken out before the tombstone is built, and the finalizer puts
            // them back.
            p.Add(typeof(Player), "CreateTombStone", Type.EmptyTypes, t, nameof(BeforeDeathStorage), null, nameof(AfterDeathStorage));
            p.Add(typeof(Container), "Awake", Type.EmptyTypes, t, nameof(GraveAwake));
            p.Add(typeof(Player), "AutoPickup", new[] { typeof(float) }, t, nameof(BeginPickup), null, nameof(EndPickup));
            p.Add(typeof(Player), "OnInventoryChanged", Type.EmptyTypes, t, null, nameof(InventoryChanged), null);
            // For tracked players, DropInvalidItems is replaced by Validate, so items in hidden
            // slots are relocated by the slot rules instead.
            p.Add(typeof(Humanoid), "DropInvalidItems", Type.EmptyTypes, t, nameof(KeepHiddenItems));
            p.Add(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) }, t, nameof(CanAdd));
            // The plain and positioned AddItem overloads share AddPlanned; the amount-and-position
            // overload has its own prefix.
            p.Add(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) }, t, nameof(Add));
            p.Add(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) }, t, nameof(AddPosition));
            p.Add(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }, t, nameof(AddAmountPosition));
            p.Add(typeof(Inventory), nameof(Inventory.StackAll), new[] { typeof(Inventory), typeof(bool) }, t, nameof(BeginStack), null, nameof(EndStack));
            p.Add(typeof(TombStone), "EasyFitInInventory", new[] { typeof(Player) }, t, nameof(GraveFits));
            p.Add(typeof(Inventory), "Load", new[] { typeof(ZPackage) }, t, nameof(LoadRecords));
            p.Add(typeof(Inventory), "Load", new[] { typeof(ZPackage), typeof(bool) }, t, nameof(LoadRecords));
            p.Add(typeof(Inventory), nameof(Inventory.FindEmptySlot), new[] { typeof(bool) }, t, nameof(FindEmpty));
            p.Add(typeof(Inventory), nameof(Inventory.GetEmptySlots), Type.EmptyTypes, t, nameof(EmptyCount));
            p.Add(typeof(Inventory), nameof(Inventory.HaveEmptySlot), Type.EmptyTypes, t, nameof(HasEmpty));
            // A postfix, so the game computes the height first and the value is narrowed only
            // during grid updates.
            p.Add(typeof(Inventory), nameof(Inventory.GetHeight), Type.EmptyTypes, t, null, nameof(Height));
            p.Add(typeof(InventoryGui), "UpdateInventory", new[] { typeof(Player) }, t, nameof(BeginGrid), null, nameof(EndGrid));
            p.Add(typeof(InventoryGrid), nameof(InventoryGrid.DropItem), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(Vector2i) }, t, nameof(DropItem));
            p.Add(typeof(InventoryGui), "OnSelectedItem", new[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i), typeof(InventoryGrid.Modifier) }, t, nameof(SelectEquipment));
            p.Add(typeof(Inventory), "MoveInventoryToGrave", new[] { typeof(Inventory) }, t, nameof(BeforeGrave), null, nameof(AfterGrave));
            CarryWeight.Install(p);
            EquipmentSlots.Install(p);
            CosmeticArmor.Install(p);
            AmmoSlots.Install(p);
            InventoryTransfers.Install(p);
        }

        /// <summary>
        /// Registers a new player: it captures the layout, records the starting items and sets the
        /// height to visible plus hidden rows. A width other than 8 records a load error, which
        /// makes Saving refuse to save, and leaves the height unchanged.
        /// </summary>
        private static void Awake(Player __instance)
        {
            if (Game.instance != null && ZNet.instance != null) Plugin.Settings.FreezeLayout();
            var inv = __instance.GetInventory();
            players[inv] = __instance;
            layouts[__instance] = Layout.Capture();
            // Seeding the known items means that items present at Awake are never treated as newly
            // added by InventoryChanged.
            knownItems[__instance] = new HashSet<ItemDrop.ItemData>(inv.GetAllItems());
            if (inv.GetWidth() != 8) { Plugin.LoadError = "BetterTweaks requires inventory width 8."; return; }
            // Example: Rows 5 gives a height of 9, with rows 5–8 hidden.
            inv.SetHeight(layouts[__instance].Rows + HiddenRows);
            // An existing recovery inventory is kept if Awake runs again for the same player.
            if (!pending.ContainsKey(__instance))
                pending[__instance] = new Inventory("BetterTweaks recovery", null, 8, RecoveryHeight);
        }

        /// <summary>
        /// Removes every per-player entry when the player object is destroyed.
        /// </summary>
        private static void Forgotten(Player __instance)
        { players.Remove(__instance.GetInventory()); pending.Remove(__instance); layouts.Remove(__instance); knownItems.Remove(__instance); EquipmentSlots.Forgotten(__instance); }

        /// <summary>
        /// After spawning, this drops stored disabled cosmetics, validates, and then re-equips
        /// items that BeforeDeathStorage marked with this player's ID. The mark is removed only
        /// when EquipItem succeeds, so a failed equip is tried again on the next spawn.
        /// </summary>
        private static void Spawned(Player __instance)
        {
            if (!players.ContainsKey(__instance.GetInventory())) return;
            DropDisabledCosmetics(__instance);
            Validate(__instance);
            // ToArray iterates over a snapshot, so changes that equipping makes to the list do not
            // disturb the loop.
            foreach (var item in __instance.GetInventory().GetAllItems().ToArray())
                if (item.m_customData.TryGetValue(RetainedKey, out var owner) &&
                    owner == __instance.GetPlayerID().ToString(CultureInfo.InvariantCulture) &&
                    __instance.EquipItem(item, false)) item.m_customData.Remove(RetainedKey);
        }

        private static void GraveAwake(Container __instance)
        {
            // Makes grave containers hold at least 104 cells by rounding the rows up: a width of 8
            // gives (104 + 7) / 8 = 13 rows, and a width of 0 is treated as 1.
            if (__instance.GetComponent<TombStone>() != null || __instance.m_name == "Grave")
                __instance.m_height = Math.Max(__instance.m_height, (104 + Math.Max(1, __instance.m_width) - 1) / Math.Max(1, __instance.m_width));
        }

        /// <summary>
        /// Prefix on CreateTombStone. It removes the items Retain keeps so they stay out of the
        /// tombstone, and passes them to AfterDeathStorage in __state. Equipped items are first
        /// tagged with the player ID under RetainedKey and then unequipped, which lets Spawned
        /// re-equip them.
        /// </summary>
        private static void BeforeDeathStorage(Player __instance, out List<ItemDrop.ItemData> __state)
        {
            __state = new List<ItemDrop.ItemData>();
            // __state is assigned before any return, so the finalizer always receives a list.
            if (!Active || !players.ContainsKey(__instance.GetInventory())) return;
            foreach (var item in __instance.GetInventory().GetAllItems().Where(i => Retain(__instance, i)).ToArray())
            {
                if (__instance.IsItemEquiped(item))
                {
                    item.m_customData[RetainedKey] = __instance.GetPlayerID().ToString(CultureInfo.InvariantCulture);
                    __instance.UnequipItem(item, false);
                }
                __state.Add(item);
                // Removed from the live list directly, so no change notification fires for each
                // item.
                __instance.GetInventory().GetAllItems().Remove(item);
            }
        }

        /// <summary>
        /// Finalizer: puts the retained items back through AfterGrave. An error there sets
        /// LoadError, which blocks saving, and the returned exception either replaces the thrown
        /// one or passes it on.
        /// </summary>
        private static Exception AfterDeathStorage(Player __instance, List<ItemDrop.ItemData> __state, Exception __exception)
        {
            var error = AfterGrave(__instance.GetInventory(), __state, __exception);
            if (error != null) Plugin.LoadError = "Death storage interrupted; saving blocked: " + error.Message;
            return error;
        }

        /// <summary>
        /// OnDeath prefix that runs only where this client owns the player's network object. It
        /// removes backup eligibility, tags equipped weapons and shields with the owner ID for
        /// InventoryChanged, and records the slot name of each item in a legal hidden slot, so that
        /// CellsFor can put the item back there after pickup.
        /// </summary>
        private static void Dying(Player __instance)
        {
            var nview = Fields.Get<ZNetView>(__instance, "m_nview");
            if (nview == null || !nview.IsOwner()) return;
            __instance.m_customData.Remove(BackupEligible);
            var owner = __instance.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            foreach (var item in __instance.GetInventory().GetAllItems())
            {
                if (item.m_equipped && (item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield))
                    item.m_customData[WeaponShieldKey] = owner;
                var layout = LayoutFor(__instance);
                // Example: with Rows 4, an item at (3, 5) gives (5 - 4) * 8 + 3 = 11, the Shoulder
                // slot. Visible items give negative values and are skipped.
                var slot = (item.m_gridPos.y - layout.Rows) * 8 + item.m_gridPos.x;
                if (slot >= 0 && slot < Names.Length && LegalIn(item, slot, layout)) Assign(__instance, item);
            }
        }

        /// <summary>
        /// The AutoPickup prefix and finalizer bracket a depth counter; the finalizer clamps it at
        /// zero and passes any exception on.
        /// </summary>
        private static void BeginPickup() => pickupDepth++;
        private static Exception EndPickup(Exception __exception) { pickupDepth = Math.Max(0, pickupDepth - 1); return __exception; }

        /// <summary>
        /// Keeps the outer StackAll source in __state, so EndStack can restore it after nested
        /// stacking.
        /// </summary>
        private static void BeginStack(Inventory fromInventory, out Inventory __state)
        { __state = stackingFrom; stackingFrom = fromInventory; }
        private static Exception EndStack(Inventory __state, Exception __exception)
        { stackingFrom = __state; return __exception; }

        /// <summary>
        /// True when StackAll is moving items out of a tracked player inventory, the item is still
        /// in one of that inventory's hidden rows, and the Prevent Stack All protection is on. The
        /// AddItem patches then refuse the item.
        /// </summary>
        private static bool ProtectedStack(ItemDrop.ItemData item)
        {
            return stackingFrom != null && players.ContainsKey(stackingFrom) && stackingFrom.GetAllItems().Contains(item) &&
                item.m_gridPos.y >= LayoutFor(players[stackingFrom]).Rows && Plugin.Settings.On("Equipment.Protections", "Prevent Stack All");
        }

        /// <summary>
        /// Quick cells are offered unless an AutoPickup is running and its protection setting is
        /// on.
        /// </summary>
        private static bool AllowQuickPickup => pickupDepth == 0 || !Plugin.Settings.On("Equipment.Protections", "Prevent auto-pickup into quick slots");

        // Assigned equipment keeps its place; unmarked items use any legal
        // ordinary, enabled-equipment or visible quick cell.
        private static IEnumerable<Vector2i> CellsFor(Player player, ItemDrop.ItemData item,
            IEnumerable<ItemDrop.ItemData> destination = null)
        {
            // This is a lazy iterator: nothing runs until the caller enumerates it, and the layout
            // and items are read at that time.
            var layout = LayoutFor(player);
            var rows = layout.Rows;
            var owner = player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            // A Utility item is barred from all equipment slots while a different same-named
            // Utility sits at row Rows + 1 or lower, where internal slot 8 begins. The destination
            // list lets GraveFits run this check against simulated items.
            bool duplicateUtility = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility &&
                (destination ?? player.GetInventory().GetAllItems()).Any(i => !ReferenceEquals(i, item) &&
                    i.m_gridPos.y >= rows + 1 && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility &&
                    i.m_shared.m_name == item.m_shared.m_name);
            // The assigned cell is offered first, but only if this player made the assignment. The
            // ammo slot is offered only for an equipped item, and a quick slot only when quick
            // pickup is allowed.
            if (item.m_customData.TryGetValue(AssignmentKey, out var assignedPlayer) && assignedPlayer == owner &&
                item.m_customData.TryGetValue(AssignmentSlot, out var assigned))
            {
                var index = Array.IndexOf(Names, assigned);
                // Example: an assigned Utility slot, index 12, with Rows 5 maps to (12 % 8, 5 + 12
                // / 8) = (4, 6).
                if (index >= 0 && (index != AmmoSlot || item.m_equipped) && LegalIn(item, index, layout) && !duplicateUtility &&
                    (index >= EquipStart || AllowQuickPickup)) yield return new Vector2i(index % 8, rows + index / 8);
            }
            if (!duplicateUtility)
                for (var slot = EquipStart; slot < EquipStart + EquipCount; slot++) if (LegalIn(item, slot, layout))
                    yield return new Vector2i(slot % 8, rows + slot / 8);
            // Next come all visible cells row by row, then the visible quick cells; the assigned
            // cell can appear again later in the sequence.
            for (var y = 0; y < rows; y++) for (var x = 0; x < 8; x++) yield return new Vector2i(x, y);
            if (Active && AllowQuickPickup) for (var x = 0; x < layout.Quick; x++) yield return new Vector2i(x, rows);
        }

        // The pickup pass can target a visible quick slot before game AddItem.
        private static bool MayStackIn(Player player, ItemDrop.ItemData item)
        {
            // Decides whether an existing stack may take more of an item. Stacks in the enabled
            // ammo slot or in visible rows may, stacks in quick cells may only while quick pickup
            // is allowed, and other hidden stacks are never topped up.
            var layout = LayoutFor(player);
            if (layout.Ammo && SlotFor(player, item) == AmmoSlot || VisibleIn(item, layout)) return true;
            return Active && AllowQuickPickup && item.m_gridPos.y == layout.Rows && item.m_gridPos.x >= 0 && item.m_gridPos.x < layout.Quick;
        }

        /// <summary>
        /// Plans the whole amount against the current items and the candidate cells; null means the
        /// amount cannot fit.
        /// </summary>
        private static InventoryInsertion Insertion(Player player, ItemDrop.ItemData item, int amount)
            => InventoryInsertion.Plan(item, amount, player.GetInventory().GetAllItems(), CellsFor(player, item), i => MayStackIn(player, i));

        /// <summary>
        /// Records the item's internal slot name and the owner ID in the item's custom data; items
        /// outside the 32 internal slots are left as they are.
        /// </summary>
        private static void Assign(Player player, ItemDrop.ItemData item)
        {
            var slot = (item.m_gridPos.y - LayoutFor(player).Rows) * 8 + item.m_gridPos.x;
            if (slot < 0 || slot >= Names.Length) return;
            item.m_customData[AssignmentSlot] = Names[slot];
            item.m_customData[AssignmentKey] = player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// For tracked inventories, CanAddItem is replaced by a dry-run plan; a stack of zero or
        /// less means the item's own stack size.
        /// </summary>
        private static bool CanAdd(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            if (!players.TryGetValue(__instance, out var player)) return true;
            __result = Insertion(player, item, stack <= 0 ? item.m_stack : stack) != null;
            return false;
        }
        private static bool Add(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        { return AddPlanned(__instance, item, null, ref __result); }

        /// <summary>
        /// Shared body of the AddItem patches. Protected stacks are refused even when the target is
        /// another inventory, so this check comes before the tracking test. Untracked inventories
        /// fall through to the game, and an item already present counts as added. A valid preferred
        /// cell is tried first, and it also stays later in the list.
        /// </summary>
        private static bool AddPlanned(Inventory inventory, ItemDrop.ItemData item, Vector2i? preferred, ref bool result)
        {
            if (ProtectedStack(item)) { result = false; return false; }
            if (!players.TryGetValue(inventory, out var player)) return true;
            if (inventory.GetAllItems().Contains(item)) { result = true; return false; }
            var cells = CellsFor(player, item).ToArray();
            if (preferred.HasValue && cells.Contains(preferred.Value))
                cells = new[] { preferred.Value }.Concat(cells).ToArray();
            var plan = InventoryInsertion.Plan(item, item.m_stack, inventory.GetAllItems(), cells,
                i => MayStackIn(player, i));
            // Without a full plan nothing changes and the game's method is skipped, so a partial
            // insertion never happens.
            if (plan == null) { result = false; return false; }
            // Every fresh stack is cloned only after a complete plan, so preview
            // or validation failures cannot leave partial inventory mutations.
            var fresh = plan.NewStacks.Select((n, i) =>
            {
                // The last new stack reuses the incoming object itself, so that object ends up in
                // the inventory; any earlier new stacks are clones.
                var clone = i == plan.NewStacks.Count - 1 ? item : item.Clone();
                return (clone, n.Item1, n.Item2);
            }).ToArray();
            // Snapshots for rollback: the item list, each stack count, and the incoming item's own
            // fields.
            var originalItems = inventory.GetAllItems().ToArray();
            var originalStacks = originalItems.Select(i => i.m_stack).ToArray();
            var originalAmount = item.m_stack;
            var originalPosition = item.m_gridPos;
            var originalEquipped = item.m_equipped;
            var originalCustomData = new Dictionary<string, string>(item.m_customData);
            try
            {
                // Existing stacks are topped up first. New stacks are then placed at their planned
                // cells, unequipped, with their slot assignment set or cleared according to
                // position.
                foreach (var stack in plan.Stacks) stack.Item1.m_stack += stack.Item2;
                foreach (var fill in fresh)
                {
                    fill.clone.m_stack = fill.Item3;
                    fill.clone.m_gridPos = fill.Item2;
                    fill.clone.m_equipped = false;
                    SetAssignment(player, fill.clone);
                    inventory.GetAllItems().Add(fill.clone);
                }
                Notify(inventory);
                result = true;
            }
            catch (Exception error)
            {
                // Rollback restores the list and the counts, records a load error so that saving
                // stays blocked, and rethrows.
                inventory.GetAllItems().Clear();
                inventory.GetAllItems().AddRange(originalItems);
                for (var i = 0; i < originalItems.Length; i++) originalItems[i].m_stack = originalStacks[i];
                item.m_stack = originalAmount;
                item.m_gridPos = originalPosition;
                item.m_equipped = originalEquipped;
                item.m_customData = originalCustomData;
                Plugin.LoadError = "Inventory insertion stopped; item records restored: " + error.Message;
                throw;
            }
            InventoryDiagnostics.Log($"Inserted {originalAmount} {item.m_shared.m_name} for {player.GetPlayerID()}.");
            return false;
        }

        private static bool AddPosition(Inventory __instance, ItemDrop.ItemData item, ref Vector2i pos, ref bool __result)
        { return AddPlanned(__instance, item, pos, ref __result); }

        /// <summary>
        /// Replaces the amount-and-position AddItem. It moves at most one stack's worth of the
        /// amount into cell (x, y), or into the first empty candidate cell when (x, y) is not
        /// allowed for this item. It returns true only when the full amount moved, and the source
        /// item keeps the rest.
        /// </summary>
        private static bool AddAmountPosition(Inventory __instance, ItemDrop.ItemData item,
            int amount, ref int x, ref int y, ref bool __result)
        {
            if (ProtectedStack(item)) { __result = false; return false; }
            if (!players.TryGetValue(__instance, out var player)) return true;
            __result = false;
            // Null items, non-positive amounts, equipped items and items already in the inventory
            // are refused without any change.
            if (item == null || amount <= 0 || item.m_equipped || __instance.ContainsItem(item)) return false;
            amount = Math.Min(amount, item.m_stack);
            var target = new Vector2i(x, y);
            var occupant = __instance.GetItemAt(x, y);
            var cells = CellsFor(player, item).ToArray();
            if (!cells.Contains(target))
            {
                // A fallback cell must be empty, so the occupant is cleared; (-1, -1) means no
                // candidate cell is free.
                target = cells.Where(c => __instance.GetItemAt(c.x, c.y) == null).DefaultIfEmpty(new Vector2i(-1, -1)).First();
                occupant = null;
            }
            if (target.x < 0 || (occupant != null && (occupant.m_equipped || !InventoryRecords.CanStack(item, occupant)))) return false;
            // Example: an amount of 30 into an empty cell with a max stack of 20 moves 20 and
            // returns false; onto an occupant holding 15 of 20 it moves 5.
            var space = occupant == null ? Math.Min(amount, item.m_shared.m_maxStackSize)
                : Math.Min(amount, Math.Max(0, occupant.m_shared.m_maxStackSize - occupant.m_stack));
            if (space <= 0) return false;
            // The clone is made before any change, and only for an empty target.
            ItemDrop.ItemData created = occupant == null ? item.Clone() : null;
            var sourceAmount = item.m_stack;
            var destinationAmount = occupant != null ? occupant.m_stack : 0;
            try
            {
                item.m_stack -= space;
                if (occupant != null) occupant.m_stack += space;
                else
                {
                    created.m_stack = space;
                    created.m_gridPos = target;
                    created.m_equipped = false;
                    SetAssignment(player, created);
                    __instance.GetAllItems().Add(created);
                }
                Notify(__instance);
                __result = space == amount;
            }
            catch (Exception error)
            {
                // Rollback restores both counts or removes the created stack, then blocks saving
                // and rethrows.
                item.m_stack = sourceAmount;
                if (occupant != null) occupant.m_stack = destinationAmount;
                else __instance.GetAllItems().Remove(created);
                Plugin.LoadError = "Positioned insertion interrupted; records restored and saving blocked: " + error.Message;
                throw;
            }
            return false;
        }

        private static bool KeepHiddenItems(Humanoid __instance)
        {
            if (!(__instance is Player player) || !players.ContainsKey(player.GetInventory())) return true;
            Validate(player); return false;
        }

        /// <summary>
        /// Replaces SetInventorySize for tracked players. The requested count is clamped to 4–9,
        /// the configured extra rows are added and the sum is clamped again. Hidden-row items shift
        /// with the boundary, and items in visible rows that no longer exist get (-1, -1) so that
        /// Validate relocates them.
        /// </summary>
        private static bool Resize(Player __instance, int rows)
        {
            if (!layouts.TryGetValue(__instance, out Layout layout)) return true;
            var chosenRows = Mathf.Clamp(rows, 4, 9);
            var old = layout.Rows;
            var active = Mathf.Clamp(chosenRows + layout.ExtraRows, 4, 9);
            foreach (var item in __instance.GetInventory().GetAllItems())
            {
                // Example: old 7, requested 4 and extra 0 give 4; an item at y 5 becomes (-1, -1),
                // and a hidden item at y 8 moves to y 5.
                if (item.m_gridPos.y >= old) item.m_gridPos.y += active - old;
                else if (item.m_gridPos.y >= active) item.m_gridPos = new Vector2i(-1, -1);
            }
            layout.Rows = active;
            // Stores the requested count without the extra rows; LoadStorage reads it back and
            // adds the extras again.
            __instance.AddUniqueKeyValue("invrows", chosenRows.ToString(CultureInfo.InvariantCulture));
            Validate(__instance);
            // Only the local player's GUI is resized.
            if (ReferenceEquals(__instance, Player.m_localPlayer) && InventoryGui.instance != null) InventoryGui.instance.SetInventorySize(active);
            return false;
        }

        /// <summary>
        /// Replaces SlotsUsedPercentage. Capacity is the visible cells plus the enabled internal
        /// slots, while NrOfItems counts all items, hidden ones included. Example: 4 rows, 3 quick
        /// slots, and equipment on with 1 utility slot but no cosmetics or ammo give 32 + 3 + 6 =
        /// 41, so 10 items make about 24.4%.
        /// </summary>
        private static bool UsedPercentage(Inventory __instance, ref float __result)
        {
            if (!players.TryGetValue(__instance, out var player)) return true;
            var capacity = LayoutFor(player).Rows * 8 +
                Enumerable.Range(0, Names.Length).Count(i => SlotEnabled(player, i));
            __result = capacity == 0 ? 0 : __instance.NrOfItems() * 100f / capacity;
            return false;
        }

        /// <summary>
        /// Replaces InventoryGrid.DropItem whenever either side is a tracked player inventory. It
        /// first handles dragging an equipped equipment or ammo item out of its slot within the
        /// same inventory, then plans a general move, split or swap with placement rules for both
        /// sides.
        /// </summary>
        private static bool DropItem(InventoryGrid __instance, Inventory fromInventory,
            ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
        {
            var target = __instance.GetInventory();
            if (target == null || fromInventory == null || !players.ContainsKey(target) && !players.ContainsKey(fromInventory))
                return true;
            __result = false;
            var source = fromInventory.GetAllItems();
            var existing = target.GetAllItems();
            // An already equipped item often has no valid ordinary grid cell, so
            // the general drag path below would reject it. Route only a whole,
            // drop-valid equipment slot to the owner and cancel the drag here.
            if (ReferenceEquals(target, fromInventory) &&
                players.TryGetValue(target, out var owner) && item != null && item.m_equipped &&
                ((SlotFor(owner, item) >= EquipStart && SlotFor(owner, item) < EquipStart + EquipCount) || SlotFor(owner, item) == AmmoSlot) &&
                amount == item.m_stack && source.Contains(item) &&
                (VisibleCells(target).Contains(pos) || CosmeticArmor.Allows(owner, item, pos)) && target.GetItemAt(pos.x, pos.y) == null)
            {
                // Success is reported at once, and the unequip and move are left to
                // EquipmentSlots.
                EquipmentSlots.QueueUnequip(owner, item, pos);
                __result = true;
                return false;
            }
            // Each side checks placement with CanPlaceIn, so player slots follow the slot rules
            // and other containers only their bounds.
            var plan = InventoryDrop.Plan(source, existing, item, amount, pos,
                (i, c, r) => CanPlaceIn(fromInventory, i, c, r), (i, c, r) => CanPlaceIn(target, i, c, r));
            // Without a plan the drop is refused and the game's method skipped; a rejected plan
            // reports true but changes nothing.
            if (plan == null) return false;
            if (plan.Operation == InventoryDrop.Kind.Rejected) { __result = true; return false; }
            // Applying the plan and reassigning happen inside InventoryTransfers.Commit.
            // Assignments follow each item's new position: the moved or swapped item and any split
            // stack for the target, and the displaced item for the source.
            InventoryTransfers.Commit(target, fromInventory, () =>
            {
                plan.Apply(source, existing);
                if (plan.Operation == InventoryDrop.Kind.Move || plan.Operation == InventoryDrop.Kind.Swap) AssignmentFor(target, item);
                if (plan.Operation == InventoryDrop.Kind.Split) AssignmentFor(target, plan.Split);
                if (plan.Operation == InventoryDrop.Kind.Swap) AssignmentFor(fromInventory, plan.Target);
            });
            __result = plan.Complete;
            return false;
        }

        /// <summary>
        /// OnSelectedItem prefix for the local player. It acts only when an equipped item dragged
        /// from one of the eight equipment slots of the player's own inventory is dropped on an
        /// empty visible cell of that inventory. It then calls the grid's DropItem, which reaches
        /// the DropItem patch above, and skips the game's handler.
        /// </summary>
        private static bool SelectEquipment(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
        {
            var player = Player.m_localPlayer;
            var drag = Fields.Get<ItemDrop.ItemData>(__instance, "m_dragItem");
            // Only an equipped item dragged from an equipment slot onto an empty
            // visible cell of the player's own grid is handled here.
            if (!player || player.IsTeleporting() || drag == null || !drag.m_equipped ||
                item != null || !EquipmentFor(player) || SlotFor(player, drag) < EquipStart ||
                SlotFor(player, drag) >= EquipStart + EquipCount ||
                !ReferenceEquals(grid.GetInventory(), player.GetInventory()) ||
                !ReferenceEquals(Fields.Get<Inventory>(__instance, "m_dragInventory"), player.GetInventory()) ||
                !VisibleCells(player.GetInventory()).Contains(pos)) return true;
            if (grid.DropItem(player.GetInventory(), drag, Fields.Get<int>(__instance, "m_dragAmount"), pos))
            {
                // After a successful drop, the arguments null, null, 1 leave no item being
                // dragged.
                Fields.Call(__instance, "SetupDragItem", new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) }, null, null, 1);
                Fields.Call(__instance, "UpdateCraftingPanel", new[] { typeof(bool) }, false);
            }
            return false;
        }

        // Evaluate only newly added items.
        private static void InventoryChanged(Player __instance)
        {
            // Postfix on OnInventoryChanged. The snapshot is refreshed before any later early
            // return, so items that arrive while loading, dead or remote are not treated as new
            // afterwards.
            if (!players.ContainsKey(__instance.GetInventory())) return;
            var current = __instance.GetInventory().GetAllItems();
            var added = knownItems.TryGetValue(__instance, out var previous) ?
                new HashSet<ItemDrop.ItemData>(current.Where(i => !previous.Contains(i))) : new HashSet<ItemDrop.ItemData>();
            knownItems[__instance] = new HashSet<ItemDrop.ItemData>(current);
            // Only the local, living player outside loading re-equips, and updatingEquipment stops
            // nested runs set off while equipping.
            if (updatingEquipment || !Active || !ReferenceEquals(__instance, Player.m_localPlayer) ||
                __instance.IsDead() || Fields.Get<bool>(__instance, "m_isLoading")) return;
            updatingEquipment = true;
            try
            {
                var owner = __instance.GetPlayerID().ToString(CultureInfo.InvariantCulture);
                foreach (var item in __instance.GetInventory().GetAllItems().ToArray())
                {
                    if (!added.Contains(item)) continue;
                    // An item counts as assigned when this player recorded one of the eight
                    // equipment slot names on it, as Dying does.
                    var wasAssigned = item.m_customData.TryGetValue(AssignmentKey, out var assignedPlayer) &&
                        assignedPlayer == owner && item.m_customData.TryGetValue(AssignmentSlot, out var assignedSlot) &&
                        Array.IndexOf(Names, assignedSlot) >= EquipStart && Array.IndexOf(Names, assignedSlot) < EquipStart + EquipCount;
                    var restoreWeaponShield = item.m_customData.TryGetValue(WeaponShieldKey, out var previousOwner) && previousOwner == owner;
                    // Gear whose equip status effect adds carry weight.
                    var carryItem = item.m_shared.m_equipStatusEffect is SE_Stats gear && gear.m_addMaxCarryWeight > 0f;
                    if ((wasAssigned && Plugin.Settings.On("Equipment.Gravestone", "Instantly re-equip armor on pickup")) ||
                        (restoreWeaponShield && Plugin.Settings.On("Equipment.Gravestone", "Auto-equip weapon and shield on pickup")) ||
                        (carryItem && Plugin.Settings.On("Equipment.Gravestone", "Auto-equip carry weight items on pickup")))
                    {
                        if (!__instance.IsItemEquiped(item)) __instance.EquipItem(item, false);
                        // WeaponShieldKey is removed only once the item is really equipped.
                        if (__instance.IsItemEquiped(item)) item.m_customData.Remove(WeaponShieldKey);
                    }
                }
            }
            finally { updatingEquipment = false; }
        }

        /// <summary>
        /// Replaces TombStone.EasyFitInInventory for tracked players. Each grave item is planned in
        /// turn against cloned player items, with earlier plans applied to the clones, so later
        /// items see the space already used. Any item that cannot fit gives false; otherwise the
        /// result compares the combined weight with the maximum carry weight.
        /// </summary>
        private static bool GraveFits(TombStone __instance, Player player, ref bool __result)
        {
            if (!players.ContainsKey(player.GetInventory())) return true;
            var container = Fields.Get<Container>(__instance, "m_container");
            // The clones keep the live inventory untouched during the simulation.
            var simulated = player.GetInventory().GetAllItems().Select(i => i.Clone()).ToList();
            foreach (var item in container.GetInventory().GetAllItems())
            {
                var plan = InventoryInsertion.Plan(item, item.m_stack, simulated, CellsFor(player, item, simulated), i => MayStackIn(player, i));
                if (plan == null) { __result = false; return false; }
                foreach (var stack in plan.Stacks) stack.Item1.m_stack += stack.Item2;
                foreach (var position in plan.NewStacks)
                {
                    var clone = item.Clone(); clone.m_stack = position.Item2; clone.m_gridPos = position.Item1;
                    simulated.Add(clone);
                }
            }
            __result = player.GetInventory().GetTotalWeight() + container.GetInventory().GetTotalWeight() <= player.GetMaxCarryWeight();
            return false;
        }

        /// <summary>
        /// Rechecks every item of a player. An item in a visible row or a legal hidden slot keeps
        /// its cell unless an earlier item claimed it. Duplicate cells, illegal slots and a second
        /// hidden Utility with the same name go to SlotPlacement.Plan, whose moves either place the
        /// item or transfer it to recovery. The storage owner is switched so that Rows and Legal
        /// use this player's layout.
        /// </summary>
        internal static void Validate(Player player)
        {
            if (validating || !pending.TryGetValue(player, out var recovery)) return;
            validating = true;
            var previousStorageOwner = storageOwner;
            storageOwner = player;
            try
            {
                var inventory = player.GetInventory();
                var occupied = new HashSet<int>();
                var retainedNames = new HashSet<string>();
                var hidden = new List<ItemDrop.ItemData>();
                foreach (var it in inventory.GetAllItems().ToArray())
                {
                    var internalSlot = (it.m_gridPos.y - Rows) * 8 + it.m_gridPos.x;
                    var fits = Visible(it) || it.m_gridPos.x >= 0 && it.m_gridPos.x < 8 &&
                        internalSlot >= 0 && internalSlot < Names.Length && Legal(it, internalSlot);
                    // Only hidden Utility items enter retainedNames, so the first one with a given
                    // name keeps its slot.
                    if (fits && !Visible(it) && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility &&
                        !retainedNames.Add(it.m_shared.m_name)) fits = false;
                    // Keyed by the full grid cell, so of two items claiming the same cell only the
                    // first keeps it.
                    var requested = it.m_gridPos.y * 8 + it.m_gridPos.x;
                    // Items that stay in cosmetic slots are unequipped and marked as unequipped.
                    if (fits && occupied.Add(requested)) { if (CosmeticArmor.IsSlot(internalSlot)) { if (player.IsItemEquiped(it)) player.UnequipItem(it, false); it.m_equipped = false; } }
                    else hidden.Add(it);
                }
                // Recovery cells are given as y * 8 + x, the same form as the occupied set.
                var moves = SlotPlacement.Plan(hidden, Rows, RecoveryHeight, occupied,
                    recovery.GetAllItems().Select(i => i.m_gridPos.y * 8 + i.m_gridPos.x), null, 0);
                foreach (var move in moves)
                {
                    // Each moved item is unequipped and loses its assignment, and items moved to
                    // recovery leave the player's list.
                    player.UnequipItem(move.Item, false);
                    move.Item.m_gridPos = move.Position;
                    ClearAssignment(move.Item);
                    if (move.Recovery) { inventory.GetAllItems().Remove(move.Item); recovery.GetAllItems().Add(move.Item); }
                }
                // The height is reset on every run, so it ends at Rows + 4 even after a layout
                // change.
                inventory.SetHeight(Rows + HiddenRows);
                if (moves.Count > 0) Notify(inventory);
            }
            catch (Exception error) { Plugin.LoadError = "Inventory validation stopped: " + error.Message; throw; }
            finally { storageOwner = previousStorageOwner; validating = false; }
        }

        /// <summary>
        /// Invokes the inventory's Changed method by name, with both flags false.
        /// </summary>
        internal static void Notify(Inventory inv) => Fields.Call(inv, "Changed", new[] { typeof(bool), typeof(bool) }, false, false);

        /// <summary>
        /// Visible means inside the 8-wide grid and above the first hidden row.
        /// </summary>
        private static bool VisibleIn(ItemDrop.ItemData item, Layout layout) =>
            item.m_gridPos.x >= 0 && item.m_gridPos.x < 8 && item.m_gridPos.y >= 0 && item.m_gridPos.y < layout.Rows;
        private static bool Visible(ItemDrop.ItemData item) => VisibleIn(item, CurrentLayout);

        /// <summary>
        /// Items available for normal use. For a tracked player these are the items in visible
        /// cells or enabled quick cells, with equipped ones left out unless equipment is true. An
        /// untracked inventory returns all its items.
        /// </summary>
        internal static IEnumerable<ItemDrop.ItemData> Available(Inventory inv, bool equipment = false)
        {
            if (!players.TryGetValue(inv, out var player))
                return inv.GetAllItems();
            var layout = LayoutFor(player);
            return inv.GetAllItems().Where(i => ((VisibleIn(i, layout) || (Active && i.m_gridPos.y == layout.Rows &&
                i.m_gridPos.x >= 0 && i.m_gridPos.x < layout.Quick))) && (equipment || !i.m_equipped));
        }
        internal static IEnumerable<Vector2i> VisibleCells(Inventory inventory)
        {
            // Only the tracked player owner has player-row semantics. Other containers
            // keep their ordinary configured capacity, even after a live equipment change.
            var rows = players.TryGetValue(inventory, out var owner) ? LayoutFor(owner).Rows : inventory.GetHeight();
            // Cells are yielded row by row across the inventory width.
            for (var y = 0; y < rows; y++)
                for (var x = 0; x < inventory.GetWidth(); x++) yield return new Vector2i(x, y);
        }
        private static void ClearAssignment(ItemDrop.ItemData item) { item.m_customData.Remove(AssignmentSlot); item.m_customData.Remove(AssignmentKey); }

        private static bool Legal(ItemDrop.ItemData item, int slot) => LegalIn(item, slot, CurrentLayout);

        /// <summary>
        /// Legality by internal index. The ammo slot needs the ammo option and an ammo item; 24–27
        /// need equipment and cosmetics on and a matching cosmetic; 0–5 need an index below the
        /// quick count; 8–15 need equipment on and the matching item type. All other indices are
        /// illegal.
        /// </summary>
        private static bool LegalIn(ItemDrop.ItemData item, int slot, Layout layout)
        {
            if (slot == AmmoSlot) return layout.Ammo && AmmoSlots.IsAmmo(item);
            if (slot >= CosmeticStart && slot < AmmoSlot) return Active && layout.Equipment && layout.Cosmetics && CosmeticArmor.Matches(item, slot);
            if (slot >= QuickStart && slot < QuickStart + 6) return Active && slot < layout.Quick;
            if (!Active || !layout.Equipment) return false;
            return slot switch { EquipStart => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet,
                EquipStart + 1 => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest, EquipStart + 2 => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs,
                EquipStart + 3 => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder,
                EquipStart + 4 => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility,
                EquipStart + 5 => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket,
                EquipStart + 6 or EquipStart + 7 => slot - 13 < layout.Utilities && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility,
                _ => false };
        }

        /// <summary>
        /// Item in an internal slot; for example, slot 28 with Rows 4 is cell (4, 7).
        /// </summary>
        internal static ItemDrop.ItemData At(Player player, int slot) => player.GetInventory().GetItemAt(slot % 8, LayoutFor(player).Rows + slot / 8);
        /// <summary>
        /// Returns the first empty visible cell, scanning from the top row or, when top is false,
        /// from the bottom row upward; x always runs left to right, and (-1, -1) means none.
        /// </summary>
        private static Vector2i EmptyVisible(Inventory inv, bool top = true)
        {
                var rows = players.TryGetValue(inv, out var player) ? LayoutFor(player).Rows : inv.GetHeight();
                for (var row = 0; row < rows; row++)
                    for (var x = 0; x < inv.GetWidth(); x++)
                    { int y = top ? row : rows - 1 - row; if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y); }
            return new Vector2i(-1, -1);
        }
        /// <summary>
        /// FindEmptySlot, GetEmptySlots and HaveEmptySlot are answered from the visible cells
        /// alone, so hidden slots never count as free space.
        /// </summary>
        private static bool FindEmpty(Inventory __instance, bool topFirst, ref Vector2i __result)
            { if (!players.ContainsKey(__instance)) return true; __result = EmptyVisible(__instance, topFirst); return false; }
        private static bool EmptyCount(Inventory __instance, ref int __result)
        {
            if (!players.TryGetValue(__instance, out var player)) return true;
            var layout = LayoutFor(player);
            // Distinct positions mean that two items on one cell count once.
            __result = layout.Rows * 8 - __instance.GetAllItems().Where(i => VisibleIn(i, layout)).Select(i => i.m_gridPos).Distinct().Count();
            return false;
        }
        private static bool HasEmpty(Inventory __instance, ref bool __result)
            { if (!players.ContainsKey(__instance)) return true; __result = EmptyVisible(__instance).x >= 0; return false; }
        /// <summary>
        /// Only during a grid update does GetHeight report the visible rows; elsewhere it keeps the
        /// full height, hidden rows included.
        /// </summary>
        private static void Height(Inventory __instance, ref int __result) { if (uiDepth > 0 && players.TryGetValue(__instance, out var player)) __result = LayoutFor(player).Rows; }
        private static void BeginGrid() => uiDepth++;
        private static Exception EndGrid(Exception __exception) { uiDepth = Math.Max(0, uiDepth - 1); return __exception; }

        /// <summary>
        /// The equipment, ammo and cosmetics queries return false for null or untracked players,
        /// and cosmetics also need equipment.
        /// </summary>
        internal static bool EquipmentFor(Player player) =>
            player != null && players.ContainsKey(player.GetInventory()) && Active && LayoutFor(player).Equipment;

        internal static bool AmmoFor(Player player) =>
            player != null && players.ContainsKey(player.GetInventory()) && LayoutFor(player).Ammo;

        internal static bool CosmeticsFor(Player player) =>
            EquipmentFor(player) && LayoutFor(player).Cosmetics;

        internal static Player Owner(Inventory inventory) =>
            inventory != null && players.TryGetValue(inventory, out var player) ? player : null;
        /// <summary>
        /// Expose the candidate cell order and the stacking rules to other services.
        /// </summary>
        internal static IEnumerable<Vector2i> CandidateCells(Player player, ItemDrop.ItemData item) =>
            CellsFor(player, item);
        internal static bool StackAllowed(Player player, ItemDrop.ItemData item) => MayStackIn(player, item);
        internal static bool StackProtected(ItemDrop.ItemData item) => ProtectedStack(item);

        internal static int UtilitiesFor(Player player) => LayoutFor(player).Utilities;

        /// <summary>
        /// Whether an internal slot is enabled for this player: ammo and cosmetics follow their
        /// options, 0–5 must be below the quick count, 8–13 need equipment on, 14–15 also depend on
        /// the utility count, and every other slot is off.
        /// </summary>
        internal static bool SlotEnabled(Player player, int slot)
        {
            if (slot == AmmoSlot) return AmmoFor(player);
            if (slot >= CosmeticStart && slot < AmmoSlot) return CosmeticsFor(player);
            var layout = LayoutFor(player);
            return Active ? slot >= 6
                ? layout.Equipment && slot >= EquipStart && slot < EquipStart + EquipCount &&
                  (slot < 14 || slot - 13 < layout.Utilities)
                : slot >= 0 && slot < layout.Quick
                : false;
        }

        /// <summary>
        /// Internal slot of an item's position: -1 outside columns 0–7, and negative for visible
        /// rows. For example, Rows 5 and cell (4, 6) give 12.
        /// </summary>
        internal static int SlotFor(Player player, ItemDrop.ItemData item) =>
            item.m_gridPos.x < 0 || item.m_gridPos.x >= 8 ? -1 :
            (item.m_gridPos.y - LayoutFor(player).Rows) * 8 + item.m_gridPos.x;

        internal static Vector2i PositionFor(Player player, int slot) =>
            new Vector2i(slot % 8, LayoutFor(player).Rows + slot / 8);
        /// <summary>
        /// An item may go to a cell that the cosmetic rules allow, to the ammo slot when it is
        /// enabled and the item is ammo, or to any of its candidate cells. The remaining items are
        /// the set used for the duplicate utility check.
        /// </summary>
        internal static bool CanPlace(Player player, ItemDrop.ItemData item, Vector2i position, IEnumerable<ItemDrop.ItemData> remaining) =>
            CosmeticArmor.Allows(player, item, position) || AmmoFor(player) && AmmoSlots.IsAmmo(item) && position == PositionFor(player, AmmoSlot) ||
            CellsFor(player, item, remaining).Contains(position);
        /// <summary>
        /// Items inside the 32 internal slots get their slot name recorded, and all other items
        /// lose any assignment.
        /// </summary>
        internal static void SetAssignment(Player player, ItemDrop.ItemData item)
        {
            if (SlotFor(player, item) >= 0 && SlotFor(player, item) < Names.Length) Assign(player, item);
            else ClearAssignment(item);
        }

        /// <summary>
        /// MoveInventoryToGrave prefix: removes the items Retain keeps from the source inventory,
        /// so they stay with the player, and hands them to AfterGrave.
        /// </summary>
        private static void BeforeGrave(Inventory original, out List<ItemDrop.ItemData> __state)
        {
            __state = new List<ItemDrop.ItemData>();
            if (!players.TryGetValue(original, out var player)) return;
            foreach (var item in original.GetAllItems().ToArray())
                if (Active && Retain(player, item)) { __state.Add(item); original.GetAllItems().Remove(item); }
        }

        /// <summary>
        /// Items in the first hidden row are kept under the quick-slot setting and deeper hidden
        /// items under the equipment setting. Items in row 0 are kept only when they count as
        /// equipment and the hotbar setting is on.
        /// </summary>
        private static bool Retain(Player player, ItemDrop.ItemData item)
        {
            var layout = LayoutFor(player);
            if (item.m_gridPos.y >= layout.Rows &&
                Plugin.Settings.On("Equipment.Gravestone", item.m_gridPos.y == layout.Rows ? "Dont drop quickslot items on death" : "Dont drop equipment on death"))
                return true;
            return item.m_gridPos.y == 0 && Plugin.Settings.On("Equipment.Gravestone", "Dont drop hotbar equipment on death") && IsEquipment(item);
        }

        /// <summary>
        /// Finalizer: adds back the retained items that are not already present and raises a
        /// notification. A notification error is returned only when nothing else was thrown;
        /// otherwise it is logged and the original exception passes on.
        /// </summary>
        private static Exception AfterGrave(Inventory original, List<ItemDrop.ItemData> __state, Exception __exception)
        {
            if (__state == null || __state.Count == 0) return __exception;
            foreach (var item in __state) if (!original.GetAllItems().Contains(item)) original.GetAllItems().Add(item);
            try { Notify(original); }
            catch (Exception error)
            {
                if (__exception == null)
                    return error;
                Plugin.Warn("Retained items restored; inventory notification failed: " + error.Message);
            }
            return __exception;
        }

        /// <summary>
        /// Ammo never counts, while tools count as well as anything equipable.
        /// </summary>
        private static bool IsEquipment(ItemDrop.ItemData item) =>
            item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool || item.IsEquipable());

        /// <summary>
        /// True only when there is a local player and none of the listed menus, text inputs, radial
        /// or free-fly modes is active.
        /// </summary>
        internal static bool InputAllowed => Player.m_localPlayer != null && !Player.m_localPlayer.InCutscene() &&
            !Minimap.IsOpen() && !InventoryGui.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus()) &&
            !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !StoreGui.IsVisible() &&
            !PlayerCustomizaton.IsBarberGuiVisible() && !Hud.IsPieceSelectionVisible() && !Hud.InRadial() && (GameCamera.instance == null || !GameCamera.InFreeFly());

        internal static void Refresh()
        {
            foreach (var player in Players)
                if (player != null && !Fields.Get<bool>(player, "m_isLoading")) Validate(player);
        }

        internal static Inventory RecoveryFor(Player player) => pending.TryGetValue(player, out var inventory) ? inventory : null;
        /// <summary>
        /// Moves a recovery item back to the first empty visible cell through the player grid's
        /// DropItem, so the DropItem patch applies. It returns false when there is no recovery
        /// inventory, no such item, no GUI or no free cell.
        /// </summary>
        internal static bool Recover(Player player, ItemDrop.ItemData item)
        {
            var recovery = RecoveryFor(player);
            if (recovery == null || item == null || !recovery.ContainsItem(item) || InventoryGui.instance == null) return false;
            var target = EmptyVisible(player.GetInventory(), true);
            return target.x >= 0 && InventoryGui.instance.m_playerGrid.DropItem(recovery, item, item.m_stack, target);
        }
        /// <summary>
        /// Closes the dependent services, then resets all static state; the thread-static fields
        /// are reset only for the calling thread.
        /// </summary>
        internal static void Close()
        {
            SlotPanel.Close();
            QuickSlotHud.Close();
            QuickSlotController.Close();
            EquipmentSlots.Close();
            players.Clear(); pending.Clear(); layouts.Clear(); knownItems.Clear(); storageOwner = null;
            uiDepth = 0; validating = false; updatingEquipment = false;
            pickupDepth = 0; stackingFrom = null;
        }
        /// <summary>
        /// Keys written into item custom data.
        /// </summary>
        private const string RetainedKey = "lorrira.bettertweaks.retained";
        private const string WeaponShieldKey = "bettertweaks_weaponshield";
        private const string AssignmentKey = "bettertweaks_player";
        private const string AssignmentSlot = "bettertweaks_slot";
        private const string BackupStateKey = "bettertweaks_backup";
        /// <summary>
        /// Internal slot index boundaries, matching the positions in Names.
        /// </summary>
        private const int QuickStart = 0;
        private const int EquipStart = 8;
        private const int EquipCount = 8;
        private const int CosmeticStart = 24;
        private const int AmmoSlot = 28;

        /// <summary>
        /// Prefix and finalizer pair: the prefix sets the storage owner for the patched call, and
        /// the finalizer restores the previous owner and passes any exception on.
        /// </summary>
        private static void BeginStorage(Player __instance, out Player __state)
                    { __state = storageOwner; storageOwner = __instance; }
        private static Exception EndStorage(Player __state, Exception __exception)
                    { storageOwner = __state; return __exception; }
        private static bool LoadRecords(Inventory __instance, ZPackage pkg)
        {
            // Parse the records before replacing the live list, so a corrupt
            // payload cannot wipe valid equipment or recovery counts.
            if (!players.ContainsKey(__instance)) return true;
            try
            {
                var records = InventoryRecords.Read(pkg, false);
                var target = __instance.GetAllItems();
                target.Clear();
                target.AddRange(records);
                Notify(__instance);
                return false;
            }
            catch (Exception error)
            {
                // A failure blocks saving and is rethrown with the original error as the inner
                // exception.
                Plugin.LoadError = "Player inventory cannot be loaded safely: " + error.Message;
                throw new InvalidOperationException(Plugin.LoadError, error);
            }
        }
        /// <summary>
        /// Postfix on Player.Load; any failure in LoadStorage blocks saving and is rethrown.
        /// </summary>
        private static void Loaded(Player __instance)
        {
            try { LoadStorage(__instance); }
            catch (Exception error)
            {
                Plugin.LoadError = "Player storage load stopped; saving is blocked: " + error.Message;
                throw new InvalidOperationException(Plugin.LoadError, error);
            }
        }
        /// <summary>
        /// Rebuilds a player's slot state after load in a fixed order. It ensures tracking,
        /// reapplies the stored row choice and decodes recovery. It then shifts hidden rows saved
        /// under another row count, resolves named assignments, stages disabled cosmetics and
        /// validates. Last, it tries a backup restore on the validated inventory.
        /// </summary>
        private static void LoadStorage(Player __instance)
        {
            var inventory = __instance.GetInventory();
            // Load can run before the Awake patch, so tracking is created here when missing.
            if (!players.ContainsKey(inventory)) Awake(__instance);
            if (__instance.TryGetUniqueKeyValue("invrows", out var raw) && int.TryParse(raw, out var chosenRows))
                layouts[__instance].Rows = Mathf.Clamp(Mathf.Clamp(chosenRows, 4, 9) + layouts[__instance].ExtraRows, 4, 9);
            // A stored recovery inventory replaces the empty one from Awake; a corrupt payload
            // throws, and Loaded then blocks saving.
            if (__instance.m_customData.TryGetValue(PendingKey, out var serializedPending))
                pending[__instance] = Decode(serializedPending, "BetterTweaks recovery", 8, RecoveryHeight);
            var savedRows = Rows;
            // Rows at save time. A missing, unparsable or out-of-range value falls back to the
            // current Rows, which means no shift.
            if (__instance.m_customData.TryGetValue("bettertweaks_visible_rows", out var savedSize)) int.TryParse(savedSize, out savedRows);
            if (savedRows < 4 || savedRows > 9) savedRows = Rows;
            // Example: saved 5 and now 7 move hidden items at y 5–8 to y 7–10, while visible items
            // stay.
            foreach (var item in inventory.GetAllItems())
                if (item.m_gridPos.y >= savedRows && item.m_gridPos.y < savedRows + HiddenRows) item.m_gridPos.y += Rows - savedRows;
            // Assignments whose name starts with General are placed by name; a name not found in
            // Names gives (-1, -1), which Validate then relocates.
            foreach (var item in inventory.GetAllItems())
                if (item.m_customData.TryGetValue(AssignmentSlot, out var name) && name.StartsWith("General", StringComparison.Ordinal))
                {
                    var slot = Array.IndexOf(Names, name);
                    item.m_gridPos = slot < 0 ? new Vector2i(-1, -1) : PositionFor(__instance, slot);
                }
            // Staging runs before Validate, so disabled cosmetics go to recovery with their flag
            // instead of being relocated as ordinary items.
            CosmeticArmor.Loaded(__instance); StageDisabledCosmetics(__instance);
            Validate(__instance);
            RestoreBackup(__instance);
        }
        // Stage cosmetics the disabled section cannot represent.
        internal static void StageDisabledCosmetics(Player player)
        {
            // There is nothing to stage while cosmetics are enabled.
            if (LayoutFor(player).Cosmetics) return;
            var inventory = player.GetInventory();
            var recovery = pending[player];
            foreach (var item in inventory.GetAllItems().Where(i => CosmeticArmor.IsSlot(SlotFor(player, i))).ToArray())
            {
                // Uses the recovery inventory's own FindEmptySlot. Running out of space throws
                // before this item moves, and items moved earlier stay staged.
                var target = (Vector2i)Fields.Call(recovery, "FindEmptySlot", new[] { typeof(bool) }, false);
                if (target.x < 0) throw new InvalidOperationException("No recovery space for disabled cosmetic armor.");
                player.UnequipItem(item, false); item.m_equipped = false; item.m_customData[DisabledCosmeticKey] = "true";
                ClearAssignment(item); item.m_gridPos = target;
                inventory.GetAllItems().Remove(item); recovery.GetAllItems().Add(item);
            }
            Notify(inventory);
        }

        /// <summary>
        /// Local player only. Each flagged recovery item is dropped in front of the player as a
        /// clone without the flag, and the original leaves recovery only when the drop returned an
        /// object.
        /// </summary>
        internal static void DropDisabledCosmetics(Player player)
        {
            if (player != Player.m_localPlayer) return;
            var recovery = pending[player];
            foreach (var item in recovery.GetAllItems().Where(i => i.m_customData.ContainsKey(DisabledCosmeticKey)).ToArray())
            {
                var clone = item.Clone(); clone.m_customData.Remove(DisabledCosmeticKey);
                var drop = ItemDrop.DropItem(clone, clone.m_stack, player.transform.position + player.transform.forward + Vector3.up, player.transform.rotation);
                if (drop != null) { recovery.GetAllItems().Remove(item); drop.OnPlayerDrop(); }
            }
        }
        // Keep every different snapshot; exact duplicates reuse the existing file.
        private static void ArchiveBackup(Player player, string payload)
        {
            // The file name is the hex SHA-256 of the UTF-8 payload, so identical payloads map to
            // one file and different payloads never overwrite each other.
            string digest;
            using (var algorithm = SHA256.Create())
                digest = BitConverter.ToString(algorithm.ComputeHash(System.Text.Encoding.UTF8.GetBytes(payload))).Replace("-", "");
            var file = Path.Combine(BackupDirectory(player), digest + ".bettertweaks-backup.txt");
            if (!File.Exists(file)) AtomicFile.WriteText(file, payload);
        }

        /// <summary>
        /// Per-player folder, named by player ID, in the parent of the BepInEx config folder.
        /// </summary>
        internal static string BackupDirectory(Player player) =>
            Path.Combine(Path.GetDirectoryName(Paths.ConfigPath), "BetterTweaks", "recovery",
                player.GetPlayerID().ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// Restores hidden-slot items from the stored or given backup. Undecodable backups are
        /// archived to disk and left alone, and so are backups that Saving did not produce, unless
        /// the call is manual. Restoring also needs the backup setting, a living player and a
        /// recovery inventory. SlotBackup.CanRestore must agree, given the eligible and consumed
        /// fingerprints and whether any hidden item exists; a manual call counts as eligible.
        /// </summary>
        internal static void RestoreBackup(Player player, bool manual = false, string payloadOverride = null)
        {
            var serialized = payloadOverride;
            if (serialized == null && !player.m_customData.TryGetValue(BackupStateKey, out serialized)) return;
            SlotBackup backup;
            try { backup = SlotBackup.Read(serialized); }
            catch (Exception error)
            {
                ArchiveBackup(player, serialized);
                Plugin.Warn("Slot backup preserved for manual recovery; it cannot be decoded: " + error.Message);
                return;
            }
            player.m_customData.TryGetValue(BackupProducer, out var producer);
            if (producer != backup.Fingerprint && !manual)
            {
                ArchiveBackup(player, serialized);
                Plugin.Warn("Imported BetterTweaks backup preserved for manual recovery. Its death history is unknown; automatic restoration is disabled.");
                return;
            }
            if (!Plugin.Settings.On("Equipment.Protections", "Slots backup enabled") || player.IsDead()) return;
            player.m_customData.TryGetValue(BackupEligible, out var eligible);
            if (manual) eligible = backup.Fingerprint;
            player.m_customData.TryGetValue(BackupConsumed, out var consumed);
            var inventory = player.GetInventory();
            var recovery = RecoveryFor(player);
            if (recovery == null || !backup.CanRestore(eligible, consumed, inventory.GetAllItems(), recovery.GetAllItems(),
                inventory.GetAllItems().Any(i => i.m_gridPos.y >= Rows))) return;
            // Clones are placed, so the backup object keeps its own items. Backup items hold
            // internal slot coordinates because Saving subtracted Rows, and the position function
            // maps that index, or a General assignment name, to the live cell when Legal allows
            // it, otherwise to (-1, -1).
            var moves = SlotPlacement.Plan(backup.Items.Select(i => i.Clone()),
                Rows, RecoveryHeight,
                inventory.GetAllItems().Select(i => i.m_gridPos.y * 8 + i.m_gridPos.x),
                recovery.GetAllItems().Select(i => i.m_gridPos.y * 8 + i.m_gridPos.x),
                item =>
                {
                    // Example: a helmet saved at (0, 1) gives index 8, which with Rows 5 becomes
                    // cell (0, 6).
                    var position = item.m_gridPos.y * 8 + item.m_gridPos.x;
                    if (item.m_customData.TryGetValue(AssignmentSlot, out var name) && name.StartsWith("General", StringComparison.Ordinal))
                        position = Array.IndexOf(Names, name);
                    return position < 0 || !Legal(item, position) ? new Vector2i(-1, -1) : PositionFor(player, position);
                }, HiddenRows);
            // Snapshots of both lists and of the eligibility key, kept for rollback.
            var originalInventory = inventory.GetAllItems().ToArray();
            var originalRecovery = recovery.GetAllItems().ToArray();
            player.m_customData.TryGetValue(BackupEligible, out var originalEligible);
            try
            {
                // The backup is marked consumed and no longer eligible before any item moves;
                // rollback restores both keys.
                player.m_customData[BackupConsumed] = backup.Fingerprint;
                player.m_customData.Remove(BackupEligible);
                foreach (var move in moves)
                {
                    move.Item.m_gridPos = move.Position; move.Item.m_equipped = false;
                    // Restored items are unequipped; items sent to recovery lose their assignment,
                    // and placed ones get an assignment by position.
                    if (move.Recovery) ClearAssignment(move.Item); else SetAssignment(player, move.Item);
                    (move.Recovery ? recovery : inventory).GetAllItems().Add(move.Item);
                }
                Notify(inventory);
            }
            catch (Exception error)
            {
                inventory.GetAllItems().Clear(); inventory.GetAllItems().AddRange(originalInventory);
                recovery.GetAllItems().Clear(); recovery.GetAllItems().AddRange(originalRecovery);
                if (consumed == null) player.m_customData.Remove(BackupConsumed); else player.m_customData[BackupConsumed] = consumed;
                if (originalEligible == null) player.m_customData.Remove(BackupEligible); else player.m_customData[BackupEligible] = originalEligible;
                Plugin.LoadError = "Backup restoration interrupted; records restored and saving blocked: " + error.Message;
                throw;
            }
            Plugin.Warn("Restored a slot snapshot. Verify the recovered items before continuing.");
        }

        // Decode an explicit payload without permitting hostile item counts.
        internal static Inventory Decode(string payload, string name, int width, int height)
        {
            // Payloads longer than this limit are refused before base64 decoding.
            if (payload.Length > 22369624) throw new FormatException("Inventory payload too large");
            var data = Convert.FromBase64String(payload);
            var inventory = new Inventory(name, null, width, height);
            // All records are read before checking. A position past the width or height, or two
            // records on one cell, rejects the whole payload.
            var records = InventoryRecords.Read(new ZPackage(data), true);
            var seen = new HashSet<int>();
            foreach (var item in records)
                if (item.m_gridPos.x >= width || item.m_gridPos.y >= height || !seen.Add(item.m_gridPos.y * width + item.m_gridPos.x))
                    throw new FormatException("Invalid or duplicate inventory coordinates");
            inventory.GetAllItems().AddRange(records);
            return inventory;
        }
        /// <summary>
        /// Serializes an inventory with its own Save into base64, the form Decode reads.
        /// </summary>
        private static string Encode(Inventory inv) { var pkg = new ZPackage(); inv.Save(pkg); return pkg.GetBase64(); }
        /// <summary>
        /// Save prefix. It sets the storage owner first so EndStorage can restore it, and refuses
        /// to save while any load or storage error is recorded. It then validates and stores the
        /// visible row count and the recovery inventory. With backups on, it writes a new
        /// hidden-slot snapshot and its fingerprint, first archiving an old snapshot it cannot
        /// confirm it produced.
        /// </summary>
        private static void Saving(Player __instance, out Player __state)
        {
            BeginStorage(__instance, out __state);
            // Block every saving path while a load or storage error is recorded.
            if (Plugin.LoadError != null)
                throw new InvalidOperationException("Character saving blocked: " + Plugin.LoadError);
            if (!pending.ContainsKey(__instance)) return;
            Validate(__instance);
            __instance.m_customData["bettertweaks_visible_rows"] = Rows.ToString(CultureInfo.InvariantCulture);
            __instance.m_customData[PendingKey] = Encode(pending[__instance]);
            if (Plugin.Settings.On("Equipment.Protections", "Slots backup enabled"))
            {
                // Preserve a different snapshot before replacing it.
                if (__instance.m_customData.TryGetValue(BackupStateKey, out var old))
                {
                    var known = false;
                    // A FormatException while hashing the old snapshot leaves it unconfirmed, so
                    // it is archived.
                    try { known = __instance.m_customData.TryGetValue(BackupProducer, out var oldProducer) && oldProducer == SlotBackup.Hash(old); } catch (FormatException) { }
                    if (!known) ArchiveBackup(__instance, old);
                }
                // Hidden items are copied with y reduced by Rows, so the 8 × 4 snapshot holds
                // internal slot coordinates that do not depend on the row count.
                var slotCopy = new Inventory("BetterTweaks backup", null, 8, 4);
                foreach (var item in __instance.GetInventory().GetAllItems().Where(i => i.m_gridPos.y >= Rows))
                { var copy = item.Clone(); copy.m_gridPos.y -= Rows; slotCopy.GetAllItems().Add(copy); }
                var innerPackage = new ZPackage(); slotCopy.Save(innerPackage);
                // Header: version 1, UTC time, world name or empty, item count, width 8, height 4
                // and Rows, followed by the compressed inventory.
                var package = new ZPackage(); package.Write(1); package.Write(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture));
                package.Write(ZNet.instance == null ? "" : ZNet.instance.GetWorldName()); package.Write(slotCopy.NrOfItems());
                package.Write(8); package.Write(4); package.Write(Rows);
                package.WriteCompressed(innerPackage);
                var serialized = package.GetBase64();
                var fingerprint = SlotBackup.Hash(serialized);
                __instance.m_customData[BackupStateKey] = serialized;
                __instance.m_customData[BackupProducer] = fingerprint;
                // Newly lost items request one upgrade. Empty hidden sections never consume history.
                if (slotCopy.NrOfItems() > 0 && !__instance.IsDead()) __instance.m_customData[BackupEligible] = fingerprint;
                else __instance.m_customData.Remove(BackupEligible);
            }
        }

        /// <summary>
        /// Placement rule for any inventory: player inventories use the slot rules, and other
        /// inventories only the grid bounds.
        /// </summary>
        internal static bool CanPlaceIn(Inventory inventory, ItemDrop.ItemData candidate, Vector2i position, IEnumerable<ItemDrop.ItemData> remaining)
        {
            if (players.TryGetValue(inventory, out var player)) return CanPlace(player, candidate, position, remaining);
            return position.x >= 0 && position.y >= 0 && position.x < inventory.GetWidth() && position.y < inventory.GetHeight();
        }

        /// <summary>
        /// After a drop, items in a player inventory's hidden rows record their slot and items in
        /// visible rows lose any assignment. Untracked inventories and null items are left alone.
        /// </summary>
        internal static void AssignmentFor(Inventory inventory, ItemDrop.ItemData moved)
        {
            if (moved == null || !players.TryGetValue(inventory, out var player)) return;
            if (moved.m_gridPos.y >= LayoutFor(player).Rows) Assign(player, moved);
            else ClearAssignment(moved);
        }
    }
}
