using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace BetterTweaks.Tests;

/// <summary>
/// The slot panel, its drags, drops into slots, container transfers and window, and the ammo slot: the plug-in
/// starts as example/ starts it, the inventory window opens in the stand-in GUI and the mouse acts through its
/// event system.
/// </summary>
public sealed class SlotPanelTests
{
    const string Slots = "[Equipment.Toggles]\nEnable Quick Slots = true\nEnable Equipment Slots = true\n[Equipment]\nAmmo Slot = true\n";

    static (Player, InventoryGui) Open(Host host, Container chest = null)
    {
        var player = host.Spawn(); var gui = InventoryGui.Create(); gui.Show(chest); Host.Frames(2);
        return (player, gui);
    }
    static Vector2 At(Transform t, float x = .5f, float y = .5f) { var r = ((RectTransform)t).rect; return t.TransformPoint(new Vector2(r.x + r.width * x, r.y + r.height * y)); }
    static Transform Slot(InventoryGui gui, string name) => gui.m_player.GetComponentsInChildren<InventoryElement>().First(e => e.name == "Slot " + name).transform;
    static Transform Cell(InventoryGrid grid, int x, int y) => grid.transform.GetChild(1 + y * grid.GetInventory().GetWidth() + x);
    static void Click(Vector2 at, int button = 0)
    {
        StandIn.SetMousePosition(at); StandIn.SetKey(KeyCode.Mouse0 + button, true); StandIn.Frame();
        StandIn.SetKey(KeyCode.Mouse0 + button, false); StandIn.Frame();
    }
    // The pointer first moves past the 10 pixels that start a drag, then by the given offset.
    static void Drag(Vector2 from, Vector2 by)
    {
        StandIn.SetMousePosition(from); StandIn.SetKey(KeyCode.Mouse0, true); StandIn.Frame();
        StandIn.SetMousePosition(from += by.normalized * 12); StandIn.Frame();
        StandIn.SetMousePosition(from + by); StandIn.Frame(); StandIn.SetKey(KeyCode.Mouse0, false); StandIn.Frame();
    }
    static void Pad(KeyCode button) { StandIn.SetKey(button, true); StandIn.Frame(); StandIn.SetKey(button, false); StandIn.Frame(); }
    static ItemDrop.ItemData Item(string name, ItemType type, int stack = 1, int max = 1)
    { var item = Host.Prefab(name, max, type).m_itemData.Clone(); item.m_stack = stack; return item; }

    [Fact]
    public void OpenedInventoryBuildsTheSlotPanelAndTheGamepadMovesBetweenItsCells()
    {
        using var host = new Host(Slots + "[Interface]\nHide Helmet Button = true\n");
        var (player, gui) = Open(host);
        var root = gui.m_player.Find("BetterTweaks slots");
        Assert.Equal(new[] { "Equipment panel", "Quick slots panel", "Ammo panel", "Helmet visibility", "Cape visibility" }, root.Cast<Transform>().Select(t => t.name));
        Assert.True(Slot(gui, "Quick1").gameObject.activeInHierarchy && Slot(gui, "Helmet").gameObject.activeInHierarchy && Slot(gui, "Ammo").gameObject.activeInHierarchy);
        Assert.Equal("Hide Helmet", root.Find("Helmet visibility").GetComponentInChildren<TMPro.TMP_Text>().text);
        Assert.False(root.Find("Cape visibility").gameObject.activeSelf);
        // Placed right of the player panel, top-aligned with it.
        Assert.Equal(At(gui.m_player, 1, 1) + new Vector2(8, 0), (Vector2)root.position);
        var belt = Item("Belt", ItemType.Utility); player.GetInventory().AddItem(belt);
        // A press on a cell gives the panel focus; the d-pad then moves from the helmet to the utility cell beside it,
        // and X uses the belt there.
        InputSystem.AddDevice<Gamepad>(); Click(At(Slot(gui, "Quick1")));
        Pad(KeyCode.JoystickButton11);
        Assert.Equal("Slot Utility", EventSystem.current.currentSelectedGameObject.name);
        Pad(KeyCode.JoystickButton2);
        Assert.True(player.IsItemEquiped(belt));
    }

