// Stand-in for Valheim's Humanoid (assembly_valheim): inventory, worn equipment, attacks and blocking.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

public class Humanoid : Character
{
    public float m_perfectBlockStaminaDrain = 10f, m_blockStaminaDrain = 10f, m_attackSpeedFactorMovement = 0.2f, m_attackSpeedFactorRotation = 0.2f;
    public GameObject[] m_defaultItems = new GameObject[0];
    protected Inventory m_inventory;
    protected ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem, m_hiddenRightItem, m_hiddenLeftItem;
    protected HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary, m_blocking;
    protected float m_blockTimer = -1f, m_attackDrawTime;

    // Each character gets its own inventory when it wakes; a copy made by Instantiate shares none.
    protected override void Awake() { base.Awake(); m_inventory = new Inventory("Inventory", null, 8, 4); m_visEquipment = GetComponent<VisEquipment>(); }
    protected virtual void OnDestroy() { }
    // The owner records the character's health in its ZDO and hands out its default items.
    protected virtual void Start() { if (IsOwner()) { SetHealth(GetHealth()); GiveDefaultItems(); } }
    protected virtual void ResetLoadedWeapon() { }
    protected virtual bool IsWeaponLoaded() => true;

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        float dt = Time.fixedDeltaTime;
        if (m_currentAttack != null) { m_currentAttack.Update(dt); if (m_currentAttack.IsDone()) m_currentAttack = null; }
        UpdateEquipment(dt);
        UpdateBlock(dt);
    }

    public override bool InAttack() => m_currentAttack != null;

    public Inventory GetInventory() => m_inventory;
    public ItemData GetCurrentWeapon() => m_rightItem ?? (m_leftItem != null && m_leftItem.IsWeapon() ? m_leftItem : null);
    public ItemData GetAmmoItem() => m_ammoItem;
    protected ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();
    public Vector3 GetAimDir(Vector3 fromPoint) => GetLookDir();
    private IEnumerable<ItemData> Worn() => new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null);

    public void GiveDefaultItems() { foreach (GameObject prefab in m_defaultItems) { ItemData item = PickupPrefab(prefab, 0); if (item != null) EquipItem(item, false); } }

    public ItemData PickupPrefab(GameObject prefab, int stackSize = 0)
    {
        ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (stackSize > 0) item.m_stack = stackSize;
        return m_inventory.AddItem(item) ? item : null;
    }

    /// <summary>
    /// triggerEquipEffects changes nothing in this stub; Valheim plays the item's equip effects
    /// when it is true.
    /// </summary>
    public bool EquipItem(ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item) || IsItemEquiped(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemData.ItemType.Shield: UnequipItem(m_leftItem, triggerEquipEffects); if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, triggerEquipEffects); m_leftItem = item; break;
            case ItemData.ItemType.Bow: case ItemData.ItemType.TwoHandedWeaponLeft: case ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, triggerEquipEffects); UnequipItem(m_rightItem, triggerEquipEffects);
                if (item.m_shared.m_itemType == ItemData.ItemType.TwoHandedWeapon) m_rightItem = item; else m_leftItem = item; break;
            case ItemData.ItemType.OneHandedWeapon: case ItemData.ItemType.Torch: case ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, triggerEquipEffects); if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemData.ItemType.Shield) UnequipItem(m_leftItem, triggerEquipEffects); m_rightItem = item; break;
            case ItemData.ItemType.Chest: UnequipItem(m_chestItem, triggerEquipEffects); m_chestItem = item; break;
            case ItemData.ItemType.Legs: UnequipItem(m_legItem, triggerEquipEffects); m_legItem = item; break;
            case ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, triggerEquipEffects); m_helmetItem = item; break;
            case ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, triggerEquipEffects); m_shoulderItem = item; break;
            case ItemData.ItemType.Utility: UnequipItem(m_utilityItem, triggerEquipEffects); m_utilityItem = item; break;
            case ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, triggerEquipEffects); m_trinketItem = item; break;
            case ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, triggerEquipEffects); m_ammoItem = item; break;
        }
        item.m_equipped = IsItemEquiped(item);
        SetupEquipment();
        return item.m_equipped;
    }

    private static bool Clear(ref ItemData slot, ItemData item) { if (slot != item) return false; slot = null; return true; }

    public void UnequipItem(ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        Clear(ref m_hiddenRightItem, item); Clear(ref m_hiddenLeftItem, item);
        bool hand = Clear(ref m_rightItem, item) | Clear(ref m_leftItem, item);
        if (!(hand | Clear(ref m_chestItem, item) | Clear(ref m_legItem, item) | Clear(ref m_helmetItem, item)
            | Clear(ref m_shoulderItem, item) | Clear(ref m_utilityItem, item) | Clear(ref m_trinketItem, item) | Clear(ref m_ammoItem, item))) return;
        if (hand) ResetLoadedWeapon();
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems() { foreach (ItemData item in Worn().Append(m_ammoItem).ToArray()) UnequipItem(item, false); }
    public bool IsItemEquiped(ItemData item) => item != null && (item == m_ammoItem || Worn().Contains(item));
    public bool IsItemTypeEquiped(ItemData item) => item != null && Worn().Any(i => i.m_shared.m_name == item.m_shared.m_name);
    public int GetSetCount(string setName) => Worn().Count(i => i.m_shared.m_setName == setName);
    private float GetEquipmentWeight() => Worn().Sum(i => i.m_shared.m_weight);

    protected void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
        UpdateEquipmentStatusEffects();
    }

    private static string Name(ItemData item) => item == null || item.m_dropPrefab == null ? "" : item.m_dropPrefab.name;
    private static int Hash(ItemData item) => Name(item).Length == 0 ? 0 : Name(item).GetStableHashCode();

    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.SetRightItem(Name(m_rightItem)); visEq.SetLeftItem(Name(m_leftItem), m_leftItem?.m_variant ?? 0);
        visEq.SetHelmetItem(Hash(m_helmetItem)); visEq.SetChestItem(Hash(m_chestItem)); visEq.SetLegItem(Hash(m_legItem));
        visEq.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem?.m_variant ?? 0, m_shoulderItem?.m_quality ?? 0);
        visEq.SetUtilityItem(Name(m_utilityItem));
    }

    public void UpdateEquipmentStatusEffects()
    {
        ItemData[] worn = Worn().ToArray();
        HashSet<StatusEffect> wanted = new HashSet<StatusEffect>(worn.Select(i => i.m_shared.m_equipStatusEffect).Where(e => e != null));
        foreach (ItemData item in worn)
            if (item.m_shared.m_setStatusEffect != null && item.m_shared.m_setSize > 1 && GetSetCount(item.m_shared.m_setName) >= item.m_shared.m_setSize) wanted.Add(item.m_shared.m_setStatusEffect);
        SEMan seman = GetSEMan();
        foreach (StatusEffect old in m_equipmentStatusEffects.Where(e => !wanted.Contains(e)).ToArray()) seman.RemoveStatusEffect(old.NameHash(), false);
        foreach (StatusEffect effect in wanted.Where(e => !m_equipmentStatusEffects.Contains(e))) seman.AddStatusEffect(effect, false);
        m_equipmentStatusEffects.Clear(); m_equipmentStatusEffects.UnionWith(wanted);
    }

    public void UpdateEquipment(float dt)
    {
        if (IsSwimming() && !IsOnGround()) HideHandItems(false, true);
        foreach (ItemData item in new[] { m_rightItem, m_leftItem }) if (item != null && item.m_shared.m_useDurability) DrainEquipedItemDurability(item, dt);
    }

    protected void DrainEquipedItemDurability(ItemData item, float dt)
    {
        item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt);
        if (item.m_durability <= 0f) UnequipItem(item, false);
    }

    /// <summary>
    /// animation is ignored in this stub; Valheim's version plays an equip animation when it is
    /// true.
    /// </summary>
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemData right = m_rightItem, left = onlyRightHand ? null : m_leftItem;
        if (right == null && left == null) return false;
        UnequipItem(right, false); UnequipItem(left, false);
        if (right != null) m_hiddenRightItem = right;
        if (left != null) m_hiddenLeftItem = left;
        return true;
    }

    /// <summary>
    /// animation is ignored here as well, unlike Valheim, which animates the items back into the
    /// hands.
    /// </summary>
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemData right = m_hiddenRightItem, left = onlyRightHand ? null : m_hiddenLeftItem;
        m_hiddenRightItem = null; if (!onlyRightHand) m_hiddenLeftItem = null;
        if (right != null) EquipItem(right, true);
        if (left != null) EquipItem(left, true);
    }

    protected void DropInvalidItems()
    {
        foreach (ItemData item in m_inventory.GetAllItems().Where(i => i.m_gridPos.x < 0 || i.m_gridPos.y < 0 || i.m_gridPos.x >= m_inventory.GetWidth() || i.m_gridPos.y >= m_inventory.GetHeight()).ToArray())
        {
            UnequipItem(item, false);
            m_inventory.RemoveItem(item);
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        }
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemData weapon = GetCurrentWeapon();
        // An attack in its chain window chains into the next one.
        if (weapon == null || InAttack() && !m_currentAttack.CanStartChainAttack() || IsDead()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        // A weapon that needs reloading fires only when loaded, and firing unloads it.
        if (attack.m_requiresReload && !IsWeaponLoaded() || !attack.Start(this, weapon)) return false;
        if (attack.m_requiresReload) ResetLoadedWeapon();
        m_currentAttack = attack; m_currentAttackIsSecondary = secondaryAttack;
        return true;
    }

    public void OnAttackTrigger() => m_currentAttack?.OnAttackTrigger();
    public void OnWeaponTrailStart() => m_currentAttack?.OnTrailStart();

    public float GetAttackDrawPercentage()
    {
        ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        float duration = Mathf.Lerp(weapon.m_shared.m_drawDuration, weapon.m_shared.m_drawDurationSkilled, GetSkillFactor(weapon.m_shared.m_skillType));
        return duration > 0f ? Mathf.Clamp01(m_attackDrawTime / duration) : 1f;
    }

    public float GetAttackSpeedFactorMovement() => m_currentAttack != null ? m_attackSpeedFactorMovement : 1f;
    public float GetAttackSpeedFactorRotation() => m_currentAttack != null ? m_attackSpeedFactorRotation : 1f;

    public bool IsBlocking() => m_blocking && !InAttack() && GetCurrentBlocker() != null;

    protected void UpdateBlock(float dt) => m_blockTimer = !m_blocking ? -1f : m_blockTimer < 0f ? 0f : m_blockTimer + dt;

    /// <summary>
    /// No facing check is made, so hits from any side are blocked, unlike Valheim, whose
    /// BlockAttack refuses hits that come from behind the character.
    /// </summary>
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemData blocker = GetCurrentBlocker();
        if (blocker == null || !IsBlocking()) return false;
        bool parry = m_blockTimer >= 0f && m_blockTimer < 0.25f;
        float power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        float cost = parry ? m_perfectBlockStaminaDrain : m_blockStaminaDrain * Mathf.Clamp01(hit.GetTotalBlockableDamage() / Mathf.Max(power, 1f));
        GetSEMan().ModifyBlockStaminaUsage(cost, ref cost, true);
        UseStamina(cost);
        bool held = HaveStamina(0f) && power >= hit.GetTotalBlockableDamage();
        hit.m_damage.ApplyArmor(power);
        if (parry && attacker != null)
        {
            attacker.Stagger((attacker.transform.position - transform.position).normalized);
            if (!held)
            {
                float breakCost = m_perfectBlockStaminaDrain;
                GetSEMan().ModifyBlockStaminaUsage(breakCost, ref breakCost, true);
                UseStamina(breakCost);
            }
        }
        return true;
    }
}
