using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace BetterTweaks.Persistence;

/// <summary>
/// A decoded slot snapshot: base64 of version 1, UTC time, world, item count, 8, 4, rows, then
/// the compressed 8 x 4 inventory of hidden-band items with y rebased to 0..3.
/// </summary>
internal sealed class SlotBackup
{
    internal string Fingerprint;
    internal List<ItemDrop.ItemData> Items;

    /// <summary>
    /// Upper-case SHA-256 hex of the decoded payload. Text that is not base64 throws
    /// FormatException.
    /// </summary>
    internal static string Hash(string serialized)
    {
        using (var algorithm = SHA256.Create())
            return BitConverter.ToString(algorithm.ComputeHash(Convert.FromBase64String(serialized))).Replace("-", "");
    }

    /// <summary>
    /// Throws on anything that does not decode: a wrong header, a hostile count, a record
    /// outside 8 x 4 or two records on one cell.
    /// </summary>
    internal static SlotBackup Read(string serialized)
    {
        var package = new ZPackage(Convert.FromBase64String(serialized));
        if (package.ReadInt() != 1) throw new FormatException("Unsupported slot backup version");
        package.ReadString(); package.ReadString();
        int count = package.ReadInt(), width = package.ReadInt(), height = package.ReadInt(); package.ReadInt();
        if (width != 8 || height != 4 || count < 0 || count > 32) throw new FormatException("Invalid slot backup header");
        var items = InventoryRecords.Read(package.ReadCompressedPackage(), true);
        var cells = new HashSet<int>();
        // Records of unknown prefabs are skipped, so fewer items than counted may remain.
        if (items.Count > count || items.Any(i => i.m_gridPos.x >= 8 || i.m_gridPos.y >= 4 || !cells.Add(i.m_gridPos.y * 8 + i.m_gridPos.x)))
            throw new FormatException("Invalid or duplicate slot backup records");
        return new SlotBackup { Fingerprint = Hash(serialized), Items = items };
    }

    /// <summary>
    /// False when the snapshot is empty, not eligible, already consumed, the hidden band is
    /// occupied, or one of its items is already in the inventory or the recovery store.
    /// </summary>
    internal bool CanRestore(string eligible, string consumed, IEnumerable<ItemDrop.ItemData> inventory, IEnumerable<ItemDrop.ItemData> recovery, bool hiddenBandOccupied) =>
        Items.Count > 0 && eligible == Fingerprint && consumed != Fingerprint && !hiddenBandOccupied &&
        !inventory.Concat(recovery).Any(present => Items.Any(item => Same(item, present)));

    /// <summary>
    /// Cell and slot markers are ignored: a moved item is still the same item. Stackable items
    /// also need the same count, so a different stack of the same kind does not block.
    /// </summary>
    private static bool Same(ItemDrop.ItemData item, ItemDrop.ItemData other) =>
        item.m_shared.m_name == other.m_shared.m_name && item.m_quality == other.m_quality && item.m_variant == other.m_variant &&
        item.m_crafterID == other.m_crafterID && item.m_crafterName == other.m_crafterName &&
        (item.m_shared.m_maxStackSize <= 1 || item.m_stack == other.m_stack);
}