    [Fact]
    public void DraggingTheSlotPanelKeepsItsPosition()
    {
        using var host = new Host(Slots + "[Equipment.Equipment Panel]\nEquipment Panel Draggable = true\n");
        var (_, gui) = Open(host);
        var root = gui.m_player.Find("BetterTweaks slots"); var before = (Vector2)root.position;
        // From the empty strip of the equipment panel, right of its second column.
        Drag(At(root.Find("Equipment panel"), .98f, .5f), new Vector2(100, -150));
        // x from the parent's left edge and y down from its top: default spot (1148, 100) moved by the drag.
        Assert.Equal(new Vector2(1248, 250), Plugin.Settings.Get<Vector2>("Equipment.Equipment Panel", "Equipment Panel Position"));
        Host.Frames(2);
        Assert.Equal(before + new Vector2(100, -150), (Vector2)root.position);
    }

    [Fact]
    public void DraggingTheAmmoPanelStoresItsAnchoredPosition()
    {
        using var host = new Host(Slots + "[Interface]\nDrag Ammo Slot Panel = true\n");
        var (_, gui) = Open(host);
        var root = (RectTransform)gui.m_player.Find("BetterTweaks slots"); var ammo = (RectTransform)root.Find("Ammo panel");
        Assert.Equal(new Vector2(436, -388), ammo.anchoredPosition);
        Drag(At(ammo, .5f, .95f), new Vector2(60, -40));
        Host.Frames(1);
        Assert.Equal(new Vector2(496, -428), Plugin.Settings.Get<Vector2>("Interface", "Ammo Slot Panel Position"));
        Assert.Equal(new Vector2(496, -428), ammo.anchoredPosition);
        Assert.Equal(new Vector2(584, 532), root.sizeDelta);
    }

    [Fact]
    public void ClicksMoveItemsIntoAndOutOfSlots()
    {
        using var host = new Host(Slots);
        var (player, gui) = Open(host); var inventory = player.GetInventory();
        var sword = Item("Sword", ItemType.OneHandedWeapon); var helmet = Item("Helmet", ItemType.Helmet);
        inventory.AddItem(sword, new Vector2i(0, 0)); inventory.AddItem(helmet, new Vector2i(1, 0)); Host.Frames(1);
        // A sword is no helmet: the drop onto the helmet slot changes nothing.
        Click(At(Cell(gui.m_playerGrid, 0, 0))); Click(At(Slot(gui, "Helmet")));
        Assert.Equal(new Vector2i(0, 0), sword.m_gridPos);
        Click(At(Cell(gui.m_playerGrid, 1, 0))); Click(At(Slot(gui, "Helmet")));
        Assert.Equal(new Vector2i(0, 5), helmet.m_gridPos);
        Assert.Equal("Helmet", helmet.m_customData["bettertweaks_slot"]);
        Assert.True(player.IsItemEquiped(helmet));
        // Out again onto an empty cell of the bag: the worn helmet is unequipped there.
        Click(At(Slot(gui, "Helmet"))); Click(At(Cell(gui.m_playerGrid, 3, 2))); Host.Frames(2);
        Assert.Equal(new Vector2i(3, 2), helmet.m_gridPos);
        Assert.False(player.IsItemEquiped(helmet));
    }

