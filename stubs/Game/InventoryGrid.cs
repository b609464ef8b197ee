// Stand-in for Valheim's InventoryGrid (assembly_valheim): the UI grid of one inventory.
using System;
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public GameObject m_elementPrefab;
    public RectTransform m_tooltipAnchor;
    public UIGroupHandler m_uiGroup;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    private Inventory m_inventory;
    private int m_width, m_height;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    { m_inventory = inventory; m_width = inventory.GetWidth(); m_height = inventory.GetHeight(); }

    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) =>
        pos.x >= 0 && pos.y >= 0 && pos.x < m_width && pos.y < m_height && m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
}
