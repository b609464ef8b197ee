// Stand-in for Valheim's InventoryGui (assembly_valheim): the inventory, container and crafting window. Keeps its state, draws nothing.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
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

    // The game's scene holds this window under its screen-space canvas. Create builds the same tree for a host: the canvas
    // with its event system, the player, crafting, info and container panels with their backgrounds, grids, labels and
    // buttons and the armor badge, inactive while the fields are set and then woken as a scene load wakes it.
    public static InventoryGui Create()
    {
        var canvas = new GameObject("GUI", typeof(RectTransform), typeof(EventSystem)).transform as RectTransform;
        canvas.localPosition = new Vector3(960, 540, 0); canvas.sizeDelta = new Vector2(1920, 1080);
        var o = new GameObject("InventoryGui", typeof(RectTransform)); o.SetActive(false);
        var rect = (RectTransform)o.transform; rect.SetParent(canvas, false); rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero;
        var gui = o.AddComponent<InventoryGui>();
        gui.m_crafting = Panel("Crafting", rect, new Vector2(40, -100), new Vector2(460, 640));
        gui.m_player = Panel("Player", rect, new Vector2(540, -100), new Vector2(600, 380));
        gui.m_info = Panel("Info", rect, new Vector2(40, -760), new Vector2(460, 200));
        gui.m_container = Panel("Container", rect, new Vector2(540, -520), new Vector2(600, 380));
        gui.m_playerName = Node<TextMeshProUGUI>("Name", gui.m_player, new Vector2(20, -4), new Vector2(300, 30));
        gui.m_weight = Node<TextMeshProUGUI>("Weight", gui.m_player, new Vector2(400, -4), new Vector2(80, 30));
        var armor = Node<RectTransform>("Armor", gui.m_player, new Vector2(500, -4), new Vector2(80, 30)); Node<Image>("armor_icon", armor, Vector2.zero, new Vector2(30, 30));
        gui.m_armor = Node<TextMeshProUGUI>("ac_text", armor, new Vector2(30, 0), new Vector2(50, 30));
        gui.m_playerGrid = Grid("PlayerGrid", gui.m_player); gui.m_containerGrid = Grid("ContainerGrid", gui.m_container);
        gui.m_craftButton = Node<Button>("Craft", gui.m_crafting, new Vector2(20, -580), new Vector2(200, 40), typeof(Image));
        gui.m_takeAllButton = Node<Button>("TakeAll", gui.m_container, new Vector2(380, -4), new Vector2(200, 30), typeof(Image), typeof(ButtonSfx));
        foreach (var button in new[] { gui.m_craftButton, gui.m_takeAllButton }) { button.targetGraphic = button.GetComponent<Image>(); Node<TextMeshProUGUI>("Text", button.transform, Vector2.zero, new Vector2(200, 30)); }
        gui.m_splitDialog = Node<SplitDialog>("SplitDialog", rect, Vector2.zero, Vector2.zero); gui.m_splitDialog.gameObject.SetActive(false);
        gui.m_variantDialog = Node<VariantDialog>("VariantDialog", rect, Vector2.zero, Vector2.zero); gui.m_variantDialog.gameObject.SetActive(false);
        gui.m_uiGroups = new[] { gui.m_playerGrid.m_uiGroup, gui.m_containerGrid.m_uiGroup };
        gui.m_container.gameObject.SetActive(false);
        o.SetActive(true);
        return gui;
    }

    static T Node<T>(string name, Transform parent, Vector2 position, Vector2 size, params Type[] more) where T : Component
    {
        var rect = (RectTransform)new GameObject(name, new[] { typeof(RectTransform) }.Concat(more).ToArray()).transform;
        rect.SetParent(parent, false); rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1); rect.anchoredPosition = position; rect.sizeDelta = size;
        return rect.GetComponent<T>() ?? rect.gameObject.AddComponent<T>();
    }

    static RectTransform Panel(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var panel = Node<RectTransform>(name, parent, position, size, typeof(Image));
        Node<Image>("Bkg", panel, Vector2.zero, size);
        return panel;
    }

    // A grid and its cell prefab: a 64x64 button with the icon, marks, labels, durability bar, tooltip and pointer handlers.
    static InventoryGrid Grid(string name, RectTransform panel)
    {
        var grid = Node<InventoryGrid>(name, panel, new Vector2(20, -40), new Vector2(560, 320), typeof(UIGroupHandler));
        grid.m_uiGroup = grid.GetComponent<UIGroupHandler>(); grid.m_tooltipAnchor = (RectTransform)grid.transform;
        var cell = Node<InventoryElement>("Element", grid.transform, Vector2.zero, new Vector2(64, 64), typeof(Image), typeof(Button), typeof(UIInputHandler), typeof(UIDragHandler), typeof(UITooltip));
        cell.gameObject.SetActive(false);
        Image Mark(string part) { var image = Node<Image>(part, cell.transform, Vector2.zero, new Vector2(64, 64)); image.raycastTarget = false; return image; }
        TMP_Text Label(string part) { var text = Node<TextMeshProUGUI>(part, cell.transform, Vector2.zero, new Vector2(64, 20)); text.raycastTarget = false; return text; }
        cell.m_icon = Mark("icon"); cell.m_equiped = Mark("equiped"); cell.m_queued = Mark("queued"); cell.m_noteleport = Mark("noteleport"); cell.m_food = Mark("foodicon");
        cell.m_amount = Label("amount"); cell.m_quality = Label("quality"); Label("binding");
        cell.m_selected = Node<RectTransform>("selected", cell.transform, Vector2.zero, new Vector2(64, 64)).gameObject; cell.m_selected.SetActive(false);
        cell.m_durability = Node<GuiBar>("durability", cell.transform, new Vector2(0, -58), new Vector2(64, 6));
        cell.m_tooltip = cell.GetComponent<UITooltip>(); cell.m_button = cell.GetComponent<Button>(); cell.m_button.targetGraphic = cell.GetComponent<Image>();
        grid.m_elementPrefab = cell.gameObject;
        return grid;
    }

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
        // Only the amount label is filled in here; the game's version also sets the requirement's
        // icon and name and tints the amount when the player holds too few.
        elementRoot.Find("res_amount").GetComponent<TMP_Text>().text = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) + "/" + amount;
        return true;
    }

    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || !player.HaveRequirements(m_craftRecipe, false, CraftQuality(), CraftMultiplier())) return;
        int quality = CraftQuality();
        // A recipe that takes only one of its ingredients spends the first that the player has enough of, and yields by its quality.
        int amount = m_craftRecipe.GetAmount(quality, out int need, out ItemData single, CraftMultiplier());
        if (single != null) player.GetInventory().RemoveItem(single.m_shared.m_name, need, single.m_quality);
        else player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, CraftMultiplier());
        if (m_craftUpgradeItem != null) { m_craftUpgradeItem.m_quality = quality; m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability(); }
        else player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, amount, quality, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, false, true);
    }

    /// <summary>
    /// Any worn item that uses durability counts as repairable here; the game also requires the
    /// current crafting station to be the one the item's recipe names, at a high enough level.
    /// </summary>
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
