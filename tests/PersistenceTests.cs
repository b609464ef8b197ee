/*
 * Checks how saved inventory records are read back, how slot placement plans moves, when a slot
 * backup is restored and when a recycling plan is applied. Most tests build an inventory with Put,
 * turn it into bytes or custom-data entries, and then check which items, cells and stacks come
 * out. Dispose calls StandIn.Reset after every test, because xUnit makes a new instance for each
 * test and disposes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BetterTweaks.Persistence;
using BetterTweaks.Services;
using UnityEngine;
using Xunit;

namespace BetterTweaks.Tests;

/// <summary>
/// The rules of the plug-in's record reading, slot placement, slot backups and recycling plans,
/// through their callers where the plug-in has one.
/// </summary>
public sealed class PersistenceTests : IDisposable
{
    public void Dispose() => StandIn.Reset();

    /// <summary>
    /// Adds the clone straight to the list that GetAllItems returns. The given cell is used as is,
    /// even if it is taken, which lets tests build clashing or full layouts.
    /// </summary>
    static ItemDrop.ItemData Put(Inventory inventory, ItemDrop prefab, int stack, int x, int y)
    {
        var item = prefab.m_itemData.Clone(); item.m_stack = stack; item.m_gridPos = new Vector2i(x, y);
        inventory.GetAllItems().Add(item); return item;
    }

    [Fact]
    public void SavedRecordsReadBackAndACutPayloadLeavesThePlayerInventory()
    {
        using var host = new Host(); var player = host.Spawn();
        var wood = Host.Prefab("Wood", 50); var saved = new Inventory("saved", null, 8, 4);
        Put(saved, wood, 30, 2, 1);
        // This record sits between two readable ones, so skipping it shows that reading goes on
        // with the correct next record.
        Put(saved, wood, 1, 0, 0).m_dropPrefab = new GameObject("Unknown");
        var s = Put(saved, Host.Prefab("Sword"), 1, 5, 3); s.m_durability = 42; s.m_equipped = s.m_pickedUp = true; s.m_quality = 3;
        s.m_variant = 1; s.m_crafterID = 7; s.m_crafterName = "Smith"; s.m_worldLevel = 2; s.m_customData["k"] = "v";
        // The bytes are kept so that both the full read and the cut load below use the same
        // payload.
        var pkg = new ZPackage(); saved.Save(pkg); var bytes = pkg.GetArray();
        // Joins every saved field into one string, so one Assert.Equal compares whole records,
        // including the sword's crafter, variant, world level and custom data.
        static string Row(ItemDrop.ItemData i) => string.Join(" ", i.m_dropPrefab.name, i.m_shared.m_name, i.m_stack, i.m_durability, i.m_gridPos, i.m_equipped,
            i.m_quality, i.m_variant, i.m_crafterID, i.m_crafterName, string.Join(",", i.m_customData), i.m_worldLevel, i.m_pickedUp);
        // The unknown prefab's record is skipped and the record after it still lines up.
        Assert.Equal(saved.GetAllItems().Where(i => i.m_dropPrefab.name != "Unknown").Select(Row), InventoryRecords.Read(new ZPackage(bytes), false).Select(Row));
        var live = player.GetInventory(); var kept = Put(live, wood, 9, 1, 1);
        // Dropping the last four bytes cuts the final record, and Load must throw instead of
        // accepting a partial list.
        Assert.Throws<InvalidOperationException>(() => live.Load(new ZPackage(bytes[..^4])));
        // After the failed Load, the live inventory still holds only the stack it had before, at
        // 9.
        Assert.Equal(new[] { kept }, live.GetAllItems()); Assert.Equal(9, kept.m_stack);
        Assert.StartsWith("Player inventory cannot be loaded safely", Plugin.LoadError);
    }

    [Fact]
    public void PlacementNeverSharesACellAndOverflowsToRecovery()
    {
        var items = Enumerable.Range(0, 5).Select(_ => new ItemDrop.ItemData()).ToList();
        // Positions are what each item asks for, looked up by its index: two items want 5,0, one
        // wants a taken cell, one wants x = 9 and one wants 0,4.
        var wanted = new[] { new Vector2i(5, 0), new Vector2i(5, 0), new Vector2i(0, 0), new Vector2i(9, 0), new Vector2i(0, 4) };
        // Every cell from 0 to 31 is taken except 5 and 30. The expected output shows cell 30 as
        // 6,3, so cells are counted row by row across 8 columns.
        var occupied = Enumerable.Range(0, 32).Where(c => c != 5 && c != 30).ToList();
        var moves = SlotPlacement.Plan(items, 4, 1, occupied, new[] { 0 }, i => wanted[items.IndexOf(i)], 1);
        Assert.Equal(items, moves.Select(m => m.Item));
        // Traced: item 0 gets free cell 5. Item 1 asks for the same cell, now taken, and gets the
        // only other free cell, 30. Items 2 and 3 go to recovery at 1,0 and 2,0. Item 4 keeps 0,4.
        Assert.Equal(new[] { "5,0 False", "6,3 False", "1,0 True", "2,0 True", "0,4 False" }, moves.Select(m => m.Position + " " + m.Recovery));
        // With no wanted positions and these arguments, Plan throws instead of returning any
        // moves.
        Assert.Throws<InvalidOperationException>(() => SlotPlacement.Plan(items, 4, 1, occupied, Enumerable.Range(0, 7), null, 0));
    }

    [Fact]
    public void BackupWithAForeignFingerprintOrClashingCellsIsNotRestored()
    {
        using var host = new Host("[Equipment.Toggles]\nEnable Equipment Slots = true\n"); var player = host.Spawn();
        var helmet = Host.Prefab("Helmet", 1, ItemDrop.ItemData.ItemType.Helmet); var inventory = player.GetInventory();
        // Saving fills m_customData with the backup entries. Clearing the inventory afterwards
        // makes any restored item show up.
        Put(inventory, helmet, 1, 0, 5); player.Save(new ZPackage()); inventory.GetAllItems().Clear();
        const string State = "bettertweaks_backup", Producer = "lorrira.bettertweaks.backup.producer.v1", Eligible = "lorrira.bettertweaks.backup.eligible.v1";
        // A copy of the entries as saved, used to undo each change before the next case.
        var data = player.m_customData; var good = new Dictionary<string, string>(data);
        var clash = new Inventory("clash", null, 8, 4); Put(clash, helmet, 1, 0, 1); Put(clash, helmet, 1, 0, 1);
        var inner = new ZPackage(); clash.Save(inner);
        // Wraps the clashing inventory in the same envelope that a backup entry is read from. Its
        // hash then goes into both fingerprint keys, so the clash is the only reason left to
        // refuse it.
        var outer = new ZPackage(); outer.Write(1); outer.Write(""); outer.Write(""); outer.Write(2); outer.Write(8); outer.Write(4); outer.Write(4); outer.WriteCompressed(inner);
        string bad = outer.GetBase64(), hash = SlotBackup.Hash(bad);
        // Three cases: a foreign Producer fingerprint, a foreign Eligible fingerprint, and a
        // matching fingerprint on a backup whose two helmets share cell 0,1.
        foreach (var change in new Dictionary<string, string>[] { new() { [Producer] = "0" }, new() { [Eligible] = "0" }, new() { [State] = bad, [Producer] = hash, [Eligible] = hash } })
        {
            foreach (var entry in change) data[entry.Key] = entry.Value;
            InventorySlots.RestoreBackup(player);
            Assert.Empty(inventory.GetAllItems());
            // Restoring the saved entries means each case changes only one thing.
            foreach (var entry in good) data[entry.Key] = entry.Value;
        }
        // With the untouched entries, the helmet comes back at the cell it was saved in.
        InventorySlots.RestoreBackup(player);
        Assert.Equal(new Vector2i(0, 5), Assert.Single(inventory.GetAllItems()).m_gridPos);
    }

    [Fact]
    public void RecyclingRefundsWholeCraftsAndAPlanThatDoesNotFitChangesNothing()
    {
        using var host = new Host(); var player = host.Spawn(); var inventory = player.GetInventory();
        var wood = Host.Prefab("Wood", 50); var arrow = Host.Prefab("Arrow", 100); var stone = Host.Prefab("Stone");
        // One craft gives 2 arrows for 10 wood.
        var recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.m_item = arrow; recipe.m_amount = 2;
        recipe.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 10 } }; ObjectDB.instance.m_recipes.Add(recipe);
        var stack = Put(inventory, wood, 45, 0, 0); var arrows = Put(inventory, arrow, 7, 1, 0);
        // Fills cells 2 to 31 with stone, each at (cell % 8, cell / 8), so no free cell is left.
        for (int cell = 2; cell < 32; cell++) Put(inventory, stone, 1, cell % 8, cell / 8);
        // 5 of the 10 refunded wood top up the stack; the other 5 find no free cell.
        Assert.False(Recycling.Dispose(player, arrows, 5));
        // The refused plan changed nothing: all 32 items are still there and both stacks are as
        // before.
        Assert.Equal(32, inventory.GetAllItems().Count); Assert.Equal(45, stack.m_stack); Assert.Equal(7, arrows.m_stack);
        // Removing the last stone frees cell 7,3.
        inventory.GetAllItems().RemoveAt(31);
        // 5 arrows are 2 whole crafts at 50%: 2 x 5 wood, nothing for the fifth arrow.
        Assert.True(Recycling.Dispose(player, arrows, 5));
        Assert.Equal(2, arrows.m_stack); Assert.Equal(50, stack.m_stack);
        // 45 + 5 fills the wood stack to its maximum of 50, and the other 5 wood land in the freed
        // cell 7,3.
        Assert.Equal(5, Assert.Single(inventory.GetAllItems(), i => i.m_gridPos == new Vector2i(7, 3)).m_stack);
    }
}
