/*
 * Builds and runs an extra slot panel inside the native inventory window. It holds quick, ammo,
 * equipment, cosmetic and recovery cells, all cloned from the native cell prefab, and their clicks
 * are passed on to the native grid's select and right-click callbacks. Install hooks the window's
 * Awake, UpdateInventory and OnDestroy methods. The panel is built lazily on the first visible
 * update, then laid out, positioned and rendered on every later update. Close destroys it and
 * resets the static state, so the next update rebuilds it. All fields are static, so one panel
 * exists at a time, bound to the window in owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BetterTweaks.Patching;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace BetterTweaks.Services;

static class SlotPanel
{
    /// <summary>
    /// root parents the three panels and the two toggle buttons. content sits inside the equipment
    /// panel's masked viewport and holds the equipment and cosmetic cells, the recovery heading,
    /// the recovery cells and the page buttons. Quick and ammo cells are created in content and
    /// then moved to their own panels.
    /// </summary>
    static RectTransform root, content, equipmentPanel, quickPanel, ammoPanel;
    /// <summary>
    /// Copied in Build from a hotkey-bar binding label when one is found, otherwise from the player
    /// name; Text gives it to every label.
    /// </summary>
    static Color textColor;
    /// <summary>
    /// The window the panel was built for. Null means not built, or closed. Update closes the panel
    /// when a different window calls it.
    /// </summary>
    static InventoryGui owner;
    static TMP_Text recoveryTitle;
    static Button previous, next, helmetToggle, capeToggle;
    static TMP_Text helmetToggleLabel, capeToggleLabel;
    /// <summary>
    /// Appended to owner.m_uiGroups while the panel is shown and removed by DetachGroup, so gamepad
    /// focus can move onto the panel.
    /// </summary>
    static UIGroupHandler group;
    /// <summary>
    /// Filled by Build in a fixed order: six quick cells (slots 0–5), ammo, eight equipment cells
    /// (slots 8–15) and four cosmetic cells (slots 24–27).
    /// </summary>
    static readonly List<Cell> cells = new();
    /// <summary>
    /// A pool of PageSize cells that is reused for every recovery page; only their RecoveryItem
    /// changes when the page changes.
    /// </summary>
    static readonly List<Cell> recoveryCells = new();
    /// <summary>
    /// Zero-based recovery page. The Next button increments it without a bound, and Update clamps
    /// it into range every frame.
    /// </summary>
    static int page;
    /// <summary>
    /// Set when Update throws. While it is set Update returns early, and only Close clears it.
    /// </summary>
    static bool failed;
    /// <summary>
    /// The window whose panel poses were captured in Awake. LayoutMatrix uses those poses only for
    /// this window.
    /// </summary>
    static InventoryGui animationOwner;
    const int PageSize = 12;
    /// <summary>
    /// Either 2 or 3, set in Update. It drives the panel width and the recovery grid wrap.
    /// </summary>
    static int columns;
    /// <summary>
    /// Spacing is the cell pitch, a 64 px cell plus a 4 px gap. RowHeight is used only as the
    /// scroll step, and Padding is the inset from the panel edges.
    /// </summary>
    const float Spacing = 68f, RowHeight = 84f, Padding = 12f;
    /// <summary>
    /// Slot indexes InventorySlots. Recovery cells all carry slot 0 and are identified by
    /// RecoveryItem and their membership in recoveryCells instead.
    /// </summary>
    sealed class Cell
    {
        internal InventoryElement Element;
        internal TMP_Text Label;
        internal int Slot;
        internal ItemDrop.ItemData RecoveryItem;
    }
    /// <summary>
    /// The anchored position, scale and rotation of a native panel as they were in Awake.
    /// LayoutMatrix substitutes these for the live values, so layout stays fixed while the window
    /// animates its panels.
    /// </summary>
    sealed class PanelPose
    {
        internal RectTransform Rect;
        internal Vector2 Position;
        internal Vector3 Scale;
        internal Quaternion Rotation;
    }
    static PanelPose[] panelPoses = [];
    /// <summary>
    /// CapturePoses and Destroyed are registered in the same handler slot, while Update is passed
    /// after a null, in the next slot.
    /// </summary>
    internal static void Install(BetterTweaks.Patching.PatchRegistry patches)
    {
        patches.Add(typeof(InventoryGui), "Awake", [], typeof(SlotPanel), nameof(CapturePoses));
        patches.Add(typeof(InventoryGui), "UpdateInventory", [typeof(Player)], typeof(SlotPanel), null, nameof(Update));
        patches.Add(typeof(InventoryGui), "OnDestroy", [], typeof(SlotPanel), nameof(Destroyed));
    }
    /// <summary>
    /// The label is a clone of the window's player-name text, so it keeps the native font and
    /// material. It starts in content, and callers reparent it where needed.
    /// </summary>
    static TMP_Text Text(string name, string text, Vector2 position, Vector2 size, float fontSize = 18)
    {
        var label = UnityEngine.Object.Instantiate(owner.m_playerName, content);
        label.name = name;
        label.text = text;
        label.fontSize = fontSize;
        label.color = textColor;
        label.enableAutoSizing = false;
        label.raycastTarget = false;
        label.alignment = TextAlignmentOptions.MidlineLeft;
        Place(label.rectTransform, position, size);
        label.gameObject.SetActive(true);
        return label;
    }
    /// <summary>
    /// The pivot and both anchors are set to the parent's top-left corner, so a position is an
    /// offset from that corner and negative y moves downward.
    /// </summary>
    static void Place(RectTransform rect, Vector2 position, Vector2 size)
    {
        rect.pivot = rect.anchorMin = rect.anchorMax = new(0, 1);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }
    /// <summary>
    /// Creates a 92×30 button at (x, 0). Update repositions it every frame, and the centred label
    /// is reparented onto the button.
    /// </summary>
    static Button PageButton(string text, float x, Action action)
    {
        var o = new GameObject(text, typeof(RectTransform), typeof(Image), typeof(Button));
        o.transform.SetParent(content, false);
        var rect = (RectTransform)o.transform;
        Place(rect, new(x, 0), new(92, 30));
        o.GetComponent<Image>().color = new(0.22f, .19f, .13f, .95f);
        var button = o.GetComponent<Button>();
        button.onClick.AddListener(() => action());
        var label = Text(text + " label", text, Vector2.zero, rect.sizeDelta);
        label.transform.SetParent(rect, false);
        label.alignment = TextAlignmentOptions.Center;
        return button;
    }
    /// <summary>
    /// Builds both visibility toggles from a copy of the craft button. The copy is made under an
    /// inactive staging object, so it stays inactive while its listeners, extra input hooks,
    /// tooltip and localization are replaced or turned off. It is then moved to root and shown.
    /// </summary>
    static Button CreateHelmetButton(Action action)
    {
        var staging = new GameObject("Helmet button staging");
        staging.SetActive(false);
        staging.transform.SetParent(root, false);
        var button = UnityEngine.Object.Instantiate(owner.m_craftButton, staging.transform, false);
        button.gameObject.SetActive(false);
        button.name = "Helmet visibility";
        // Replacing the event drops every listener copied from the craft button, so only action
        // runs on click.
        button.onClick = new();
        button.onClick.AddListener(() => action());
        button.interactable = true;
        foreach (var trigger in button.GetComponentsInChildren<EventTrigger>(true)) trigger.enabled = false;
        foreach (var gamePad in button.GetComponentsInChildren<UIGamePad>(true)) gamePad.enabled = false;
        // Click and hover sounds are copied from the take-all button's ButtonSfx, and the
        // component is added first if the copy lacks one.
        var template = owner.m_takeAllButton.GetComponent<ButtonSfx>();
        var sfx = button.GetComponent<ButtonSfx>() ?? button.gameObject.AddComponent<ButtonSfx>();
        sfx.m_sfxPrefab = template.m_sfxPrefab;
        sfx.m_sfxPrefabVibrationOnly = template.m_sfxPrefabVibrationOnly;
        sfx.m_selectSfxPrefab = template.m_selectSfxPrefab;
        sfx.m_selectSfxPrefabVibrationOnly = template.m_selectSfxPrefabVibrationOnly;
        sfx.m_enterSfxPrefab = template.m_enterSfxPrefab;
        sfx.m_enterSfxPrefabVibrationOnly = template.m_enterSfxPrefabVibrationOnly;
        sfx.enabled = true;
        foreach (var tooltip in button.GetComponentsInChildren<UITooltip>(true)) tooltip.enabled = false;
        // Localization is turned off on the copy, so the text written by UpdateHelmetLabel is the
        // text shown.
        foreach (var localize in button.GetComponentsInChildren<Localize>(true)) localize.enabled = false;
        // The button is moved out before the staging object is destroyed; destroying the staging
        // object with the button still under it would also destroy the button.
        button.transform.SetParent(root, false);
        Place((RectTransform)button.transform, Vector2.zero, new(132, 32));
        button.gameObject.SetActive(true);
        UnityEngine.Object.Destroy(staging);
        return button;
    }
    /// <summary>
    /// Clones the native grid cell and rewires its input to Select and Use. Initialize gets grid
    /// coordinates from the slot, so slot 26 becomes column 2, row 3. Throws if the prefab lacks
    /// the element or the input handler; Update catches that and turns the panel off.
    /// </summary>
    static Cell Create(int slot, Vector2 position, string label, bool recovery = false)
    {
        var raw = UnityEngine.Object.Instantiate(owner.m_playerGrid.m_elementPrefab, content);
        raw.name = recovery ? "Recovery cell" : "Slot " + InventorySlots.Names[slot];
        var cell = new Cell { Slot = slot, Element = raw.GetComponent<InventoryElement>() };
        if (cell.Element == null) throw new InvalidOperationException("Native inventory cell is unavailable.");
        Place((RectTransform)raw.transform, position, new(64, 64));
        cell.Element.Initialize(slot % 8, slot / 8);
        var binding = raw.transform.Find("binding")?.GetComponent<TMP_Text>();
        if (binding != null) binding.enabled = false;
        // The label is 64×20 and placed 21 px above the cell's top edge, because y increases
        // upward with the top-left anchor.
        cell.Label = Text(raw.name + " label", label, position + new Vector2(0, 21), new(64, 20), 16);
        cell.Label.alignment = TextAlignmentOptions.Center;
        var input = raw.GetComponentInChildren<UIInputHandler>(true);
        if (input == null) throw new InvalidOperationException("Native inventory input handler is unavailable.");
        // With a mouse, Select runs on left press; with touch, it runs on a completed click. Each
        // input mode therefore selects once per tap or press.
        input.m_onLeftDown = _ => { if (!ZInput.IsTouchActive()) Select(cell, recovery); };
        input.m_onLeftClick = _ => { if (ZInput.IsTouchActive()) Select(cell, recovery); };
        input.m_onRightDown = _ => Use(cell, recovery);
        // Clearing these keeps the handlers copied from the prefab from also acting on the native
        // grid.
        input.m_onLeftUp = null;
        input.m_onPointerEnter = null;
        var drag = raw.GetComponentInChildren<UIDragHandler>(true);
        if (drag != null)
        {
            // On touch, starting a drag picks the item up, and releasing over this cell while an
            // item is being dragged drops it here.
            drag.m_onBeginDrag = _ => { if (ZInput.IsTouchActive()) Select(cell, recovery); };
            drag.m_onEndDrag = null;
            drag.m_onReleasedOn = _ => { if (ZInput.IsTouchActive() && Fields.Get<ItemDrop.ItemData>(owner, "m_dragItem") != null) Select(cell, recovery); };
        }
        // Clicks come only through the input handler above, and navigation is off because Gamepad
        // moves the selection itself.
        cell.Element.m_button.onClick = new();
        cell.Element.m_button.navigation = new() { mode = Navigation.Mode.None };
        return cell;
    }
    /// <summary>
    /// Checked by every action. Clicks are ignored while the window is hidden, after a load error,
    /// or while the player is missing, dead or teleporting.
    /// </summary>
    static bool CanInteract => owner != null && InventoryGui.IsVisible() && Plugin.LoadError == null &&
        Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting();
    /// <summary>
    /// Recovery cells move their item back into the inventory. Other cells call the native grid's
    /// select callback with the slot's grid position, using a modifier from Shift (Split) or Ctrl
    /// (Move), or the one Gamepad passes in. The panel's group then takes focus.
    /// </summary>
    static void Select(Cell cell, bool recovery, InventoryGrid.Modifier? controllerModifier = null)
    {
        if (!CanInteract) return;
        var player = Player.m_localPlayer;
        if (recovery)
        {
            // Recovery is skipped while an item is being dragged. A message is shown when
            // InventorySlots.Recover reports that there is no room.
            if (Fields.Get<ItemDrop.ItemData>(owner, "m_dragItem") == null && !InventorySlots.Recover(player, cell.RecoveryItem))
                player.Message(MessageHud.MessageType.Center, "No empty inventory cell for recovery.");
            return;
        }
        var grid = owner.m_playerGrid;
        var item = InventorySlots.At(player, cell.Slot);
        var modifier = InventoryGrid.Modifier.Select;
        if (ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true)) modifier = InventoryGrid.Modifier.Split;
        else if (ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true)) modifier = InventoryGrid.Modifier.Move;
        // Read before the callback, which can change the dragged item, so the check below can tell
        // whether this click dropped something.
        var draggedItem = Fields.Get<ItemDrop.ItemData>(owner, "m_dragItem");
        grid.m_onSelected?.Invoke(grid, item, InventorySlots.PositionFor(player, cell.Slot), controllerModifier ?? modifier);
        FocusGroup();
        var result = InventorySlots.At(player, cell.Slot);
        // Example: dropping a dragged helmet on slot 8 leaves a new, unequipped item there, so it
        // is equipped at once. The same applies to slots 8–15 and the ammo slot; quick and
        // cosmetic slots only receive the item.
        if ((cell.Slot is >= 8 and < 16 or AmmoSlots.Index) && draggedItem != null && result != null && result != item && !result.m_equipped)
            player.UseItem(player.GetInventory(), result, true);
    }
    /// <summary>
    /// Right-click passes the slot's item and grid position to the native grid's right-click
    /// callback. It does nothing for recovery cells.
    /// </summary>
    static void Use(Cell cell, bool recovery)
    {
        if (!CanInteract || recovery) return;
        var grid = owner.m_playerGrid;
        grid.m_onRightClick?.Invoke(grid, InventorySlots.At(Player.m_localPlayer, cell.Slot), InventorySlots.PositionFor(Player.m_localPlayer, cell.Slot));
    }
    /// <summary>
    /// Copies the player panel's "Bkg" child, stretches it to fill the panel and moves it to the
    /// back. Its graphics stop catching raycasts so clicks reach the cells. The panel's own fill is
    /// cleared, so only the copy shows; without a Bkg child, the dark fill stays.
    /// </summary>
    static void CreateBackground(RectTransform panel)
    {
        if (owner.m_player.Find("Bkg") is not RectTransform background) return;
        var copy = UnityEngine.Object.Instantiate(background, panel, false);
        copy.name = "Inventory background";
        copy.anchorMin = Vector2.zero;
        copy.anchorMax = Vector2.one;
        copy.pivot = new(.5f, .5f);
        copy.offsetMin = copy.offsetMax = Vector2.zero;
        copy.localScale = Vector3.one;
        copy.localRotation = Quaternion.identity;
        foreach (var graphic in copy.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
        copy.SetAsFirstSibling();
        copy.gameObject.SetActive(true);
        panel.GetComponent<Image>().color = Color.clear;
    }
    static RectTransform CreatePanel(string name)
    {
        var panel = (RectTransform)new GameObject(name, typeof(RectTransform), typeof(Image)).transform;
        panel.SetParent(root, false);
        Place(panel, Vector2.zero, Vector2.zero);
        panel.GetComponent<Image>().color = new(.06f, .055f, .04f, .96f);
        CreateBackground(panel);
        return panel;
    }
    /// <summary>
    /// owner is assigned first because Text, Create and CreateHelmetButton all clone from it. Every
    /// cell starts at zero, and Update positions them. If a Create call throws here, the objects
    /// already created stay, and Update's catch hides root.
    /// </summary>
    static void Build(InventoryGui gui)
    {
        owner = gui;
        root = (RectTransform)new GameObject("BetterTweaks slots", typeof(RectTransform), typeof(Image)).transform;
        root.SetParent(gui.m_player, false);
        Place(root, Vector2.zero, new(224, 286));
        root.GetComponent<Image>().color = new(.06f, .055f, .04f, .96f);
        root.GetComponent<Image>().color = Color.clear;
        equipmentPanel = CreatePanel("Equipment panel");
        quickPanel = CreatePanel("Quick slots panel");
        ammoPanel = CreatePanel("Ammo panel");
        ammoPanel.gameObject.AddComponent<AmmoSlotPanelDrag>();
        // Text colour lookup chain: a binding label inside the HUD hotkey bar, then the hotkey
        // bar's element prefab, then the inventory grid's prefab, and finally the player name
        // colour.
        var hotkeyBar = Hud.instance != null ? Hud.instance.GetComponentsInChildren<HotkeyBar>(true).FirstOrDefault() : null;
        var bindingLabel = hotkeyBar != null ? hotkeyBar.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.name == "binding") : null;
        if (bindingLabel == null && hotkeyBar != null) bindingLabel = hotkeyBar.m_elementPrefab?.transform.Find("binding")?.GetComponent<TMP_Text>();
        if (bindingLabel == null) bindingLabel = gui.m_playerGrid.m_elementPrefab.transform.Find("binding")?.GetComponent<TMP_Text>();
        textColor = bindingLabel != null ? bindingLabel.color : gui.m_playerName.color;
        // RectMask2D clips content to the equipment panel, and the scroll rect on root scrolls
        // content vertically when the recovery section makes it taller than the panel.
        var viewport = (RectTransform)new GameObject("Slots viewport", typeof(RectTransform), typeof(RectMask2D), typeof(Image)).transform;
        viewport.SetParent(equipmentPanel, false);
        viewport.anchorMin = Vector2.zero;
        viewport.anchorMax = Vector2.one;
        viewport.offsetMin = viewport.offsetMax = Vector2.zero;
        viewport.GetComponent<Image>().color = Color.clear;
        content = (RectTransform)new GameObject("Slots content", typeof(RectTransform)).transform;
        content.SetParent(viewport, false);
        Place(content, Vector2.zero, root.sizeDelta);
        var scroll = root.gameObject.AddComponent<SlotPanelScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        // One wheel notch scrolls by RowHeight, 84 px.
        scroll.scrollSensitivity = RowHeight;
        scroll.inertia = false;
        root.gameObject.AddComponent<SlotPanelDrag>();
        // Quick cells and their labels are moved into quickPanel, so MoveCell positions them
        // relative to that panel.
        for (var i = 0; i < 6; i++)
        {
            var cell = Create(i, Vector2.zero, "Quick " + (i + 1));
            cell.Element.transform.SetParent(quickPanel, false);
            cell.Label.transform.SetParent(quickPanel, false);
            cells.Add(cell);
        }
        var ammo = Create(AmmoSlots.Index, Vector2.zero, "Ammo");
        ammo.Element.transform.SetParent(ammoPanel, false);
        ammo.Label.transform.SetParent(ammoPanel, false);
        cells.Add(ammo);
        // Each name is paired with slot i + 8; Update places them in columns through
        // equipmentOrder.
        var names = new[] { "Helmet", "Chest", "Leg", "Cape", "Utility 1", "Trinket", "Utility 2", "Utility 3" };
        for (var i = 0; i < 8; i++) cells.Add(Create(i + 8, Vector2.zero, names[i]));
        var cosmeticNames = new[] { "Cosmetic Helmet", "Cosmetic Chest", "Cosmetic Leg", "Cosmetic Cape" };
        for (var i = 0; i < 4; i++)
        {
            // Cosmetic names are longer than the other labels, so they shrink between 8 and 11 pt
            // on one line to fit the 64 px label.
            var cell = Create(24 + i, Vector2.zero, cosmeticNames[i]);
            cell.Label.fontSize = 11;
            cell.Label.enableAutoSizing = true;
            cell.Label.fontSizeMin = 8;
            cell.Label.fontSizeMax = 11;
            cell.Label.textWrappingMode = TextWrappingModes.NoWrap;
            cells.Add(cell);
        }
        recoveryTitle = Text("Recovery heading", "", Vector2.zero, new(200, 26));
        // Slot 0 is a placeholder here; Select and Use branch on the recovery flag instead.
        for (var i = 0; i < PageSize; i++) recoveryCells.Add(Create(0, Vector2.zero, "", true));
        previous = PageButton("Previous", Padding, () => page = Math.Max(0, page - 1));
        next = PageButton("Next", 120, () => page++);
        // UpdateHelmetLabel runs before the cape label exists, which is why it tests
        // capeToggleLabel for null.
        helmetToggle = CreateHelmetButton(() => { if (!CanInteract) return; CosmeticArmor.ToggleHelmet(Player.m_localPlayer); UpdateHelmetLabel(); });
        helmetToggleLabel = helmetToggle.GetComponentInChildren<TMP_Text>();
        helmetToggleLabel.enableAutoSizing = false;
        helmetToggleLabel.fontSize = 14;
        helmetToggleLabel.alignment = TextAlignmentOptions.Center;
        UpdateHelmetLabel();
        Place(helmetToggleLabel.rectTransform, Vector2.zero, new(132, 32));
        helmetToggle.navigation = new() { mode = Navigation.Mode.None };
        // Built by the same helper as the helmet toggle and then renamed.
        capeToggle = CreateHelmetButton(() => { if (!CanInteract) return; CosmeticArmor.ToggleCape(Player.m_localPlayer); UpdateHelmetLabel(); });
        capeToggle.name = "Cape visibility";
        capeToggleLabel = capeToggle.GetComponentInChildren<TMP_Text>();
        capeToggleLabel.enableAutoSizing = false;
        capeToggleLabel.fontSize = 14;
        capeToggleLabel.alignment = TextAlignmentOptions.Center;
        Place(capeToggleLabel.rectTransform, Vector2.zero, new(132, 32));
        capeToggle.navigation = new() { mode = Navigation.Mode.None };
        previous.navigation = next.navigation = new() { mode = Navigation.Mode.None };
        // The group takes the player grid's priority. It does not become the default on keyboard
        // and mouse, and it stays inactive until FocusGroup or gamepad navigation activates it.
        group = root.gameObject.AddComponent<UIGroupHandler>();
        group.m_groupPriority = gui.m_playerGrid.m_uiGroup.m_groupPriority;
        group.m_setDefaultOnKBM = false;
        group.m_resetActiveElementOnStateChange = false;
        group.SetActive(false);
    }
    /// <summary>
    /// Calls the window's non-public SetActiveGroup with this panel's group, the same path the
    /// native grids use to take focus.
    /// </summary>
    static void FocusGroup() => Fields.Call(owner, "SetActiveGroup", new[] { typeof(UIGroupHandler), typeof(bool) }, new object[] { group, false });
    /// <summary>
    /// Removes the group from the window's list. If it had focus, focus goes back to the player
    /// grid, so the window is not left focused on a group it no longer lists.
    /// </summary>
    static void DetachGroup()
    {
        if (owner == null || group == null || !owner.m_uiGroups.Contains(group)) return;
        var active = group.IsActive;
        owner.m_uiGroups = owner.m_uiGroups.Where(g => g != group).ToArray();
        group.SetActive(false);
        if (active) Fields.Call(owner, "SetActiveGroup", new[] { typeof(UIGroupHandler), typeof(bool) }, new object[] { owner.m_playerGrid.m_uiGroup, false });
    }
    /// <summary>
    /// Gamepad control of the panel, run on every Update while the group is active. D-pad or
    /// left-stick presses move the selection to the nearest button in that direction. A selects,
    /// and X uses or moves. Nothing happens while a console, text input, split dialog or variant
    /// dialog is open.
    /// </summary>
    static void Gamepad()
    {
        if (!group.IsActive || !ZInput.IsExclusiveGamepadActive() || !CanInteract || Console.IsVisible() ||
            TextInput.IsVisible() || owner.m_splitDialog.IsActive || owner.m_variantDialog.gameObject.activeSelf) return;
        var buttons = root.GetComponentsInChildren<Button>().Where(b => b.interactable && b.gameObject.activeInHierarchy).ToArray();
        if (buttons.Length == 0 || EventSystem.current == null) return;
        // When nothing in the panel is selected, the first active, interactable button is used.
        var selected = buttons.FirstOrDefault(b => b.gameObject == EventSystem.current.currentSelectedGameObject) ?? buttons[0];
        var direction = Vector2.zero;
        if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft")) direction = Vector2.left;
        else if (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight")) direction = Vector2.right;
        else if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp")) direction = Vector2.up;
        else if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown")) direction = Vector2.down;
        // Each candidate is scored by its distance along the direction plus three times its
        // sideways offset. Example: pressing right with a candidate at offset (68, 10) gives 68 +
        // 3 × 10 = 98. A candidate at (0, −68) has forward 0 and is skipped, so the search prefers
        // the same row.
        if (direction != Vector2.zero)
        {
            // Positions are compared in root's local space, so scale and rotation applied in
            // SetPosition do not affect the scores.
            var origin = root.InverseTransformPoint(selected.transform.position);
            float best = float.MaxValue;
            foreach (var candidate in buttons)
            {
                Vector2 offset = root.InverseTransformPoint(candidate.transform.position) - origin;
                float forward = Vector2.Dot(offset, direction);
                if (forward < 1) continue;
                float lateral = Mathf.Abs(offset.x * direction.y - offset.y * direction.x);
                float score = forward + lateral * 3;
                if (score < best) { best = score; selected = candidate; }
            }
        }
        selected.Select();
        // Maps the selected button back to its cell. Page and toggle buttons have no cell and
        // simply run their onClick.
        var selectedCell = cells.Concat(recoveryCells).FirstOrDefault(c => c.Element.m_button == selected);
        // A with the right trigger held drops the item, and A with the left trigger held splits
        // it. X with the left trigger moves the item; X alone runs the right-click use.
        if (ZInput.GetButtonDown("JoyButtonA"))
        {
            if (selectedCell == null) selected.onClick.Invoke();
            else Select(selectedCell, recoveryCells.Contains(selectedCell),
                ZInput.GetButton("JoyRTrigger") ? InventoryGrid.Modifier.Drop :
                ZInput.GetButton("JoyLTrigger") ? InventoryGrid.Modifier.Split : InventoryGrid.Modifier.Select);
        }
        if (selectedCell != null && ZInput.GetButtonDown("JoyButtonX"))
        {
            if (ZInput.GetButton("JoyLTrigger")) Select(selectedCell, recoveryCells.Contains(selectedCell), InventoryGrid.Modifier.Move);
            else Use(selectedCell, recoveryCells.Contains(selectedCell));
        }
    }
    /// <summary>
    /// Mirrors the native cell display: icon, equipped, queued, stack, quality, no-teleport and
    /// durability markers follow the item. Food is always off. An item being dragged shows grey.
    /// The tooltip is cleared each frame and set only while the pointer is over the cell or the
    /// cell is selected.
    /// </summary>
    static void Render(Cell cell, ItemDrop.ItemData item, Player player)
    {
        var element = cell.Element;
        element.m_icon.enabled = item != null;
        element.m_equiped.enabled = item != null && item.m_equipped;
        element.m_queued.enabled = item != null && player.IsEquipActionQueued(item);
        element.m_amount.enabled = item != null && item.m_shared.m_maxStackSize > 1;
        element.m_quality.enabled = item != null && item.m_shared.m_maxQuality > 1;
        // The no-teleport marker is hidden when the world has the TeleportAll global key set.
        element.m_noteleport.enabled = item != null && !item.m_shared.m_teleportable && ZoneSystem.instance != null && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
        element.m_food.enabled = false;
        element.m_selected.SetActive(EventSystem.current != null && EventSystem.current.currentSelectedGameObject == element.m_button.gameObject);
        element.m_durability.gameObject.SetActive(item != null && item.m_shared.m_useDurability);
        element.m_tooltip.m_topic = element.m_tooltip.m_text = "";
        if (item == null) return;
        element.m_icon.sprite = item.GetIcon();
        element.m_icon.color = Fields.Get<ItemDrop.ItemData>(owner, "m_dragItem") == item ? Color.grey : Color.white;
        element.m_amount.text = item.m_stack.ToString();
        element.m_quality.text = item.m_quality.ToString();
        element.m_durability.SetValue(item.GetDurabilityPercentage());
        element.m_durability.ResetColor();
        if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)element.transform, ZInput.pointerPosition) || element.m_selected.activeSelf)
            element.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip(), owner.m_playerGrid.m_tooltipAnchor);
        element.UpdateHighlightColor();
    }
    static void Update(InventoryGui __instance, Player player)
    {
        // A different window has called, so the old panel is torn down here and rebuilt below for
        // this window.
        if (owner != null && owner != __instance) Close();
        if (failed || Plugin.Settings == null) return;
        // The panel is hidden and its group detached when nothing can be shown: no quick slots, no
        // ammo slot, no equipment slots and an empty recovery inventory.
        if (Plugin.LoadError != null || player == null || player.IsDead() || !InventoryGui.IsVisible() ||
            InventorySlots.QuickCount <= 0 && !InventorySlots.AmmoFor(player) && !InventorySlots.EquipmentFor(player) &&
            !(InventorySlots.RecoveryFor(player)?.NrOfItems() > 0))
        {
            DetachGroup();
            if (root != null) root.gameObject.SetActive(false);
            return;
        }
        try
        {
            if (root == null) Build(__instance);
            root.gameObject.SetActive(true);
            // Re-adds the group each time the panel is shown, because DetachGroup removes it
            // whenever the panel is hidden.
            if (!owner.m_uiGroups.Contains(group)) owner.m_uiGroups = owner.m_uiGroups.Concat(new[] { group }).ToArray();
            var recovery = InventorySlots.RecoveryFor(player)?.GetAllItems();
            var recoveryCount = recovery?.Count ?? 0;
            // Rounds up, with at least one page. Example: 25 stacks give (25 + 11) / 12 = 3 pages,
            // and 0 stacks give 1.
            int pageCount = Math.Max(1, (recoveryCount + PageSize - 1) / PageSize);
            page = Mathf.Clamp(page, 0, pageCount - 1);
            var hasEquipment = InventorySlots.EquipmentFor(player);
            var quickCount = InventorySlots.QuickCount;
            // Index in this array is the layout ordinal: column ordinal / 4, row ordinal % 4.
            // Slots 8–11 fill the first column, then 12, 14, 15, 13, then the four cosmetic slots.
            var equipmentOrder = new[] { 8, 9, 10, 11, 12, 14, 15, 13, 24, 25, 26, 27 };
            // A third column is used when cosmetics are shown beside equipment, or when there are
            // recovery items to lay out.
            columns = hasEquipment && InventorySlots.CosmeticsFor(player) || recoveryCount > 0 ? 3 : 2;
            // The equipment panel matches the native player panel's height, measured in layout
            // space at its captured pose.
            var equipmentHeight = Bounds(owner.m_player).height;
            float maxBottom = hasEquipment ? equipmentHeight - Padding : 4;
            // 2 columns give 24 + 136 − 4 = 156 px, and 3 columns give 224 px.
            float width = 24 + columns * Spacing - 4;
            var recoveryTitleY = maxBottom + 8;
            // Example: 25 stacks on page 2 (the third) show 25 − 24 = 1 cell.
            var visibleRecoveryCount = Math.Min(PageSize, recoveryCount - page * PageSize);
            // Example: height 400 with equipment gives a heading at 396. A full page in 3 columns
            // adds (12 − 1) / 3 = 3 extra rows, so the buttons sit at 396 + 30 + 204 + 72 = 702,
            // and content becomes 702 + 30 + 12 = 744 px tall.
            var paginationY = recoveryTitleY + 30 + (Math.Max(1, visibleRecoveryCount) - 1) / columns * Spacing + 72;
            if (recoveryCount > 0) maxBottom = paginationY + 30;
            recoveryTitle.rectTransform.sizeDelta = new(width - 24, 26);
            content.sizeDelta = new(width, maxBottom + Padding);
            LayoutPanels(width, equipmentHeight, hasEquipment || recoveryCount > 0, quickCount);
            var showHelmetToggle = hasEquipment && CosmeticArmor.HelmetButtonEnabled;
            helmetToggle.gameObject.SetActive(showHelmetToggle);
            // Toggles sit 8 px right of the equipment column, 36 px apart, and root widens by 140
            // px (a 132 px button plus the gap) to contain them.
            Place((RectTransform)helmetToggle.transform, new(width + 8, -12), new(132, 32));
            var showCapeToggle = hasEquipment && CosmeticArmor.CapeButtonEnabled;
            capeToggle.gameObject.SetActive(showCapeToggle);
            Place((RectTransform)capeToggle.transform, new(width + 8, -48), new(132, 32));
            if (showHelmetToggle || showCapeToggle)
                root.sizeDelta = new(Mathf.Max(root.sizeDelta.x, width + 140), root.sizeDelta.y);
            UpdateHelmetLabel();
            // Skipped while the user is dragging the panel, so the saved position does not fight
            // the drag.
            if (!SlotPanelDrag.Dragging) SetPosition(Plugin.Settings.Get<Vector2>("Equipment.Equipment Panel", "Equipment Panel Position"));
            foreach (var cell in cells)
            {
                bool showCell = InventorySlots.SlotEnabled(player, cell.Slot);
                if (showCell)
                {
                    // The ammo cell sits at (12, −28) inside its own panel. Quick cell n sits at
                    // 12 + n × 68 inside quickPanel.
                    if (cell.Slot == AmmoSlots.Index) MoveCell(cell, new(Padding, -28));
                    else if (cell.Slot < 8) MoveCell(cell, new(Padding + cell.Slot * Spacing, -28));
                    else
                    {
                        // Every cell from slot 8 up (8–15 and 24–27) has an entry in
                        // equipmentOrder.
                        int ordinal = Array.IndexOf(equipmentOrder, cell.Slot);
                        MoveEquipmentCell(cell, ordinal, equipmentHeight);
                    }
                }
                cell.Element.gameObject.SetActive(showCell);
                cell.Label.gameObject.SetActive(showCell);
                if (showCell) Render(cell, InventorySlots.At(player, cell.Slot), player);
            }
            recoveryTitle.gameObject.SetActive(recoveryCount > 0);
            recoveryTitle.rectTransform.anchoredPosition = new(Padding, -recoveryTitleY);
            ((RectTransform)previous.transform).anchoredPosition = new(Padding, -paginationY);
            ((RectTransform)next.transform).anchoredPosition = new(width - Padding - 92, -paginationY);
            recoveryTitle.text = $"Recovery: {recoveryCount} stacks · {page + 1}/{pageCount}";
            previous.gameObject.SetActive(recoveryCount > 0);
            next.gameObject.SetActive(recoveryCount > 0);
            previous.interactable = page > 0;
            next.interactable = page + 1 < pageCount;
            for (var i = 0; i < recoveryCells.Count; i++)
            {
                var cell = recoveryCells[i];
                int index = page * PageSize + i;
                ((RectTransform)cell.Element.transform).anchoredPosition = new(Padding + i % columns * Spacing, -(recoveryTitleY + 30 + i / columns * Spacing));
                // Cells past the last stack on this page get null and are hidden.
                cell.RecoveryItem = index < recoveryCount ? recovery[index] : null;
                cell.Element.gameObject.SetActive(cell.RecoveryItem != null);
                cell.Label.gameObject.SetActive(false);
                if (cell.RecoveryItem != null) Render(cell, cell.RecoveryItem, player);
            }
            // The group's default element is the first interactable button found under root,
            // whether a cell, a toggle or a page button.
            group.m_defaultElement = root.GetComponentsInChildren<Button>().FirstOrDefault(b => b.interactable)?.gameObject;
            Gamepad();
        }
        catch (Exception error)
        {
            // Any exception turns the panel off until Close resets the flag. Only the message is
            // logged.
            failed = true;
            DetachGroup();
            if (root != null) root.gameObject.SetActive(false);
            Plugin.Warn("Native slot panel disabled: " + error.Message);
        }
    }
    /// <summary>
    /// Labels name the action that a press would perform, so a hidden helmet shows "Show Helmet".
    /// </summary>
    static void UpdateHelmetLabel()
    {
        helmetToggleLabel.text = CosmeticArmor.HelmetHidden(Player.m_localPlayer) ? "Show Helmet" : "Hide Helmet";
        if (capeToggleLabel != null) capeToggleLabel.text = CosmeticArmor.CapeHidden(Player.m_localPlayer) ? "Show Cape" : "Hide Cape";
    }
    /// <summary>
    /// The equipment panel is at the top-left with the computed width. The quick panel goes 8 px
    /// below it, or at the top when equipment is hidden. The ammo panel uses its saved position, or
    /// sits just right of the quick panel. root is then sized to cover every visible panel.
    /// </summary>
    static void LayoutPanels(float width, float equipmentHeight, bool showEquipment, int quickCount)
    {
        equipmentPanel.gameObject.SetActive(showEquipment);
        Place(equipmentPanel, Vector2.zero, new(width, equipmentHeight));
        // Example: six quick slots give 24 + 408 − 4 = 428 px.
        var quickWidth = 24 + quickCount * Spacing - 4;
        var quickY = showEquipment ? equipmentHeight + 8 : 0;
        quickPanel.gameObject.SetActive(quickCount > 0);
        Place(quickPanel, new(0, -quickY), new(quickWidth, 104));
        var ammoVisible = InventorySlots.AmmoFor(Player.m_localPlayer);
        ammoPanel.gameObject.SetActive(ammoVisible);
        // A zero setting means no saved position, so the default spot beside the quick panel is
        // used.
        var ammoPosition = Plugin.Settings.Get<Vector2>("Interface", "Ammo Slot Panel Position");
        if (ammoPosition == Vector2.zero) ammoPosition = new(quickCount > 0 ? quickWidth + 8 : 0, -quickY);
        // Skipped while the ammo panel is being dragged, so the drag keeps control of its
        // position.
        if (!AmmoSlotPanelDrag.Dragging) Place(ammoPanel, ammoPosition, new(88, 104));
        root.sizeDelta = new(Mathf.Max(showEquipment ? width : 0, quickCount > 0 ? quickWidth : 0), quickCount > 0 ? quickY + 104 : equipmentHeight);
        // A moved ammo panel can extend beyond the other panels, so root grows to its right and
        // bottom edges.
        if (ammoVisible) root.sizeDelta = new(Mathf.Max(root.sizeDelta.x, ammoPosition.x + 88), Mathf.Max(root.sizeDelta.y, -ammoPosition.y + 104));
    }
    /// <summary>
    /// The ordinal picks the column ordinal / 4 and row ordinal % 4. Example: ordinal 5 (slot 14)
    /// goes to column 1, row 1.
    /// </summary>
    static void MoveEquipmentCell(Cell cell, int ordinal, float height)
    {
        const int spacing = (int)Spacing;
        var tallPanel = height >= 360;
        // Four rows share the height with three equal gaps. Example: height 400 is tall, so y = 32
        // and rowStep = (400 − 32 − 12 − 64) / 3 ≈ 97.3. Labels are then left above the cells;
        // short panels pull each label just over its own cell.
        float y = Padding + (tallPanel ? 20 : 0), rowStep = (height - y - Padding - 64) / 3;
        var position = new Vector2(Padding + ordinal / 4 * spacing, -y - ordinal % 4 * rowStep);
        MoveCell(cell, position);
        if (!tallPanel) cell.Label.rectTransform.anchoredPosition = position + new Vector2(0, -2); 
    }
    /// <summary>
    /// Scale is reset so every cell draws at 64×64 in its panel. The label goes back 21 px above
    /// the cell, where MoveEquipmentCell may then move it.
    /// </summary>
    static void MoveCell(Cell cell, Vector2 position)
    {
        Place((RectTransform)cell.Element.transform, position, new(64, 64));
        cell.Element.transform.localScale = Vector3.one;
        Place(cell.Label.rectTransform, position + new Vector2(0, 21), new(64, 20));
    }
    /// <summary>
    /// Records each native panel's pose as it is in Awake, skipping missing ones. LayoutMatrix
    /// later substitutes these poses for the live, possibly animating ones.
    /// </summary>
    static void CapturePoses(InventoryGui __instance)
    {
        animationOwner = __instance;
        panelPoses = new RectTransform[] { __instance.m_player, __instance.m_crafting, __instance.m_info }.
            Where(rect => rect != null).Select(rect => new PanelPose {
                Rect = rect, Position = rect.anchoredPosition,
                Scale = rect.localScale, Rotation = rect.localRotation }).ToArray();
    }
    /// <summary>
    /// All layout rectangles and the saved panel position are expressed in this transform's local
    /// space.
    /// </summary>
    internal static RectTransform LayoutParent => (RectTransform)owner.m_player.parent;
    /// <summary>
    /// Multiplies local TRS matrices from transform up to ancestor. If ancestor is not above
    /// transform, it falls back to the world-space matrices of both.
    /// </summary>
    static Matrix4x4 RelativeMatrix(Transform transform, Transform ancestor)
    {
        var matrix = Matrix4x4.identity;
        for (var p = transform; p != ancestor; p = p.parent)
        {
            if (p == null) return ancestor.worldToLocalMatrix * transform.localToWorldMatrix;
            matrix = Matrix4x4.TRS(p.localPosition, p.localRotation, p.localScale) * matrix;
        }
        return matrix;
    }
    /// <summary>
    /// Maps transform into layout space. For a transform under a captured panel, that panel's
    /// captured pose replaces its current one, and its local position is shifted by the difference
    /// between the captured and current anchored positions. Example: captured x 100 while the panel
    /// has slid to 40 shifts it +60.
    /// </summary>
    internal static Matrix4x4 LayoutMatrix(Transform transform, InventoryGui gui = null)
    {
        gui ??= owner;
        var parent = gui.m_player.parent;
        if (animationOwner == gui) foreach (var pose in panelPoses)
        {
            if (transform != pose.Rect && !transform.IsChildOf(pose.Rect)) continue;
            var localPosition = pose.Rect.localPosition + (Vector3)(pose.Position - pose.Rect.anchoredPosition);
            return RelativeMatrix(pose.Rect.parent, parent) * Matrix4x4.TRS(localPosition, pose.Rotation, pose.Scale) * RelativeMatrix(transform, pose.Rect);
        }
        return RelativeMatrix(transform, parent);
    }
    /// <summary>
    /// Maps only the rect's min and max corners into layout space and builds a rectangle from them.
    /// </summary>
    static Rect Bounds(RectTransform rect)
    {
        var matrix = LayoutMatrix(rect);
        Vector2 a = matrix.MultiplyPoint3x4(rect.rect.min), b = matrix.MultiplyPoint3x4(rect.rect.max);
        return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
    }
    /// <summary>
    /// root's local position mapped into layout space, relative to the layout parent's top-left
    /// corner.
    /// </summary>
    internal static Vector2 Position => (Vector2)LayoutMatrix(root.parent).MultiplyPoint3x4(root.localPosition) -
        new Vector2(LayoutParent.rect.xMin, LayoutParent.rect.yMax);
    /// <summary>
    /// Finds free space by starting with the layout parent inset by 8 px and cutting out every
    /// visible native element plus an 8 px margin. It then picks the spot nearest the requested
    /// position where the panel fits at the largest scale, and writes root's transform so the panel
    /// appears there upright at that scale.
    /// </summary>
    internal static void SetPosition(Vector2 position)
    {
        if (root == null) return;
        var parent = LayoutParent;
        var panelBounds = Bounds(owner.m_player);
        var free = new List<Rect> { Rect.MinMaxRect(parent.rect.xMin + 8, parent.rect.yMin + 8, parent.rect.xMax - 8, parent.rect.yMax - 8) };
        var occupied = new List<Rect>();
        // Obstacles are the visible images of the native panels and the drop button with alpha
        // above 0.01, excluding this panel's own images, plus the weight and armor text bounds.
        foreach (var rect in new[] { owner.m_player, owner.m_crafting, owner.m_info, owner.m_container, owner.m_dropButton?.transform as RectTransform })
            if (rect != null && rect.gameObject.activeInHierarchy)
                foreach (var image in rect.GetComponentsInChildren<Image>())
                    if (image.isActiveAndEnabled && image.color.a > .01f && !image.transform.IsChildOf(root)) occupied.Add(Bounds(image.rectTransform));
        foreach (var text in new[] { owner.m_weight, owner.m_armor })
            if (text != null && text.isActiveAndEnabled && text.color.a > .01f)
            {
                var bounds = text.textBounds;
                if (bounds.size.x <= 0 || bounds.size.y <= 0) continue;
                var textMatrix = LayoutMatrix(text.transform);
                Vector2 lower = textMatrix.MultiplyPoint3x4(bounds.min), upper = textMatrix.MultiplyPoint3x4(bounds.max);
                occupied.Add(Rect.MinMaxRect(lower.x, lower.y, upper.x, upper.y));
            }
        // Each free rectangle that overlaps an obstacle is replaced by up to four strips: left,
        // right, below and above it. The strips may overlap one another. The loop runs backwards,
        // so strips appended during the pass are not re-split by the same obstacle.
        foreach (var obstacle in occupied)
        {
            var guarded = Rect.MinMaxRect(obstacle.xMin - 8, obstacle.yMin - 8, obstacle.xMax + 8, obstacle.yMax + 8);
            for (var i = free.Count - 1; i >= 0; i--)
            {
                var area = free[i];
                if (!area.Overlaps(guarded)) continue;
                free.RemoveAt(i);
                if (guarded.xMin > area.xMin) free.Add(Rect.MinMaxRect(area.xMin, area.yMin, guarded.xMin, area.yMax));
                if (guarded.xMax < area.xMax) free.Add(Rect.MinMaxRect(guarded.xMax, area.yMin, area.xMax, area.yMax));
                if (guarded.yMin > area.yMin) free.Add(Rect.MinMaxRect(area.xMin, area.yMin, area.xMax, guarded.yMin));
                if (guarded.yMax < area.yMax) free.Add(Rect.MinMaxRect(area.xMin, guarded.yMax, area.xMax, area.yMax));
            }
        }
        // When the setting is zero or equals (615, 28), the target is 8 px right of the player
        // panel and level with its top. Otherwise the setting is an offset from the layout
        // parent's top-left corner, with y measured downward.
        var desired = position == Vector2.zero || position == new Vector2(615, 28) ? new Vector2(panelBounds.xMax + 8, panelBounds.yMax) : new Vector2(parent.rect.xMin + position.x, parent.rect.yMax - position.y);
        float bestScale = 0;
        float bestDistance = float.MaxValue;
        var bestPosition = desired;
        foreach (var area in free)
        {
            // Example: a 224×400 panel in a 200×800 area gets min(1, 0.893, 2) ≈ 0.893.
            float areaScale = Mathf.Min(1, area.width / root.sizeDelta.x, area.height / root.sizeDelta.y);
            if (areaScale <= 0) continue;
            // The target is the panel's top-left corner, so y is clamped between the area's top
            // and its bottom plus the scaled height.
            var candidate = new Vector2(Mathf.Clamp(desired.x, area.xMin, area.xMax - root.sizeDelta.x * areaScale), Mathf.Clamp(desired.y, area.yMin + root.sizeDelta.y * areaScale, area.yMax));
            float distance = (candidate - desired).sqrMagnitude;
            // A larger scale wins. Among approximately equal scales, the candidate closer to the
            // target wins.
            if (areaScale >= bestScale && (!Mathf.Approximately(areaScale, bestScale) || distance < bestDistance))
            { bestScale = areaScale; bestDistance = distance; bestPosition = candidate; }
        }
        // No free area fits at any scale, so the panel is shrunk to fit the whole layout parent
        // inside its 8 px margin and clamped there.
        if (bestScale <= 0)
        {
            float scale = Mathf.Min(1, (parent.rect.width - 16) / root.sizeDelta.x, (parent.rect.height - 16) / root.sizeDelta.y);
            bestScale = scale;
            bestPosition = new Vector2(Mathf.Clamp(desired.x, parent.rect.xMin + 8, parent.rect.xMax - 8 - root.sizeDelta.x * scale),
                Mathf.Clamp(desired.y, parent.rect.yMin + 8 + root.sizeDelta.y * scale, parent.rect.yMax - 8));
        }
        // Converts the chosen layout position into root's parent space. Rotation is cancelled so
        // the panel stays upright, and scale is divided by the parent's lossy scale so the shown
        // scale equals bestScale.
        var matrix = LayoutMatrix(root.parent);
        root.localPosition = matrix.inverse.MultiplyPoint3x4(bestPosition);
        root.localRotation = Quaternion.Inverse(matrix.rotation);
        var parentScale = matrix.lossyScale;
        root.localScale = new(bestScale / parentScale.x, bestScale / parentScale.y, 1);
    }
    internal static RectTransform Root => root;
    /// <summary>
    /// Tears down the panel if its owner is being destroyed, and drops the captured poses if they
    /// belong to that window.
    /// </summary>
    static void Destroyed(InventoryGui __instance)
    {
        if (owner == __instance) Close();
        if (animationOwner == __instance) { animationOwner = null; panelPoses = Array.Empty<PanelPose>(); }
    }
    /// <summary>
    /// The group is detached while owner is still set, because DetachGroup needs it. Destroying
    /// root also destroys every panel, cell, label and button under it. The lists are cleared and
    /// failed reset so the next Update builds a fresh panel.
    /// </summary>
    internal static void Close()
    {
        SlotPanelDrag.Dragging = false;
        DetachGroup();
        if (root != null) UnityEngine.Object.Destroy(root.gameObject);
        ammoPanel = quickPanel = equipmentPanel = content = root = null;
        owner = null;
        group = null;
        capeToggle = helmetToggle = null;
        capeToggleLabel = helmetToggleLabel = null;
        cells.Clear();
        recoveryCells.Clear();
        page = 0;
        failed = false;
    }
}