    [Fact]
    public void ContainerWindowSitsBelowTheBagDragsAndResetsOnRightClick()
    {
        using var host = new Host(Slots + "[Equipment.Container Window]\nContainer Draggable = true\n");
        var chest = new GameObject("Chest").AddComponent<Container>();
        var (_, gui) = Open(host, chest); var window = gui.m_container;
        // The bag's bottom edge is at -480, so the chest's top edge goes to -492.
        Assert.Equal(new Vector2(540, -492), window.anchoredPosition);
        Drag(At(window, .95f, .05f), new Vector2(-200, 100)); Host.Frames(1);
        Assert.Equal(new Vector2(340, -392), Plugin.Settings.Get<Vector2>("Equipment.Container Window", "Container Position"));
        Assert.Equal(new Vector2(340, -392), window.anchoredPosition);
        Click(At(window, .95f, .05f), 1); Host.Frames(1);
        Assert.Equal(Vector2.zero, Plugin.Settings.Get<Vector2>("Equipment.Container Window", "Container Position"));
        // Automatic again: back up to 12 below the bag, where it was dragged across.
        Assert.Equal(new Vector2(340, -492), window.anchoredPosition);
        // When the GUI is destroyed the window gets its own place back and loses the handle.
        var handle = window.GetComponent<BetterTweaks.Services.ContainerWindowDrag>(); Object.Destroy(gui.gameObject);
        Assert.Equal(new Vector2(540, -520), window.anchoredPosition); Assert.False(handle);
    }

    [Fact]
    public void ChestTransfersStackTakeAndSplitSlotAware()
    {
        using var host = new Host(Slots);
        var chest = new GameObject("Chest").AddComponent<Container>();
        var (player, gui) = Open(host, chest); var bag = player.GetInventory(); var box = chest.GetInventory();
        var wood = Item("Wood", ItemType.Material, 40, 50); bag.AddItem(wood, new Vector2i(0, 0));
        var stored = wood.Clone(); stored.m_stack = 30; box.AddItem(stored, new Vector2i(0, 0));
        // Stack all tops the chest's 30 up to 50 and starts a stack of 20 beside it.
        var hud = new GameObject("MessageHud").AddComponent<MessageHud>();
        Assert.Equal(40, box.StackAll(bag, true)); Assert.Equal("$msg_stackall 40", hud.m_centerMessage);
        Assert.Equal(new[] { 50, 20 }, box.GetAllItems().Select(i => i.m_stack));
        Assert.Empty(bag.GetAllItems());
        // Take all: the helmet goes to its slot, each wood stack whole into the bag.
        var helmet = Item("Helmet", ItemType.Helmet); box.AddItem(helmet, new Vector2i(2, 1));
        bag.MoveAll(box);
        Assert.Empty(box.GetAllItems());
        Assert.Equal(new Vector2i(0, 5), helmet.m_gridPos);
        Assert.Equal(new[] { 50, 20 }, bag.GetAllItems().Where(i => i.m_shared.m_name == "$Wood").Select(i => i.m_stack));
        // Split with Shift: half of the 50 picked up in the bag and dropped into the chest.
        var full = bag.GetAllItems().First(i => i.m_stack == 50);
        StandIn.SetKey(KeyCode.LeftShift, true); Click(At(Cell(gui.m_playerGrid, full.m_gridPos.x, full.m_gridPos.y))); StandIn.SetKey(KeyCode.LeftShift, false);
        Click(At(Cell(gui.m_containerGrid, 1, 1)));
        Assert.Equal(25, full.m_stack);
        Assert.Equal(25, box.GetItemAt(1, 1).m_stack);
    }

    [Fact]
    public void AFailedTransferRestoresBothSidesAndBlocksSaving()
    {
        using var host = new Host(Slots);
        var chest = new GameObject("Chest").AddComponent<Container>();
        var (player, _) = Open(host, chest); var bag = player.GetInventory(); var box = chest.GetInventory();
        var wood = Item("Wood", ItemType.Material, 30, 50); box.AddItem(wood, new Vector2i(1, 1));
        box.m_onChanged += () => throw new System.IO.IOException("disk full");
        Assert.Throws<System.IO.IOException>(() => bag.MoveAll(box));
        Assert.Same(wood, box.GetItemAt(1, 1)); Assert.Equal(30, wood.m_stack);
        Assert.Empty(bag.GetAllItems());
        Assert.Equal("Inventory transfer interrupted; records restored and saving blocked: disk full", Plugin.LoadError);
        Assert.Throws<System.InvalidOperationException>(() => bag.MoveAll(box));
        Assert.Throws<System.InvalidOperationException>(() => player.Save(new ZPackage()));
    }

