// Stand-in for Valheim's InventoryGui (assembly_valheim): the inventory, container and crafting window. Keeps its state, draws nothing.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ItemData = ItemDrop.ItemData;

public class InventoryGui : MonoBehaviour
{
    public class SplitDialog : MonoBehaviour { public bool IsActive => gameObject.activeInHierarchy; }
    public class VariantDialog : MonoBehaviour { }

    public static InventoryGui instance;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public RectTransform m_player, m_crafting, m_info, m_container;
    public TMP_Text m_weight, m_armor, m_playerName;
    public Button m_craftButton, m_takeAllButton, m_dropButton, m_repairButton;
    public UIGroupHandler[] m_uiGroups = new UIGroupHandler[0];
    public SplitDialog m_splitDialog;
    public VariantDialog m_variantDialog;
    public Transform[] m_recipeRequirementList = new Transform[0];
    private bool m_visible, m_multiCrafting;
    private Container m_currentContainer;
    private ItemData m_dragItem, m_craftUpgradeItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1, m_multiCraftAmount = 1, m_inventoryRows;
    private Recipe m_craftRecipe;

    private void Awake()
    {
        instance = this;
        m_playerGrid.m_onSelected = OnSelectedItem; m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onSelected = OnSelectedItem; m_containerGrid.m_onRightClick = OnRightClickItem;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null) return;
        UpdateInventory(player);
        UpdateContainer(player);
        UpdateRecipe(player, Time.deltaTime);
        UpdateRepair();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show(Container container) { m_visible = true; m_currentContainer = container; }
    public void Hide() { m_visible = false; m_currentContainer = null; SetupDragItem(null, null, 1); }
    public void SetInventorySize(int rows) => m_inventoryRows = rows;

    private void UpdateInventory(Player player)
    {
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_weight != null) m_weight.text = Mathf.CeilToInt(player.GetInventory().GetTotalWeight()) + "/" + Mathf.CeilToInt(player.GetMaxCarryWeight());
    }

    private void UpdateContainer(Player player)
    {
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        m_container.gameObject.SetActive(m_currentContainer != null);
    }

    private int CraftQuality() => m_craftUpgradeItem == null ? 1 : m_craftUpgradeItem.m_quality + 1;
    private int CraftMultiplier() => m_multiCrafting ? m_multiCraftAmount : 1;

    internal void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        if (m_craftButton != null) m_craftButton.interactable = player != null && m_craftRecipe != null && player.HaveRequirements(m_craftRecipe, false, CraftQuality(), CraftMultiplier());
    }

    public void UpdateRecipe(Player player, float dt)
    {
        if (m_craftRecipe == null) return;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
            m_recipeRequirementList[i].gameObject.SetActive(i < m_craftRecipe.m_resources.Length && SetupRequirement(m_recipeRequirementList[i], m_craftRecipe.m_resources[i], player, true, CraftQuality(), CraftMultiplier()));
        UpdateCraftingPanel();
    }

    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        int amount = req.GetAmount(quality) * craftMultiplier;
        if (req.m_resItem == null || amount <= 0) return false;
        elementRoot.Find("res_amount").GetComponent<TMP_Text>().text = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) + "/" + amount;
        return true;
    }

    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || !player.HaveRequirements(m_craftRecipe, false, CraftQuality(), CraftMultiplier())) return;
        int quality = CraftQuality();
        player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, CraftMultiplier());
        if (m_craftUpgradeItem != null) { m_craftUpgradeItem.m_quality = quality; m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability(); }
        else player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount * CraftMultiplier(), quality, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, false, true);
    }

    private bool CanRepair(ItemData item) => item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();

    private bool HaveRepairableItems()
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
        return station != null && station.m_canRepair && player.GetInventory().GetAllItems().Any(CanRepair);
    }

    private void RepairOneItem()
    {
        ItemData item = HaveRepairableItems() ? Player.m_localPlayer.GetInventory().GetAllItems().First(CanRepair) : null;
        if (item != null) item.m_durability = item.GetMaxDurability();
    }

    private void UpdateRepair() { if (m_repairButton != null) m_repairButton.interactable = HaveRepairableItems(); }

    private void SetupDragItem(ItemData item, Inventory inventory, int amount) { m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount; }

    private void SetActiveGroup(UIGroupHandler group, bool playSound) { foreach (UIGroupHandler handler in m_uiGroups) handler.SetActive(handler == group); }

    private void OnSelectedItem(InventoryGrid grid, ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem != null) { grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos); SetupDragItem(null, null, 1); UpdateCraftingPanel(); }
        else if (item != null) SetupDragItem(item, grid.GetInventory(), mod == InventoryGrid.Modifier.Split ? Mathf.Max(1, item.m_stack / 2) : item.m_stack);
    }

    private void OnRightClickItem(InventoryGrid grid, ItemData item, Vector2i pos) { if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true); }

    private void OnDropOutside()
    {
        if (m_dragItem != null && Player.m_localPlayer != null && m_dragInventory.ContainsItem(m_dragItem)) Player.m_localPlayer.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }
}
