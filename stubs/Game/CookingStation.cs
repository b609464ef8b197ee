// Stand-in for Valheim's CookingStation, which cooks items in its slots and burns them if left (assembly_valheim).
using System;
using System.Collections.Generic;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    public enum Status { NotDone, Done, Burnt }

    [Serializable]
    public class ItemConversion { public ItemDrop m_from, m_to; public float m_cookTime = 10f; }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    /// <summary>
    /// Slot state lives only in these local arrays of four, unlike Valheim, which sizes slots from
    /// the station's attach points and keeps them in its ZDO.
    /// </summary>
    readonly string[] m_slotItems = new string[4];
    readonly float[] m_slotTimes = new float[4];
    readonly Status[] m_slotStatus = new Status[4];
    float m_lastTime = -1f;

    void Update() => UpdateCooking();

    // The player's use: the first item in the user's inventory that a conversion takes.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        ItemDrop.ItemData item = FindCookableItem(user.GetInventory());
        return item != null && OnUseItem(user, item);
    }

    ItemConversion GetItemConversion(string name, Status status) =>
        m_conversion.Find(c => (status == Status.NotDone ? c.m_from : c.m_to).name == name);

    ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            ItemDrop.ItemData item = inventory.GetAllItems().Find(i => i.m_shared.m_name == conversion.m_from.m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }

    bool OnUseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null) item = FindCookableItem(user.GetInventory());
        int slot = Array.IndexOf(m_slotItems, null);
        if (item == null || slot < 0 || item.m_dropPrefab == null || GetItemConversion(item.m_dropPrefab.name, Status.NotDone) == null) return false;
        user.GetInventory().RemoveOneItem(item);
        m_slotItems[slot] = item.m_dropPrefab.name; m_slotTimes[slot] = 0f; m_slotStatus[slot] = Status.NotDone;
        return true;
    }

    void UpdateCooking()
    {
        float time = Time.time, deltaTime = m_lastTime < 0f ? 0f : time - m_lastTime;
        int slot = 0;
        string name = null;
        float cookedTime = 0f;
        Status status = Status.NotDone;
        ItemDrop result = null;
        ItemConversion conversion = null;
        m_lastTime = time;
        for (slot = 0; slot < m_slotItems.Length; slot++)
        {
            name = m_slotItems[slot]; status = m_slotStatus[slot];
            if (name == null || status == Status.Burnt) continue;
            conversion = GetItemConversion(name, status);
            if (conversion == null) continue;
            cookedTime = m_slotTimes[slot];
            cookedTime += deltaTime;
            result = status == Status.NotDone ? conversion.m_to : m_overCookedItem;
            if (result && cookedTime >= conversion.m_cookTime * (int)(status + 1)) { name = result.name; status++; }
            m_slotItems[slot] = name; m_slotTimes[slot] = cookedTime; m_slotStatus[slot] = status;
        }
    }
}