    [Fact]
    public void ArrowsInTheAmmoSlotStayEquippedAndAreCounted()
    {
        using var host = new Host(Slots);
        var (player, gui) = Open(host); var bag = player.GetInventory();
        var arrows = Item("ArrowWood", ItemType.Ammo, 50, 100); var spare = arrows.Clone(); spare.m_stack = 20;
        bag.AddItem(arrows, new Vector2i(0, 0)); bag.AddItem(spare, new Vector2i(1, 0)); Host.Frames(1);
        Click(At(Cell(gui.m_playerGrid, 0, 0))); Click(At(Slot(gui, "Ammo")));
        // Slot 28 is (4, Rows + 3).
        Assert.Equal(new Vector2i(4, 7), arrows.m_gridPos);
        Assert.Same(arrows, player.GetAmmoItem());
        Assert.Equal(70, BetterTweaks.Services.AmmoSlots.Count(player, BetterTweaks.Services.AmmoSlots.Current(player)));
        // Unequipped, the slot's arrows are equipped again at the next inventory change.
        player.UnequipItem(arrows, false); bag.AddItem(Item("Stone", ItemType.Material));
        Assert.Same(arrows, player.GetAmmoItem());
    }

    [Fact]
    public void ACellPrefabWithoutItsElementDisablesThePanelOnceWithAWarning()
    {
        using var host = new Host(Slots);
        host.Spawn(); var gui = InventoryGui.Create();
        Object.Destroy(gui.m_playerGrid.m_elementPrefab.GetComponent<InventoryElement>());
        gui.Show(null); Host.Frames(3);
        Assert.Single(host.Log, l => l == "Warning: Native slot panel disabled: Native inventory cell is unavailable.");
        Assert.False(gui.m_player.Find("BetterTweaks slots").gameObject.activeSelf);
    }

    [Fact]
    public void RecoveredStacksArePagedScrolledWithoutTheDragKeyAndTakenBackByAClick()
    {
        using var host = new Host(Slots + "[Equipment.Equipment Panel]\nEquipment Panel Draggable = true\nEquipment Panel Drag Key = LeftAlt\n");
        var player = host.Spawn(); var bag = player.GetInventory(); var stone = Host.Prefab("Stone", 1, ItemType.Material).m_itemData;
        for (int i = 0; i < 32; i++) bag.AddItem(stone.Clone(), new Vector2i(i % 8, i / 8));
        // Thirteen stacks left in the unused hidden cells by an older layout find no free visible cell when saving.
        foreach (var x in new[] { 6, 7, 0, 1, 2, 3, 4, 5, 6, 7, 5, 6, 7 }.Select((x, i) => (x, y: i < 2 ? 4 : i < 10 ? 6 : 7)))
        { var lost = stone.Clone(); lost.m_gridPos = new Vector2i(x.x, x.y); bag.GetAllItems().Add(lost); }
        player.Save(new ZPackage());
        var gui = InventoryGui.Create(); gui.Show(null); Host.Frames(2);
        var root = gui.m_player.Find("BetterTweaks slots"); var content = (RectTransform)root.GetComponentsInChildren<RectTransform>().First(r => r.name == "Slots content");
        var heading = content.Find("Recovery heading").GetComponent<TMPro.TMP_Text>();
        Assert.Equal("Recovery: 13 stacks · 1/2", heading.text);
        // Alt is not held, so the drag scrolls the taller content up instead of moving the panel.
        Drag(At(root.Find("Equipment panel"), .98f, .5f), new Vector2(0, 100));
        Assert.Equal(Vector2.zero, Plugin.Settings.Get<Vector2>("Equipment.Equipment Panel", "Equipment Panel Position"));
        Assert.Equal(100, content.anchoredPosition.y);
        Click(At(content.Find("Next"))); Host.Frames(1);
        Assert.Equal("Recovery: 13 stacks · 2/2", heading.text);
        bag.RemoveItem(bag.GetItemAt(5, 3));
        Click(At(content.GetComponentsInChildren<InventoryElement>().First(e => e.name == "Recovery cell").transform)); Host.Frames(1);
        Assert.Equal("Recovery: 12 stacks · 1/1", heading.text);
        Assert.NotNull(bag.GetItemAt(5, 3));
    }

