// Stand-in for Valheim's ItemDrop, with ItemData and its SharedData (assembly_valheim).
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone(); drop.m_itemData.m_stack = amount; drop.m_itemData.m_equipped = false;
        return drop;
    }

    public void OnPlayerDrop() => m_autoPickup = false;

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, TwoHandedWeapon, Torch, Shoulder, Utility, Tool, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }
        public enum AnimationState { Unarmed, Crossbow }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public AnimationState m_animationState;
            public Skills.SkillType m_skillType;
            public int m_maxStackSize = 1, m_maxQuality = 1, m_setSize;
            public float m_weight = 1f, m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_durabilityDrain, m_blockPower, m_attackForce, m_eitrRegenModifier, m_drawDuration = 2.5f, m_drawDurationSkilled = 1f, m_equipDuration;
            public bool m_teleportable = true, m_useDurability;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime;
            public Sprite[] m_icons = new Sprite[0];
            public string m_setName = "";
            public StatusEffect m_equipStatusEffect, m_setStatusEffect, m_consumeStatusEffect;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public PieceTable m_buildPieces;
            public EffectList m_startEffect = new EffectList(), m_triggerEffect = new EffectList(), m_trailStartEffect = new EffectList();
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public Vector2i m_gridPos;
        public bool m_equipped, m_cheated, m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone() { ItemData clone = (ItemData)MemberwiseClone(); clone.m_customData = new Dictionary<string, string>(m_customData); return clone; }
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Torch;
        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType is ItemType.Tool or ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Ammo or ItemType.Utility or ItemType.Trinket;
        public Sprite GetIcon() => m_variant < m_shared.m_icons.Length ? m_shared.m_icons[m_variant] : null;
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetDurabilityPercentage() => m_durability / GetMaxDurability();
        public float GetBaseBlockPower() => m_shared.m_blockPower;
        public float GetBlockPower(float skillFactor) => GetBaseBlockPower() * (1f + skillFactor);
        public string GetTooltip() => GetTooltip(this, m_quality, false, m_worldLevel, -1, false);
        /// <summary>
        /// Only the item's shared name is returned, while the game builds the full tooltip text
        /// with the item's description and stats.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool compact) => item.m_shared.m_name;
    }
}
