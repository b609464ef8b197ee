using System.Collections.Generic;
using System.IO;

namespace BetterTweaks.Persistence;

/// <summary>
/// Reads the record list that Inventory.Save writes. The whole list is parsed before it is
/// returned, so a corrupt payload throws before a caller touches a live inventory.
/// </summary>
internal static class InventoryRecords
{
    /// <summary>
    /// Strict payloads hold at most the 8 x 256 cells of the recovery store.
    /// </summary>
    private const int MaxRecords = 2048;

    /// <summary>
    /// Same item, quality and world level, as the game matches stacks. Stack space is the
    /// caller's check.
    /// </summary>
    internal static bool CanStack(ItemDrop.ItemData item, ItemDrop.ItemData target) =>
        item.m_shared.m_name == target.m_shared.m_name && item.m_quality == target.m_quality && item.m_worldLevel == target.m_worldLevel;

    /// <summary>
    /// Strict mode is for payloads from custom data or archives: it also rejects record counts
    /// above MaxRecords, empty stacks and negative cells. Unknown prefabs are read and skipped,
    /// as the game does.
    /// </summary>
    internal static List<ItemDrop.ItemData> Read(ZPackage pkg, bool strict)
    {
        if (pkg.ReadInt() != 1) throw new InvalidDataException("Unsupported inventory record version");
        int count = pkg.ReadInt();
        if (count < 0 || strict && count > MaxRecords) throw new InvalidDataException("Invalid inventory record count " + count);
        var items = new List<ItemDrop.ItemData>();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString(); int stack = pkg.ReadInt(); float durability = pkg.ReadSingle();
            var position = new Vector2i(pkg.ReadInt(), pkg.ReadInt()); bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt(); long crafterID = pkg.ReadLong(); string crafterName = pkg.ReadString();
            int entries = pkg.ReadInt();
            if (entries < 0) throw new InvalidDataException("Invalid custom data count " + entries);
            var customData = new Dictionary<string, string>();
            for (int n = 0; n < entries; n++) { string key = pkg.ReadString(); customData[key] = pkg.ReadString(); }
            int worldLevel = pkg.ReadInt(); bool pickedUp = pkg.ReadBool();
            if (strict && (stack < 1 || position.x < 0 || position.y < 0)) throw new InvalidDataException("Invalid inventory record for " + name);
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null) continue;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = stack; item.m_durability = durability; item.m_gridPos = position; item.m_equipped = equipped;
            item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName;
            item.m_customData = customData; item.m_worldLevel = worldLevel; item.m_pickedUp = pickedUp;
            items.Add(item);
        }
        return items;
    }
}
