// Stand-in for Valheim's InventoryGrid (assembly_valheim): the UI grid of one inventory.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lays out one cell per grid position and hides any extra cells. Unlike the game's InventoryGrid,
/// it never fills a cell with its item's icon or amount, so the cells stay empty whatever the
/// inventory holds.
/// </summary>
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
    private readonly List<GameObject> m_elements = new List<GameObject>();

    public Inventory GetInventory() => m_inventory;

    // One cell a grid position, cloned from the element prefab 70 units apart; a left press selects (Shift splits,
    // Ctrl moves) and a right press uses the item in that cell.
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory; m_width = inventory.GetWidth(); m_height = inventory.GetHeight();
        while (m_elementPrefab != null && m_elements.Count < m_width * m_height)
        {
            var pos = new Vector2i(m_elements.Count % m_width, m_elements.Count / m_width);
            var element = Instantiate(m_elementPrefab, transform); element.SetActive(true);
            ((RectTransform)element.transform).anchoredPosition = new Vector2(pos.x * 70, -pos.y * 70);
            var input = element.GetComponent<UIInputHandler>();
            input.m_onLeftDown = _ => m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, ZInput.GetKey(KeyCode.LeftShift) ? Modifier.Split : ZInput.GetKey(KeyCode.LeftControl) ? Modifier.Move : Modifier.Select);
            input.m_onRightDown = _ => m_onRightClick?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
            m_elements.Add(element);
        }
        for (int i = 0; i < m_elements.Count; i++) m_elements[i].SetActive(i < m_width * m_height);
    }

    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) =>
        pos.x >= 0 && pos.y >= 0 && pos.x < m_width && pos.y < m_height && m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
}
