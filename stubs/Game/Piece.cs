// Stand-in for Valheim's Piece (assembly_valheim).
using System;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture, Decor, Cultivate, Feasts, Food, Meads }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1, m_extraAmountOnlyOneIngredient;
        public bool m_recover = true, m_upgraderResource;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public float m_spaceRequirement, m_extraPlacementDistance;
    public EffectList m_placeEffect = new EffectList();
    static readonly int s_creator = "creator".GetStableHashCode();
    ZNetView m_nview;
    bool m_invalidPlacementHeightlight;

    void Awake() => m_nview = GetComponent<ZNetView>();
    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_creator, 0L) : 0L;
    public void SetCreator(long uid) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(s_creator, uid); }
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoCraftCost;
    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHeightlight = enabled;
}
