/*
 * Tests drive the inventory slot feature through a running host, a spawned local player and the
 * game's own inventory, save, death, console and dialog calls, then check grid positions, counts,
 * log lines and custom data. Each test builds its own host from a config text, usually starting
 * from Slots so that equipment and quick slots are on. Item and Put build items and place them
 * directly, so tests can fill exact cells or put items where the game would not. With 4 visible
 * rows, rows 0–3 are the grid, quick cells sit in row 4 and equipment slots begin at row 5.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using BetterTweaks.Services;
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace BetterTweaks.Tests;

/// <summary>
/// Inventory slots: the plug-in started as example/ starts it, a local
/// player, and the game's own calls.
/// </summary>
public sealed class InventorySlotsTests
{
    /// <summary>
    /// Base config shared by most tests; other sections are appended to it, and tests that leave it
    /// out run with slots off.
    /// </summary>
    const string Slots = "[Equipment.Toggles]\nEnable Equipment Slots = true\nEnable Quick Slots = true\n";

    /// <summary>
    /// Clones the item data of the database prefab with that name, or of a prefab made by
    /// Host.Prefab when the database has none, so each call returns a new item with the given
    /// stack.
    /// </summary>
    static ItemDrop.ItemData Item(string name, Type type = Type.Material, int max = 1, int stack = 1)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>() ?? Host.Prefab(name, max, type);
        var item = prefab.m_itemData.Clone(); item.m_stack = stack; return item;
    }

    /// <summary>
    /// Sets the grid position and appends to the item list directly, skipping the inventory's own
    /// placement rules, so tests can fill cells or misplace items on purpose.
    /// </summary>
    static ItemDrop.ItemData Put(Player player, ItemDrop.ItemData item, int x, int y)
    { item.m_gridPos = new Vector2i(x, y); player.GetInventory().GetAllItems().Add(item); return item; }

    [Fact]
    public void ExtraRowsMakeTheBagBiggerAndTheGameSeesOnlyVisibleRows()
    {
        // With 2 extra rows the grid holds 6 rows, and 6 × 8 = 48 empty cells; the height of 10
        // also counts the slot rows.
        using var host = new Host(Slots + "[Equipment.Inventory]\nExtra Inventory Rows = 2\n"); var player = host.Spawn(); var inv = player.GetInventory();
        Assert.Equal(10, inv.GetHeight());
        Assert.Equal(48, inv.GetEmptySlots());
        for (int cell = 0; cell < 48; cell++) Put(player, Item("Stone"), cell % 8, cell / 8);
        // All 48 grid cells are full, so the game's empty slot search finds nothing, even though
        // the slot rows below still have free cells.
        Assert.Equal(new Vector2i(-1, -1), inv.FindEmptySlot(true)); Assert.False(inv.HaveEmptySlot());
        // The window draws the visible rows only.
        var gui = InventoryGui.Create(); gui.Show(null); Host.Frames(1);
        // The inventory window reads only the 6 grid rows, not the total height of 10.
        Assert.Equal(6, HarmonyLib.Traverse.Create(gui.m_playerGrid).Field<int>("m_height").Value);
        // Row 7 lies inside the slot rows while the grid is 6 rows tall, so moving the grid will
        // have to move the helmet.
        var helmet = Put(player, Item("Helmet", Type.Helmet), 0, 7);
        // The game asks for 6 rows: 8 with the 2 extra, the helmet keeps its slot 2 rows lower.
        player.SetInventorySize(6);
        // 6 + 2 = 8 grid rows, which with the slot rows gives a height of 12; only the 2 new rows
        // are empty, 2 × 8 = 16; the helmet shifts from y 7 to y 9.
        Assert.Equal(12, inv.GetHeight()); Assert.Equal(16, inv.GetEmptySlots()); Assert.Equal(new Vector2i(0, 9), helmet.m_gridPos);
        // The value stored under the game's key is the 6 that was asked for, not the 8 that is
        // used.
        Assert.True(player.TryGetUniqueKeyValue("invrows", out var rows)); Assert.Equal("6", rows);
        Assert.Equal(8, HarmonyLib.Traverse.Create(gui).Field<int>("m_inventoryRows").Value);
    }

    [Fact]
    public void InsertionAndPickupUseTheCellsEachKindMayUse()
    {
        using var host = new Host(Slots + "[Equipment.Logging]\nLogging Enabled = true\n"); var player = host.Spawn(); var inv = player.GetInventory();
        var helmet = Item("Helmet", Type.Helmet); Assert.True(inv.AddItem(helmet));
        // The first free equipment slot is at (0,5), just below the quick row at 4, and the slot
        // name is stored in the item's custom data; adding an item does not equip it.
        Assert.Equal(new Vector2i(0, 5), helmet.m_gridPos); Assert.Equal("Helmet", helmet.m_customData["bettertweaks_slot"]); Assert.False(helmet.m_equipped);
        // Weapons go into the grid, not a slot, and the log line checked next needs logging to be
        // on in the config.
        var sword = Item("Sword", Type.OneHandedWeapon); Assert.True(inv.AddItem(sword)); Assert.Equal(new Vector2i(0, 0), sword.m_gridPos);
        Assert.Contains("Info: Inserted 1 $Sword for 1.", host.Log);
        // Only what fits moves: 20 of 50 into an empty cell of a stack of 20.
        var wood = Item("Wood", Type.Material, 20, 50); Assert.False(inv.AddItem(wood, 50, 1, 0));
        Assert.Equal(30, wood.m_stack); Assert.Equal(20, inv.GetItemAt(1, 0).m_stack);
        // The sword sits at (0,0) and the wood at (1,0), so cells 2 to 31 fill the rest of the 4 ×
        // 8 grid.
        for (int cell = 2; cell < 32; cell++) Put(player, Item("Stone"), cell % 8, cell / 8);
        var stone = Item("Stone"); int count = inv.NrOfItems();
        // The free quick cells still count for CanAddItem, even though the grid is full.
        Assert.True(inv.CanAddItem(stone));
        // Picked up items never go into the free quick cells: the stone stays on the ground.
        var drop = ItemDrop.DropItem(stone, 1, player.transform.position, Quaternion.identity);
        // The collider and the item layer make the drop something the player can pick up during
        // the coming frames.
        drop.gameObject.AddComponent<SphereCollider>(); drop.gameObject.layer = LayerMask.NameToLayer("item");
        Host.Frames(2);
        // After two frames the drop still exists, so auto pickup skipped the free quick cells.
        Assert.True(drop); Assert.Equal(count, inv.NrOfItems());
        // Freeing grid cell (7,3) lets the drop be picked up into it: the drop is destroyed and
        // the count is back where it was.
        inv.RemoveItem(inv.GetItemAt(7, 3)); Host.Frames(2);
        Assert.False(drop); Assert.Equal(count, inv.NrOfItems()); Assert.NotNull(inv.GetItemAt(7, 3));
        // Six stones added by hand fill the six quick cells in row 4, after which no slot is left
        // for a stone.
        for (int x = 0; x < 6; x++) Assert.True(inv.AddItem(Item("Stone")));
        Assert.False(inv.CanAddItem(stone)); Assert.False(inv.AddItem(stone)); Assert.Equal(count + 6, inv.NrOfItems());
        // Stack all takes from the visible grid, never from the quick and equipment rows.
        inv.GetAllItems().Clear(); Put(player, Item("Wood", stack: 5), 0, 0); var quick = Put(player, Item("Wood", stack: 5), 0, 4);
        var chest = new Inventory("Chest", null, 8, 4); chest.AddItem(Item("Wood"));
        // StackAll returns the 5 it moved from the grid stack; the quick stack keeps its 5 and is
        // the only item left.
        Assert.Equal(5, chest.StackAll(inv, false)); Assert.Equal(new[] { quick }, inv.GetAllItems()); Assert.Equal(5, quick.m_stack);
    }

    /// <summary>
    /// A console component on a new object, used by the command tests through Typed.
    /// </summary>
    static Terminal Console() => new GameObject("Console").AddComponent<Console>();

    /// <summary>
    /// Clears the chat buffer first, so the joined result holds only the output of this one
    /// command.
    /// </summary>
    static string Typed(Terminal console, string line) { console.m_chatBuffer.Clear(); console.TryRunCommand(line); return string.Join("\n", console.m_chatBuffer); }

    [Fact]
    public void ValidationMovesAMisplacedItemToTheGridOrRecoveryAndSavesRecovery()
    {
        using var host = new Host(Slots); var player = host.Spawn(); var inv = player.GetInventory(); var console = Console();
        // Row 5 is an equipment slot, and a sword has no place there.
        var sword = Put(player, Item("Sword", Type.OneHandedWeapon), 0, 5);
        // The misplaced sword is moved to the first free grid cell, (0,0).
        Assert.Equal("Slot validation complete; overflow is available in recovery.", Typed(console, "bettertweaks_validate"));
        Assert.Equal(new Vector2i(0, 0), sword.m_gridPos);
        // Together with the sword at (0,0), these stones fill all 32 grid cells.
        for (int cell = 1; cell < 32; cell++) Put(player, Item("Stone"), cell % 8, cell / 8);
        var axe = Put(player, Item("Axe", Type.OneHandedWeapon), 0, 5);
        Typed(console, "bettertweaks_validate");
        var recovery = InventorySlots.RecoveryFor(player);
        // With no grid cell free, the axe leaves the inventory for the recovery container, and the
        // 32 grid items stay put.
        Assert.DoesNotContain(axe, inv.GetAllItems()); Assert.Equal(new[] { axe }, recovery.GetAllItems()); Assert.Equal(32, inv.NrOfItems());
        player.Save(new ZPackage());
        var saved = new ZPackage(); recovery.Save(saved);
        // Saving the player writes the recovery container's saved bytes, base64 encoded, into the
        // player's custom data under the pending key.
        Assert.Equal(saved.GetBase64(), player.m_customData["lorrira.bettertweaks.pending.v1"]);
    }

    [Fact]
    public void ACharacterSavedWithSlotsLoadsThemBackAndABrokenRecordChangesNothing()
    {
        byte[] bytes;
        using (var first = new Host(Slots))
        {
            // The helmet goes to its slot at (0,5) while 4 rows are visible.
            var player = first.Spawn(); Assert.True(player.GetInventory().AddItem(Item("Helmet", Type.Helmet)));
            Put(player, Item("Sword", Type.OneHandedWeapon), 3, 2);
            var saved = new ZPackage(); player.Save(saved); bytes = saved.GetArray();
            // The visible row count at save time is stored so that a later load can tell how far
            // slot items have to move.
            Assert.Equal("4", player.m_customData["bettertweaks_visible_rows"]);
        }
        // Loaded with 2 extra rows, the helmet keeps its slot two rows lower.
        using var host = new Host(Slots + "[Equipment.Inventory]\nExtra Inventory Rows = 2\n"); var again = host.Spawn(); Item("Helmet", Type.Helmet); Item("Sword", Type.OneHandedWeapon);
        again.Load(new ZPackage(bytes));
        // 5 + 2 = 7: the helmet moves down with the slot rows, while the sword at (3,2) stays in
        // the grid and has no slot key.
        Assert.Equal(new[] { "$Helmet 0,7 Helmet", "$Sword 3,2 " }, again.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + " " + i.m_gridPos + " " + i.m_customData.GetValueOrDefault("bettertweaks_slot")));
        var before = again.GetInventory().GetAllItems().ToArray();
        // Only the first 40 bytes of the save are passed, so loading the inventory fails.
        var load = Assert.Throws<InvalidOperationException>(() => again.Load(new ZPackage(bytes[..40])));
        Assert.StartsWith("Player inventory cannot be loaded safely: ", load.Message);
        // A failed load throws without changing any item, and after that Save also throws rather
        // than writing a player that did not load.
        Assert.Equal(before, again.GetInventory().GetAllItems());
        Assert.Throws<InvalidOperationException>(() => again.Save(new ZPackage()));
    }

    [Fact]
    public void SlotSnapshotsAreSavedArchivedAndRestoredByHand()
    {
        using var host = new Host(Slots); var player = host.Spawn(); var inv = player.GetInventory(); var console = Console();
        var helmet = Item("Helmet", Type.Helmet); inv.AddItem(helmet);
        player.Save(new ZPackage());
        // Every save leaves a slot snapshot in the player's custom data.
        Assert.NotEmpty(player.m_customData["bettertweaks_backup"]);
        // A snapshot that this character did not produce is archived before the next save replaces it.
        player.m_customData["lorrira.bettertweaks.backup.producer.v1"] = "imported";
        player.Save(new ZPackage());
        var hash = Typed(console, "bettertweaks_backups");
        // The backups command prints the archive hash as 64 upper case hex digits.
        Assert.Matches("^[0-9A-F]{64}$", hash);
        // The helmet is lost; the player restores the archived snapshot from the console.
        player.DropItem(inv, helmet, 1); Assert.Equal(0, inv.NrOfItems());
        // The hash is passed in lower case, so the restore command accepts either case.
        Assert.Equal("Slot backup restored.", Typed(console, "bettertweaks_restorebackup " + hash.ToLowerInvariant()));
        Assert.Equal("$Helmet 0,5 Helmet", string.Join(";", inv.GetAllItems().Select(i => i.m_shared.m_name + " " + i.m_gridPos + " " + i.m_customData["bettertweaks_slot"])));
        // With no argument, or with a value that is not a 64-digit hash, nothing is restored and a
        // message explains why.
        Assert.StartsWith("No backup restored: ", Typed(console, "bettertweaks_restorebackup"));
        Assert.Equal("Expected a 64-character archive hash from bettertweaks_backups.", Typed(console, "bettertweaks_restorebackup ../x"));
    }

    /// <summary>
    /// The game's grave prefab: a container with a tombstone.
    /// </summary>
    static GameObject GravePrefab(int width = 8)
    {
        // The container is set up while the object is inactive, so the width is already in place
        // when the object is turned on.
        var grave = new GameObject("Grave"); grave.SetActive(false); grave.AddComponent<Container>().m_width = width; grave.AddComponent<TombStone>(); grave.SetActive(true);
        return grave;
    }

    /// <summary>
    /// The player is killed and leaves a grave; its inventory is returned.
    /// </summary>
    static Inventory Die(Player player)
    {
        var prefab = GravePrefab(); player.m_tombstone = prefab;
        player.Damage(new HitData { m_damage = { m_blunt = 1000 } }); Assert.True(player.IsDead());
        // The grave found is the only container other than the prefab, which lies in the scene as
        // well.
        return UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.gameObject != prefab).GetInventory();
    }

    [Fact]
    public void SlotItemsStayWithThePlayerOnDeathAndAreWornAgainOnRespawn()
    {
        using var host = new Host(Slots + "[Equipment.Gravestone]\nDont drop equipment on death = true\n"); var player = host.Spawn(); var inv = player.GetInventory();
        var helmet = Item("Helmet", Type.Helmet); inv.AddItem(helmet); player.EquipItem(helmet);
        var sword = Item("Sword", Type.OneHandedWeapon); inv.AddItem(sword); player.EquipItem(sword);
        var grave = Die(player);
        // With Dont drop equipment on death on, the equipped sword goes to the grave, while the
        // helmet stays in its slot at (0,5) but is no longer worn.
        Assert.Equal(new[] { sword }, grave.GetAllItems()); Assert.Equal(new[] { helmet }, inv.GetAllItems());
        Assert.Equal(new Vector2i(0, 5), helmet.m_gridPos); Assert.False(player.IsItemEquiped(helmet));
        player.OnSpawned(false);
        // Respawning puts the kept helmet back on and removes its retained marker from the custom
        // data.
        Assert.True(player.IsItemEquiped(helmet)); Assert.False(helmet.m_customData.ContainsKey("lorrira.bettertweaks.retained"));
    }

    [Fact]
    public void GravesHoldTheLargestBagAndFitIsCheckedSlotAware()
    {
        using var host = new Host(Slots); var player = host.Spawn(); var inv = player.GetInventory();
        var graveObject = UnityEngine.Object.Instantiate(GravePrefab()); var grave = graveObject.GetComponent<Container>();
        // An instantiated grave built with width 8 gets a height of 13, and its inventory has the
        // same height.
        Assert.Equal(13, grave.m_height); Assert.Equal(13, grave.GetInventory().GetHeight());
        // With width 6 the height is 18 instead.
        Assert.Equal(18, GravePrefab(6).GetComponent<Container>().m_height);
        // 38 stones fill the 32 grid cells and the 6 quick cells in row 4.
        for (int cell = 0; cell < 38; cell++) Put(player, Item("Stone"), cell % 8, cell / 8);
        var helmet = Item("Helmet", Type.Helmet); grave.GetInventory().AddItem(helmet);
        // The grid and the quick slots are full, but the helmet has its slot.
        Assert.True(graveObject.GetComponent<TombStone>().EasyFitInInventory(player));
        grave.GetInventory().AddItem(Item("Axe", Type.OneHandedWeapon));
        // The axe has no slot kind and the grid is full, so the grave no longer fits.
        Assert.False(graveObject.GetComponent<TombStone>().EasyFitInInventory(player));
        inv.GetAllItems().Clear(); Assert.True(graveObject.GetComponent<TombStone>().EasyFitInInventory(player));
        // The helmet is removed and added again so the grave inventory picks up its new weight of
        // 400.
        helmet.m_shared.m_weight = 400; grave.GetInventory().RemoveItem(helmet); grave.GetInventory().AddItem(helmet);
        // Space alone is not enough: the check also fails on the weight.
        Assert.False(graveObject.GetComponent<TombStone>().EasyFitInInventory(player));
    }

    [Fact]
    public void ArmorAndWeaponsTakenFromTheGraveAreWornAgain()
    {
        // Both pickup options are on: armor is put on again, and the weapon and shield are
        // equipped.
        using var host = new Host(Slots + "[Equipment.Gravestone]\nInstantly re-equip armor on pickup = true\nAuto-equip weapon and shield on pickup = true\n");
        var player = host.Spawn(); var inv = player.GetInventory();
        var helmet = Item("Helmet", Type.Helmet); inv.AddItem(helmet); player.EquipItem(helmet);
        var sword = Item("Sword", Type.OneHandedWeapon); inv.AddItem(sword); player.EquipItem(sword);
        var grave = Die(player);
        // Nothing stays with the player here, so both items end up in the grave.
        Assert.Equal(2, grave.NrOfItems()); Assert.Equal(0, inv.NrOfItems());
        var respawned = host.Spawn(); respawned.OnSpawned(false);
        // Taking everything from the grave puts the helmet back in its slot and equips both items.
        respawned.GetInventory().MoveAll(grave);
        Assert.Equal(new Vector2i(0, 5), helmet.m_gridPos);
        Assert.True(respawned.IsItemEquiped(helmet)); Assert.True(respawned.IsItemEquiped(sword));
        // No weapon and shield marker is left on the sword after it is equipped again.
        Assert.False(sword.m_customData.ContainsKey("bettertweaks_weaponshield"));
    }

    [Fact]
    public void CosmeticsLoadedWhileCosmeticSlotsAreOffAreStagedAndDroppedOnSpawn()
    {
        byte[] bytes;
        using (var first = new Host(Slots + "[Equipment]\nCosmetic Slots = true\n"))
        {
            // Row 7 is a cosmetic slot while cosmetic slots are on.
            var player = first.Spawn(); Put(player, Item("Helmet", Type.Helmet), 0, 7);
            var saved = new ZPackage(); player.Save(saved); bytes = saved.GetArray();
        }
        using var host = new Host(Slots); var again = host.Spawn(); Item("Helmet", Type.Helmet);
        again.Load(new ZPackage(bytes));
        // Loaded with cosmetic slots off, the cosmetic item is held in recovery, unworn, and
        // marked to be dropped.
        var staged = Assert.Single(InventorySlots.RecoveryFor(again).GetAllItems());
        Assert.Equal(0, again.GetInventory().NrOfItems()); Assert.False(staged.m_equipped);
        Assert.Equal("true", staged.m_customData["lorrira.bettertweaks.dropCosmetic"]);
        again.transform.position = new Vector3(10, 0, 0);
        // The drop happens on spawn, not on load, so the player's position is set first.
        again.OnSpawned(false);
        Assert.Equal(0, InventorySlots.RecoveryFor(again).NrOfItems());
        // The dropped helmet is found at (10,1,1), near the player at (10,0,0), and its drop
        // marker has been removed.
        var drop = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(d => d.transform.position == new Vector3(10, 1, 1));
        Assert.Equal("$Helmet", drop.m_itemData.m_shared.m_name); Assert.False(drop.m_itemData.m_customData.ContainsKey("lorrira.bettertweaks.dropCosmetic"));
    }

    [Fact]
    public void ConsoleCommandsReportAndActOnTheLocalPlayer()
    {
        using var host = new Host(Slots); var player = host.Spawn(); var console = Console(); var inv = player.GetInventory();
        var commands = HarmonyLib.Traverse.Create(typeof(Terminal)).Field<Dictionary<string, Terminal.ConsoleCommand>>("commands").Value;
        // Every command the plug-in adds is registered as a cheat.
        Assert.All(new[] { "bettertweaks_validate", "invcheck", "bettertweaks_backups", "bettertweaks_restorebackup", "breakequipment", "dropall" }, c => Assert.True(commands[c].IsCheat));
        var sword = Item("Sword", Type.OneHandedWeapon); sword.m_shared.m_useDurability = true; inv.AddItem(sword); player.EquipItem(sword);
        // The report lists the size, the stack count, the visible rows and the recovery count,
        // then one line per item with its count, cell, area and equipped flag.
        Assert.Equal("Inventory 8x8, 1 stacks; visible rows 4; recovery 0\n$Sword x1 at 0,0, grid [equipped]", Typed(console, "invcheck"));
        Assert.Equal("No archived slot backups.", Typed(console, "bettertweaks_backups"));
        // The durability flag is set on the sword so that breakequipment has durability to set to
        // 0.
        Typed(console, "breakequipment"); Assert.Equal(0, sword.m_durability);
        Typed(console, "dropall"); Assert.Equal(0, inv.NrOfItems());
        // The sword's drop is a new object, not the database prefab.
        Assert.Contains(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.m_itemData.m_shared.m_name == "$Sword" && d.gameObject != ObjectDB.instance.GetItemPrefab("Sword"));
        // While Plugin.LoadError is set, commands print it instead of running; it is cleared again
        // at once for the tests after this one.
        Plugin.LoadError = "blocked"; Assert.Equal("blocked", Typed(console, "invcheck")); Plugin.LoadError = null;
        Player.m_localPlayer = null; Assert.Equal("No local player", Typed(console, "invcheck"));
    }

    [Fact]
    public void TheTextsDialogShowsOrHidesThePluginsSaveData()
    {
        // Host is built without config text, so View Debug Save Data starts out false.
        using var host = new Host(); var player = host.Spawn(); player.m_customData["bettertweaks_visible_rows"] = "4"; player.m_customData["note"] = "x";
        var known = HarmonyLib.Traverse.Create(player).Field<Dictionary<string, string>>("m_knownTexts").Value; known["Lore"] = "a"; known["<|>bettertweaks"] = "b";
        var dialog = new GameObject("Texts").AddComponent<TextsDialog>(); var texts = HarmonyLib.Traverse.Create(dialog).Field<List<TextsDialog.TextInfo>>("m_texts").Value;
        dialog.UpdateTextsList();
        // Both the plug-in's custom data and the known text whose topic starts with <|> are
        // hidden, so only Lore is listed.
        Assert.Equal(new[] { "Lore" }, texts.Select(t => t.m_topic));
        // The setting is changed in the config file on disk and then reloaded, the way a user edit
        // would arrive.
        System.IO.File.WriteAllText(host.ConfigPath, System.IO.File.ReadAllText(host.ConfigPath).Replace("View Debug Save Data = false", "View Debug Save Data = true")); host.Plugin.Config.Reload();
        dialog.UpdateTextsList();
        // Once shown, the plug-in's custom data entries are added, but the unrelated "note" entry
        // is not.
        Assert.Equal(new[] { "Lore a", "<|>bettertweaks b", "bettertweaks_visible_rows 4" }, texts.Select(t => t.m_topic + " " + t.m_text));
    }

    [Fact]
    public void CarryWeightUsesTheConfiguredBaseAndEffectBonus()
    {
        using var host = new Host("[Player]\nbaseMaximumWeight = 400\nbaseMegingjordBuff = 250\n"); var player = host.Spawn();
        Assert.Equal(400, player.GetMaxCarryWeight());
        var belt = ScriptableObject.CreateInstance<SE_Stats>(); belt.name = "Belt"; belt.m_addMaxCarryWeight = 150; player.GetSEMan().AddStatusEffect(belt);
        // The configured bonus replaces the effect's 150: 400 + 250 = 650, and the player's own
        // m_maxCarryWeight field keeps 300.
        Assert.Equal(650, player.GetMaxCarryWeight()); Assert.Equal(300, player.m_maxCarryWeight);
    }

    [Fact]
    public void TurningASlotKindOffMovesItsItemsAndLosesNone()
    {
        // The pass with full set fills the whole grid, so the items that lose their slots have
        // nowhere to go but recovery.
        foreach (var full in new[] { false, true })
        {
            byte[] bytes;
            using (var first = new Host(Slots))
            {
                // The helmet takes its slot at (0,5) and the sword is put in the quick row at
                // (2,4).
                var player = first.Spawn(); player.GetInventory().AddItem(Item("Helmet", Type.Helmet)); Put(player, Item("Sword", Type.OneHandedWeapon), 2, 4);
                if (full) for (int cell = 0; cell < 32; cell++) Put(player, Item("Stone"), cell % 8, cell / 8);
                var saved = new ZPackage(); player.Save(saved); bytes = saved.GetArray();
            }
            // Slots are off in this host; the Item calls only create the prefabs before Load.
            using var host = new Host(); var again = host.Spawn(); Item("Helmet", Type.Helmet); Item("Sword", Type.OneHandedWeapon); Item("Stone");
            again.Load(new ZPackage(bytes));
            var recovery = InventorySlots.RecoveryFor(again).GetAllItems(); var inv = again.GetInventory().GetAllItems();
            // Without full, both items fit in the grid; with full, the 32 stones keep the grid and
            // the helmet and sword go to recovery.
            Assert.Equal(full ? 32 : 2, inv.Count); Assert.Equal(full ? 2 : 0, recovery.Count);
            Assert.Equal(new[] { "$Helmet", "$Sword" }, inv.Concat(recovery).Select(i => i.m_shared.m_name).Where(n => n != "$Stone").OrderBy(n => n));
            // No item stays below the 4 grid rows or keeps its slot key, and no item is lost.
            Assert.All(inv, i => Assert.True(i.m_gridPos.y < 4 && !i.m_customData.ContainsKey("bettertweaks_slot")));
        }
    }
}
