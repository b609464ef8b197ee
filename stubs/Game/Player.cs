// Stand-in for Valheim's Player (assembly_valheim): save data, foods, stamina, actions, building, input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, NoRayHits, MoreSpace }
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public class Food
    {
        public string m_name;
        public ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
    }

    class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemData m_item;
        public float m_duration, m_time;
    }

    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    static readonly FieldInfo[] s_equipmentModifierSourceFields = typeof(ItemData.SharedData).GetFields()
        .Where(f => f.FieldType == typeof(float) && f.Name.EndsWith("Modifier", StringComparison.Ordinal)).ToArray();
    const int SaveVersion = 1;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxCarryWeight = 300f, m_autoPickupRange = 2f, m_maxPlaceDistance = 5f;
    public float m_baseHP = 25f, m_baseStamina = 50f, m_staminaRegen = 6f, m_runStaminaDrain = 10f, m_dodgeStaminaUsage = 10f, m_dodgeDuration = 0.7f;
    public GameObject m_tombstone;
    public EffectList m_spawnEffects = new EffectList();
    long m_playerID;
    string m_playerName = "";
    bool m_isLoading, m_noPlacementCost, m_autoRun;
    bool m_attack, m_secondaryAttack, m_attackHold, m_secondaryAttackHold;
    float m_stamina, m_eitr, m_eiterRegen = 5f, m_staminaRegenTimer;
    float m_queuedAttackTimer, m_queuedSecondAttackTimer, m_queuedDodgeTimer, m_dodgeTimer, m_placeRotation, m_lookPitch;
    float[] m_equipmentModifierValues = new float[s_equipmentModifierSourceFields.Length];
    readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    readonly List<Food> m_foods = new List<Food>();
    HashSet<string> m_knownRecipes = new HashSet<string>();
    readonly Dictionary<string, string> m_uniqueKeyValues = new Dictionary<string, string>(), m_knownTexts = new Dictionary<string, string>();
    readonly List<Piece> m_availablePieces = new List<Piece>();
    ItemData m_weaponLoaded;
    string m_guardianPower = "";
    StatusEffect m_guardianSE;
    CraftingStation m_currentStation;
    Ship m_attachedShip;
    GameObject m_placementGhost;
    PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    Piece m_hoveringPiece;
    int m_removeRayMask, m_placeRayMask, m_autoPickupMask;

    // Life cycle and the local player's per-frame update.

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_inventory.m_onChanged += OnInventoryChanged;
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_autoPickupMask = LayerMask.GetMask("item");
        m_stamina = m_baseStamina;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost) Destroy(m_placementGhost);
    }

    void Update()
    {
        if (m_localPlayer != this || IsDead()) return;
        float dt = Time.deltaTime;
        UpdateActionQueue(dt);
        PlayerAttackInput(dt);
        UpdateDodge(dt);
        UpdateWeaponLoading(GetCurrentWeapon());
        UpdateModifiers();
        UpdateStats(dt);
        UpdatePlacement(true, dt);
        AutoPickup(dt);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public string GetPlayerName() => m_playerName;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID); }
    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;
    /// <summary>
    /// This stub ignores spawnValkyrie, while in Valheim a true value brings the Valkyrie that
    /// carries a new player in.
    /// </summary>
    public void OnSpawned(bool spawnValkyrie) => m_spawnEffects.Create(transform.position, Quaternion.identity);

    // Save data: version, stats, inventory, known recipes, unique keys, foods, guardian power and
    // custom data.

    public void Save(ZPackage pkg)
    {
        // This stub writes only these fields, while Valheim's Player.Save writes many more, such
        // as health, skills, known stations and known biomes, so neither format can be read as the
        // other.
        pkg.Write(SaveVersion);
        pkg.Write(m_stamina); pkg.Write(m_eitr);
        m_inventory.Save(pkg);
        pkg.Write(m_knownRecipes.Count);
        foreach (string recipe in m_knownRecipes) pkg.Write(recipe);
        pkg.Write(m_uniqueKeyValues.Count);
        foreach (KeyValuePair<string, string> pair in m_uniqueKeyValues) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_foods.Count);
        foreach (Food food in m_foods) { pkg.Write(food.m_name); pkg.Write(food.m_time); }
        pkg.Write(m_guardianPower);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }

    public void Load(ZPackage pkg)
    {
        m_isLoading = true;
        UnequipAllItems();
        // This stub reads the version number and ignores it, unlike Valheim's Load, which branches
        // on it to read older saves.
        pkg.ReadInt();
        m_stamina = pkg.ReadSingle(); m_eitr = pkg.ReadSingle();
        m_inventory.Load(pkg);
        m_knownRecipes.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--) m_knownRecipes.Add(pkg.ReadString());
        m_uniqueKeyValues.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--) m_uniqueKeyValues[pkg.ReadString()] = pkg.ReadString();
        m_foods.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            string name = pkg.ReadString(); float time = pkg.ReadSingle();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab) m_foods.Add(NewFood(name, prefab.GetComponent<ItemDrop>().m_itemData.Clone(), time));
        }
        SetGuardianPower(pkg.ReadString());
        m_customData.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--) m_customData[pkg.ReadString()] = pkg.ReadString();
        EquipInventoryItems();
        m_isLoading = false;
        UpdateAvailablePiecesList();
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool interrupt = false) { if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon); }
    public List<KeyValuePair<string, string>> GetKnownTexts() => m_knownTexts.ToList();
    public void AddUniqueKeyValue(string key, string value) => m_uniqueKeyValues[key] = value;
    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniqueKeyValues.TryGetValue(key, out value);

    // Inventory and equipment.

    public void OnInventoryChanged()
    {
        if (m_isLoading) return;
        UpdateAvailablePiecesList();
    }

    public void SetInventorySize(int rows) => m_inventory.SetHeight(rows);

    void EquipInventoryItems()
    {
        foreach (ItemData item in m_inventory.GetAllItems().ToArray())
            if (item.m_equipped) EquipItem(item, false);
    }

    public void UseItem(Inventory inventory, ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType == ItemData.ItemType.Consumable) ConsumeItem(inventory, item, true);
        else if (item.IsEquipable()) ToggleEquipped(item);
    }

    public bool DropItem(Inventory inventory, ItemData item, int amount)
    {
        if (amount <= 0 || !inventory.ContainsItem(item)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (amount == item.m_stack) UnequipItem(item, false);
        ItemDrop drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        for (int i = 0; i < amount; i++) inventory.RemoveOneItem(item);
        if (drop) drop.OnPlayerDrop();
        return true;
    }

    protected bool ToggleEquipped(ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (InAttack()) return true;
        bool equipped = IsItemEquiped(item);
        if (item.m_shared.m_equipDuration <= 0f) { if (equipped) UnequipItem(item); else EquipItem(item); }
        else if (IsEquipActionQueued(item)) RemoveEquipAction(item);
        else m_actionQueue.Add(new MinorActionData { m_type = equipped ? MinorActionData.ActionType.Unequip : MinorActionData.ActionType.Equip, m_item = item, m_duration = item.m_shared.m_equipDuration });
        return true;
    }

    public bool IsEquipActionQueued(ItemData item) => m_actionQueue.Any(a => a.m_item == item && a.m_type != MinorActionData.ActionType.Reload);
    public void RemoveEquipAction(ItemData item) => m_actionQueue.RemoveAll(a => a.m_item == item && a.m_type != MinorActionData.ActionType.Reload);
    public void ClearActionQueue() => m_actionQueue.Clear();
    bool InMinorActionSlowdown() => m_actionQueue.Count > 0;
    public override bool InMinorAction() => m_actionQueue.Count > 0;

    void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0 || InAttack()) return;
        MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Equip) EquipItem(action.m_item);
        else if (action.m_type == MinorActionData.ActionType.Unequip) UnequipItem(action.m_item);
        else SetWeaponLoaded(action.m_item);
    }

    void UpdateWeaponLoading(ItemData weapon)
    {
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || m_weaponLoaded == weapon || m_actionQueue.Any(a => a.m_type == MinorActionData.ActionType.Reload)) return;
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Reload, m_item = weapon, m_duration = weapon.m_shared.m_attack.m_reloadTime });
    }

    void SetWeaponLoaded(ItemData weapon) => m_weaponLoaded = weapon;
    protected override void ResetLoadedWeapon() => m_weaponLoaded = null;
    protected override bool IsWeaponLoaded() => m_weaponLoaded != null && m_weaponLoaded == GetCurrentWeapon();

    public void UnequipDeathDropItems()
    {
        foreach (ItemData item in new[] { m_rightItem, m_leftItem, m_ammoItem }) UnequipItem(item, false);
    }

    ItemData[] WornItems() => new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null).ToArray();
    float GetEquipmentEitrRegenModifier() => WornItems().Sum(i => i.m_shared.m_eitrRegenModifier);

    void UpdateModifiers()
    {
        for (int i = 0; i < s_equipmentModifierSourceFields.Length; i++)
            m_equipmentModifierValues[i] = WornItems().Sum(item => (float)s_equipmentModifierSourceFields[i].GetValue(item.m_shared));
    }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        GetSEMan().ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    /// <summary>
    /// This stub adds items and destroys them at once, while Valheim first pulls them toward the
    /// player and picks them up through its network calls.
    /// </summary>
    void AutoPickup(float dt)
    {
        if (IsTeleporting()) return;
        foreach (Collider collider in Physics.OverlapSphere(transform.position + Vector3.up, m_autoPickupRange, m_autoPickupMask))
        {
            ItemDrop drop = collider.GetComponentInParent<ItemDrop>();
            if (!drop || !drop.m_autoPickup || drop.m_itemData.GetWeight() + m_inventory.GetTotalWeight() > GetMaxCarryWeight() || !m_inventory.CanAddItem(drop.m_itemData)) continue;
            if (m_inventory.AddItem(drop.m_itemData)) Destroy(drop.gameObject);
        }
    }

    void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || !m_tombstone) return;
        GameObject grave = Instantiate(m_tombstone, transform.position, transform.rotation);
        grave.GetComponent<Container>().GetInventory().MoveInventoryToGrave(m_inventory);
    }

    /// <summary>
    /// This stub neither lowers skills nor requests a respawn, while Valheim's Player.OnDeath does
    /// both.
    /// </summary>
    protected override void OnDeath()
    {
        UnequipDeathDropItems();
        CreateTombStone();
        m_foods.Clear();
        base.OnDeath();
    }

    protected override void OnDamaged(HitData hit) => base.OnDamaged(hit);

    // Foods, stamina and eitr.

    public List<Food> GetFoods() => m_foods;

    static Food NewFood(string name, ItemData item, float time) =>
        new Food { m_name = name, m_item = item, m_time = time, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr };

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP; stamina = m_baseStamina; eitr = 0f;
        foreach (Food food in m_foods) { hp += food.m_health; stamina += food.m_stamina; eitr += food.m_eitr; }
    }

    public bool CanConsumeItem(ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_itemType != ItemData.ItemType.Consumable || checkWorldLevel && item.m_worldLevel < Game.m_worldLevel) return false;
        if (item.m_shared.m_food > 0f && m_foods.Count >= 3 && !m_foods.Any(f => f.m_item.m_shared.m_name == item.m_shared.m_name)) return false;
        StatusEffect effect = item.m_shared.m_consumeStatusEffect;
        return !effect || !GetSEMan().HaveStatusEffect(effect.NameHash()) && !GetSEMan().HaveStatusEffectCategory(effect.m_category);
    }

    public bool ConsumeItem(Inventory inventory, ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel)) return false;
        if (item.m_shared.m_consumeStatusEffect) GetSEMan().AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        if (item.m_shared.m_food > 0f) EatFood(item);
        inventory.RemoveOneItem(item);
        return true;
    }

    bool EatFood(ItemData item)
    {
        string name = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
        Food food = m_foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (food == null && m_foods.Count >= 3) return false;
        if (food != null) m_foods.Remove(food);
        m_foods.Add(NewFood(name, item, item.m_shared.m_foodBurnTime));
        return true;
    }

    public void UpdateStats(float dt)
    {
        foreach (Food food in m_foods.ToArray())
        {
            food.m_time -= dt;
            if (food.m_time <= 0f) { m_foods.Remove(food); continue; }
            float strength = Mathf.Pow(Mathf.Clamp01(food.m_time / food.m_item.m_shared.m_foodBurnTime), 0.3f);
            food.m_health = food.m_item.m_shared.m_food * strength; food.m_stamina = food.m_item.m_shared.m_foodStamina * strength; food.m_eitr = food.m_item.m_shared.m_foodEitr * strength;
        }
        GetTotalFoodValue(out float hp, out float maxStamina, out float maxEitr);
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt;
        else m_stamina = Mathf.Min(maxStamina, m_stamina + m_staminaRegen * dt);
        m_eitr = Mathf.Min(maxEitr, m_eitr + m_eiterRegen * (1f + GetEquipmentEitrRegenModifier()) * dt);
    }

    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public override void UseStamina(float stamina) { m_stamina = Mathf.Max(0f, m_stamina - stamina); m_staminaRegenTimer = 1f; }
    public float GetEitr() => m_eitr;
    public void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);
    public void AddEitr(float eitr) { GetTotalFoodValue(out _, out _, out float max); m_eitr = Mathf.Min(max, m_eitr + eitr); }

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name;
        m_guardianSE = ObjectDB.instance && name.Length > 0 ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null;
    }

    // Input, attacks, dodging and running.

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // This stub ignores jump, crouch and the single block press, while Valheim's SetControls
        // acts on jump and crouch.
        if (autoRun) m_autoRun = !m_autoRun;
        m_moveDir = m_autoRun && movedir == Vector3.zero ? Vector3.forward : movedir;
        m_run = run;
        m_attack = attack; m_attackHold = attackHold; m_secondaryAttack = secondaryAttack; m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = blockHold;
        if (dodge) Dodge(movedir);
    }

    public void SetMouseLook(Vector2 mouseLook)
    {
        transform.rotation *= Quaternion.Euler(0f, mouseLook.x, 0f); m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        m_lookDir = transform.rotation * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;
    }

    public void PlayerAttackInput(float dt)
    {
        if (InPlaceMode()) return;
        if (m_attack) { m_queuedAttackTimer = 0.5f; m_queuedSecondAttackTimer = 0f; }
        if (m_secondaryAttack) { m_queuedSecondAttackTimer = 0.5f; m_queuedAttackTimer = 0f; }
        m_queuedAttackTimer -= dt; m_queuedSecondAttackTimer -= dt;
        // A bow draws while the attack is held and shoots on release, with the draw reached.
        if (GetCurrentWeapon() is ItemData weapon && weapon.m_shared.m_attack.m_bowDraw)
        {
            m_queuedAttackTimer = 0f;
            if (m_attackHold && !InAttack()) m_attackDrawTime += dt;
            else if (!m_attackHold && m_attackDrawTime > 0f) { StartAttack(null, false); m_attackDrawTime = 0f; }
        }
        else if ((m_queuedAttackTimer > 0f || m_attackHold) && StartAttack(null, false)) m_queuedAttackTimer = 0f;
        if ((m_queuedSecondAttackTimer > 0f || m_secondaryAttackHold) && StartAttack(null, true)) m_queuedSecondAttackTimer = 0f;
    }

    public bool HaveQueuedChain() => (m_queuedAttackTimer > 0f || m_attackHold) && m_currentAttack != null && m_currentAttack.CanStartChainAttack();

    /// <summary>
    /// This stub drops the direction, while Valheim keeps it so the dodge goes that way.
    /// </summary>
    void Dodge(Vector3 dodgeDir) => m_queuedDodgeTimer = 0.5f;

    void UpdateDodge(float dt)
    {
        m_queuedDodgeTimer -= dt; m_dodgeTimer -= dt;
        if (m_queuedDodgeTimer <= 0f || InDodge() || !IsOnGround() || InAttack() || !HaveStamina(m_dodgeStaminaUsage)) return;
        m_queuedDodgeTimer = 0f; m_dodgeTimer = m_dodgeDuration;
        UseStamina(m_dodgeStaminaUsage);
    }

    public override bool InDodge() => m_dodgeTimer > 0f;

    protected override bool CheckRun(Vector3 moveDir, float dt)
    {
        if (!m_run || moveDir.magnitude < 0.1f || IsEncumbered() || IsBlocking() || !HaveStamina(0f)) return false;
        ClearActionQueue();
        UseStamina(m_runStaminaDrain * dt);
        return HaveStamina(0f);
    }

    public bool IsTargeted() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("isTargeted", false);
    public override bool IsAttached() => m_attachedShip;
    public bool IsAttachedToShip() => m_attachedShip;
    public Ship GetControlledShip() => m_attachedShip;
    /// <summary>
    /// Always false in this stub, unlike Valheim, which checks whether the animator is in a
    /// cutscene state.
    /// </summary>
    public bool InCutscene() => false;

    // Crafting and building.

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public bool NoCostCheat() => m_noPlacementCost;
    PieceTable GetBuildPieces() => m_rightItem?.m_shared.m_buildPieces;
    public Piece GetSelectedPiece() => GetBuildPieces() ? GetBuildPieces().GetSelectedPiece() : null;
    public override bool InPlaceMode() => GetBuildPieces();
    public PlacementStatus GetPlacementStatus() => m_placementStatus;

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (discover) return m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name);
        if (m_noPlacementCost) return true;
        if (recipe.m_requireOnlyOneIngredient) return GetFirstRequiredItem(m_inventory, recipe, qualityLevel, out _, out _, amount) != null;
        return recipe.m_resources.All(r => !r.m_resItem || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount);
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        // Here IsKnown only asks whether the piece's name is a known recipe, while Valheim's check
        // looks at whether its crafting station and materials are known.
        if (mode == RequirementMode.IsKnown) return m_noPlacementCost || m_knownRecipes.Contains(piece.m_name);
        if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) return false;
        return m_noPlacementCost || piece.m_resources.All(r => !r.m_resItem || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    }

    public ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (!requirement.m_resItem) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            int need = requirement.GetAmount(qualityLevel) * craftMultiplier;
            for (int quality = 0; quality <= requirement.m_resItem.m_itemData.m_shared.m_maxQuality; quality++)
                if (inventory.CountItems(name, quality) >= need)
                {
                    amount = need; extraAmount = requirement.m_extraAmountOnlyOneIngredient;
                    return inventory.GetAllItems().Find(i => i.m_shared.m_name == name && i.m_quality == quality);
                }
        }
        amount = extraAmount = 0;
        return null;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
            if (requirement.m_resItem && requirement.GetAmount(qualityLevel) * multiplier > 0)
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (GetBuildPieces())
            foreach (GameObject prefab in GetBuildPieces().m_pieces)
                if (prefab && prefab.GetComponent<Piece>() is Piece piece && HaveRequirements(piece, RequirementMode.IsKnown)) m_availablePieces.Add(piece);
    }

    float GetBuildStamina() => m_rightItem != null ? m_rightItem.m_shared.m_attack.m_attackStamina : 0f;

    public void UpdatePlacement(bool takeInput, float dt)
    {
        UpdateWearNTearHover();
        if (!InPlaceMode()) { if (m_placementGhost) m_placementGhost.SetActive(false); return; }
        UpdatePlacementGhost(false);
        if (!takeInput) return;
        if (ZInput.GetButtonDown("Attack") && GetSelectedPiece() is Piece selected && HaveStamina(GetBuildStamina()) && TryPlacePiece(selected))
        {
            UseStamina(GetBuildStamina());
            if (m_rightItem.m_shared.m_useDurability) m_rightItem.m_durability -= m_rightItem.m_shared.m_durabilityDrain;
        }
        else if (ZInput.GetButtonDown("Remove")) RemovePiece();
    }

    void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = GetSelectedPiece();
        if (!selected) { if (m_placementGhost) m_placementGhost.SetActive(false); m_placementStatus = PlacementStatus.Invalid; return; }
        if (!m_placementGhost || m_placementGhost.name != selected.name)
        {
            if (m_placementGhost) Destroy(m_placementGhost);
            m_placementGhost = Instantiate(selected.gameObject);
            m_placementGhost.name = selected.name;
        }
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, false))
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.NoRayHits;
            return;
        }
        m_placementGhost.SetActive(true);
        // Holding AltPlace places freely: no grid snap and no alignment with the surface.
        m_placementGhost.transform.position = ZInput.GetButton("AltPlace") ? point : new Vector3(Mathf.Round(point.x * 2f) / 2f, point.y, Mathf.Round(point.z * 2f) / 2f);
        m_placementGhost.transform.rotation = (ZInput.GetButton("AltPlace") ? Quaternion.identity : Quaternion.FromToRotation(Vector3.up, normal)) * Quaternion.Euler(0f, m_placeRotation, 0f);
        // Any ray hit makes placement Valid in this stub, while Valheim also tests space,
        // build-blocking areas and station range, which can give MoreSpace or Invalid.
        m_placementStatus = PlacementStatus.Valid;
        m_placementGhost.GetComponent<Piece>().SetInvalidPlacementHeightlight(false);
    }

    bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        // This stub ignores the water flag, and waterSurface stays null, while Valheim casts
        // against water surfaces when the flag is set.
        point = normal = Vector3.zero; piece = null; heightmap = null; waterSurface = null;
        if (!RayTest(m_placeRayMask, out RaycastHit hit)) return false;
        point = hit.point; normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        return true;
    }

    bool RayTest(int mask, out RaycastHit hit)
    {
        hit = default;
        return GameCamera.instance && Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out hit, 50f, mask)
            && hit.collider && Vector3.Distance(m_eye.position, hit.point) < m_maxPlaceDistance;
    }

    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (m_placementStatus != PlacementStatus.Valid || !HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, false);
        return true;
    }

    void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool isCopy)
    {
        Piece placed = Instantiate(piece.gameObject, pos, rot).GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        placed.m_placeEffect.Create(pos, rot, placed.transform);
        if (placed.GetComponent<TerrainOp>() is TerrainOp op) op.OnPlaced();
        if (placed.GetComponent<TerrainModifier>() is TerrainModifier modifier) modifier.OnPlaced();
    }

    void UpdateWearNTearHover() => m_hoveringPiece = RayTest(m_removeRayMask, out RaycastHit hit) ? hit.collider.GetComponentInParent<Piece>() : null;

    bool RemovePiece()
    {
        Piece piece = RayTest(m_removeRayMask, out RaycastHit hit) ? hit.collider.GetComponentInParent<Piece>() : null;
        if (!piece || !CheckCanRemovePiece(piece)) return false;
        // No resources come back in this stub, while Valheim's removal drops the piece's
        // recoverable requirements.
        Destroy(piece.gameObject);
        return true;
    }

    bool CopyPiece()
    {
        Piece piece = RayTest(m_removeRayMask, out RaycastHit hit) ? hit.collider.GetComponentInParent<Piece>() : null;
        int index = piece && GetBuildPieces() ? GetBuildPieces().m_pieces.FindIndex(p => p && p.name == piece.name.Replace("(Clone)", "")) : -1;
        if (index < 0) return false;
        GetBuildPieces().m_selectedPiece = index;
        return true;
    }

    bool CheckCanRemovePiece(Piece piece) => m_noPlacementCost || !piece.m_craftingStation || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position);
}
