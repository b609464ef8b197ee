// Stand-in for Valheim's Recipe (assembly_valheim).
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true, m_requireOnlyOneIngredient;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        int amount = m_amount;
        need = 0; singleReqItem = null;
        Player player = Player.m_localPlayer;
        if (m_requireOnlyOneIngredient && player)
        {
            singleReqItem = player.GetFirstRequiredItem(player.GetInventory(), this, quality, out need, out int extra, craftMultiplier);
            if (singleReqItem != null) amount += Mathf.CeilToInt((singleReqItem.m_quality - 1) * m_amount * m_qualityResultAmountMultiplier) + extra;
        }
        return amount * craftMultiplier;
    }
}
