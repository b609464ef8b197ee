// Stand-in for Valheim's HotkeyBar (assembly_valheim): keeps the items it shows, draws nothing.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Stores row-0 items sorted by column, or none if dead.
/// </summary>
public class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    private List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    private void Update() { if (Player.m_localPlayer != null) UpdateIcons(Player.m_localPlayer); }

    private void UpdateIcons(Player player) =>
        m_items = player.IsDead() ? new List<ItemDrop.ItemData>() : player.GetInventory().GetAllItems().Where(i => i.m_gridPos.y == 0).OrderBy(i => i.m_gridPos.x).ToList();
}
