// Stand-in for Valheim's InventoryElement (assembly_valheim): one cell of an inventory grid.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryElement : MonoBehaviour
{
    public Image m_icon, m_equiped, m_queued, m_noteleport, m_food;
    public TMP_Text m_amount, m_quality;
    public GameObject m_selected;
    public GuiBar m_durability;
    public UITooltip m_tooltip;
    public Button m_button;
    public Vector2i m_pos;

    public void Initialize(int x, int y) => m_pos = new Vector2i(x, y);
    public void UpdateHighlightColor() { if (m_button != null && m_button.targetGraphic != null) m_button.targetGraphic.color = m_selected != null && m_selected.activeSelf ? Color.yellow : Color.white; }
}
