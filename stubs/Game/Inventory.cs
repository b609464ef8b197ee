// Stand-in for Valheim's Inventory (assembly_valheim): items on a width x height grid.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

public class Inventory
{
    public Action m_onChanged;
    private readonly List<ItemData> m_inventory = new List<ItemData>();
    private int m_width, m_height;
    private float m_totalWeight;

    /// <summary>
    /// The name and background sprite passed in are dropped here, unlike the game's Inventory,
    /// which keeps them for the grid's title and backdrop.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }

    public List<ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) => m_height = height;
    public int NrOfItems() => m_inventory.Count;
    public float GetTotalWeight() => m_totalWeight;
    public bool ContainsItem(ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Any(i => i.m_shared.m_name == name);
    public ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public float SlotsUsedPercentage() => m_inventory.Count * 100f / (m_width * m_height);

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
            for (int x = 0; x < m_width; x++)
            {
                int y = topFirst ? row : m_height - 1 - row;
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
        return new Vector2i(-1, -1);
    }

    private static bool CanStack(ItemData item, ItemData stack) =>
        item != stack && !stack.m_equipped && stack.m_shared.m_maxStackSize > 1 && stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality;

    public bool CanAddItem(ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int free = m_inventory.Where(i => CanStack(item, i)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        return free + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    public bool AddItem(ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (ItemData stack in m_inventory.Where(i => CanStack(item, i)))
        {
            int add = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += add; item.m_stack -= add;
        }
        while (item.m_stack > item.m_shared.m_maxStackSize)
        {
            ItemData part = item.Clone(); part.m_stack = item.m_shared.m_maxStackSize; item.m_stack -= part.m_stack;
            part.m_gridPos = FindEmptySlot(true); m_inventory.Add(part);
        }
        if (item.m_stack > 0) { item.m_gridPos = FindEmptySlot(true); m_inventory.Add(item); }
        Changed();
        return true;
    }

    public bool AddItem(ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || item.m_stack > item.m_shared.m_maxStackSize) return false;
        ItemData occupant = GetItemAt(pos.x, pos.y);
        if (occupant == null) { item.m_gridPos = pos; m_inventory.Add(item); }
        else if (CanStack(item, occupant) && occupant.m_stack + item.m_stack <= occupant.m_shared.m_maxStackSize) occupant.m_stack += item.m_stack;
        else return false;
        Changed();
        return true;
    }

    public bool AddItem(ItemData item, int amount, int x, int y, bool notify = true)
    {
        if (item == null || amount <= 0 || item.m_equipped || ContainsItem(item) || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemData occupant = GetItemAt(x, y);
        if (occupant != null && !CanStack(item, occupant)) return false;
        int space = Math.Min(amount, occupant == null ? item.m_shared.m_maxStackSize : occupant.m_shared.m_maxStackSize - occupant.m_stack);
        if (space <= 0) return false;
        item.m_stack -= space;
        if (occupant != null) occupant.m_stack += space;
        else { ItemData part = item.Clone(); part.m_stack = space; part.m_gridPos = new Vector2i(x, y); m_inventory.Add(part); }
        if (notify) Changed();
        return space == amount;
    }

    public ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool cheated, bool pickedUp, bool dropIfFullInv)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null || stack <= 0) return null;
        ItemData item = drop.m_itemData.Clone(); item.m_dropPrefab = prefab; item.m_stack = stack; item.m_quality = quality; item.m_variant = variant;
        item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_worldLevel = Game.m_worldLevel; item.m_cheated = cheated; item.m_pickedUp = pickedUp; item.m_durability = item.GetMaxDurability();
        if (position.x >= 0 ? AddItem(item, position) : AddItem(item)) return item;
        if (!dropIfFullInv || Player.m_localPlayer == null) return null;
        ItemDrop.DropItem(item, stack, Player.m_localPlayer.transform.position + Vector3.up, Quaternion.identity);
        return item;
    }

    public bool RemoveItem(ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    private static bool Matches(ItemData item, string name, int quality, bool matchWorldLevel) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => m_inventory.Where(i => Matches(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => Matches(i, name, -1, matchWorldLevel));

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemData item in m_inventory.Where(i => Matches(i, name, itemQuality, worldLevelBased)).ToArray())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take; amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void MoveItemToThis(Inventory fromInventory, ItemData item)
    {
        if (!CanAddItem(item) || !fromInventory.m_inventory.Remove(item)) return;
        item.m_equipped = false;
        AddItem(item);
        fromInventory.Changed();
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemData item, int amount, int x, int y)
    {
        if (!fromInventory.ContainsItem(item)) return false;
        bool all = AddItem(item, amount, x, y);
        if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
        return all;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemData item in fromInventory.m_inventory.ToArray()) MoveItemToThis(fromInventory, item);
    }

    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        foreach (ItemData item in fromInventory.m_inventory.Where(i => !i.m_equipped && ContainsItemByName(i.m_shared.m_name)).ToArray())
        {
            int before = item.m_stack;
            MoveItemToThis(fromInventory, item);
            if (!fromInventory.ContainsItem(item)) moved += before;
        }
        if (message && Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
        return moved;
    }

    public void MoveInventoryToGrave(Inventory original)
    {
        foreach (ItemData item in original.m_inventory)
        {
            item.m_equipped = false;
            Vector2i pos = item.m_gridPos;
            if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) item.m_gridPos = FindEmptySlot(true);
            m_inventory.Add(item);
        }
        original.m_inventory.Clear();
        original.Changed();
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack); pkg.Write(item.m_durability); pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped); pkg.Write(item.m_quality); pkg.Write(item.m_variant); pkg.Write(item.m_crafterID); pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> entry in item.m_customData) { pkg.Write(entry.Key); pkg.Write(entry.Value); }
            pkg.Write(item.m_worldLevel); pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg) => Load(pkg, true);

    public void Load(ZPackage pkg, bool notify)
    {
        // The version number is read and then ignored, so only the layout Save writes can be read
        // back; the game's Load branches on this number to read the fields of older saves.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt(); float durability = pkg.ReadSingle(); int x = pkg.ReadInt(), y = pkg.ReadInt();
            bool equipped = pkg.ReadBool(); int quality = pkg.ReadInt(), variant = pkg.ReadInt(); long crafterID = pkg.ReadLong(); string crafterName = pkg.ReadString();
            Dictionary<string, string> customData = new Dictionary<string, string>();
            for (int n = pkg.ReadInt(); n > 0; n--) { string key = pkg.ReadString(); customData[key] = pkg.ReadString(); }
            int worldLevel = pkg.ReadInt(); bool pickedUp = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null) continue;
            ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = stack; item.m_durability = durability; item.m_gridPos = new Vector2i(x, y); item.m_equipped = equipped;
            item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_customData = customData;
            item.m_worldLevel = worldLevel; item.m_pickedUp = pickedUp;
            m_inventory.Add(item);
        }
        if (notify) Changed(); else UpdateTotalWeight();
    }

    private void UpdateTotalWeight() => m_totalWeight = m_inventory.Sum(i => i.GetWeight(-1));

    private void Changed(bool keepWeight = false, bool silent = false)
    {
        if (!keepWeight) UpdateTotalWeight();
        if (!silent) m_onChanged?.Invoke();
    }
}