    [Fact]
    public void ASwapIntoASlotGivesEachItemTheAssignmentWhereItLands()
    {
        using var host = new Host(Slots);
        var (player, gui) = Open(host); var bag = player.GetInventory();
        var worn = Item("HelmetBronze", ItemType.Helmet); var other = Item("HelmetLeather", ItemType.Helmet);
        bag.AddItem(worn); bag.AddItem(other, new Vector2i(2, 1)); Host.Frames(1);
        Assert.Equal(new Vector2i(0, 5), worn.m_gridPos);
        Click(At(Cell(gui.m_playerGrid, 2, 1))); Click(At(Slot(gui, "Helmet")));
        Assert.Equal(new Vector2i(0, 5), other.m_gridPos); Assert.Equal("Helmet", other.m_customData["bettertweaks_slot"]);
        Assert.Equal(new Vector2i(2, 1), worn.m_gridPos); Assert.False(worn.m_customData.ContainsKey("bettertweaks_slot"));
        Assert.True(player.IsItemEquiped(other));
    }

    [Fact]
    public void ItemsMadeByNameForAFullBagAreDroppedInFullStacks()
    {
        using var host = new Host();
        var player = host.Spawn(); var bag = player.GetInventory(); var stone = Host.Prefab("Stone", 1, ItemType.Material).m_itemData;
        var wood = Host.Prefab("Wood", 50, ItemType.Material);
        for (int i = 0; i < 32; i++) bag.AddItem(stone.Clone(), new Vector2i(i % 8, i / 8));
        Assert.NotNull(bag.AddItem("Wood", 120, 1, 0, 0, "", new Vector2i(-1, -1), false, false, true));
        Assert.Equal(new[] { 20, 50, 50 }, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d != wood && d.m_itemData.m_shared.m_name == "$Wood").Select(d => d.m_itemData.m_stack).Order());
        Assert.Null(bag.AddItem("Nothing", 5, 1, 0, 0, "", new Vector2i(-1, -1), false, false, true));
        Assert.Null(bag.AddItem("Wood", 0, 1, 0, 0, "", new Vector2i(-1, -1), false, false, true));
        Assert.Equal(32, bag.NrOfItems());
    }

    [Fact]
    public void AStoredPositionPastTheEdgeIsPulledBackIntoTheFreeAreaBesideAnOpenChest()
    {
        using var host = new Host(Slots + "[Equipment.Equipment Panel]\nEquipment Panel Position = {\"x\":1900.0,\"y\":100.0}\n" +
            "[Equipment.Container Window]\nContainer Position = {\"x\":1150.0,\"y\":-100.0}\n");
        var (_, gui) = Open(host, new GameObject("Chest").AddComponent<Container>());
        var root = gui.m_player.Find("BetterTweaks slots");
        // The chest right of the bag leaves a strip too narrow beside it, so the 524-wide panel goes under the chest,
        // 8 units below its bottom (at 600 on screen) and 8 inside the right edge of the screen, at full size.
        Assert.Equal(new Vector2(1920 - 8 - 524, 600 - 8), (Vector2)root.position);
        Assert.Equal(Vector3.one, root.lossyScale);
    }
}
