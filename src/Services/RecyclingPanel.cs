/*
 * Adds a trash-can badge to the inventory screen, cloned from the native armor badge. A click, a
 * drop onto it or a gamepad button press hands the dragged item to Recycling.DisposeDrag. Through
 * the patch registry it hooks InventoryGui's UpdateInventory, OnDestroy and OnDropOutside. All UI
 * objects live in static fields tied to one owner InventoryGui: Update builds them lazily when
 * settings show the badge, and Close tears them down when the owner changes or is destroyed.
 * Preview caches the last item, amount, quality and fraction so the tooltip is rebuilt only on
 * change.
 */
using BetterTweaks.Patching;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BetterTweaks.Services;

internal static class RecyclingPanel
{
    static InventoryGui owner;
    static RectTransform root;
    static UIGroupHandler group;
    static Button button;
    static UITooltip tooltip;
    static TMPro.TMP_Text label;
    static AudioSource audio;
    static ItemDrop.ItemData previewItem;
    static int previewAmount;
    static int previewQuality;
    /// <summary>
    /// -1 is the reset value, so the cache check in Preview fails unless the configured fraction is
    /// also -1.
    /// </summary>
    static float previewFraction = -1f;
    /// <summary>
    /// Frame of the last Activate, so a click, drop and gamepad press in the same frame dispose
    /// only once.
    /// </summary>
    static int activatedFrame = -1;

    internal static void Install(PatchRegistry patches)
    {
        patches.Add(typeof(InventoryGui), "UpdateInventory", new[] { typeof(Player) }, typeof(RecyclingPanel), null, "Update");
        patches.Add(typeof(InventoryGui), "OnDestroy", Type.EmptyTypes, typeof(RecyclingPanel), "Destroyed");
        patches.Add(typeof(InventoryGui), "OnDropOutside", Type.EmptyTypes, typeof(RecyclingPanel), "DropOutside");
    }

    /// <summary>
    /// The clone sits 78 units below the armor badge. A child canvas with its own sorting order and
    /// raycaster hosts a transparent button. Raycasts are switched off on every other graphic, so
    /// only that background is hit. The UI group starts inactive and is added to the GUI's groups
    /// by Update.
    /// </summary>
    private static void Build(InventoryGui gui)
    {
        owner = gui;
        // Throws if the armor badge is absent; the exception reaches whichever caller requested
        // the build.
        var armor = gui.m_player.Find("Armor") as RectTransform ?? throw new InvalidOperationException("Native armor badge is unavailable.");
        root = UnityEngine.Object.Instantiate(armor, gui.m_player, false);
        root.name = "Trash";
        root.anchoredPosition = armor.anchoredPosition + new Vector2(0f, -78f);
        root.SetAsFirstSibling();
        var icon = root.Find("armor_icon").GetComponent<Image>();
        icon.sprite = LoadIcon();
        icon.overrideSprite = null;
        icon.color = Color.white;
        label = root.Find("ac_text").GetComponent<TMPro.TMP_Text>();
        label.gameObject.SetActive(true);
        var canvasObject = new GameObject("ButtonCanvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        var canvasRect = (RectTransform)canvasObject.transform;
        canvasRect.SetParent(root, false);
        canvasRect.anchoredPosition = Vector2.zero;
        canvasRect.sizeDelta = new Vector2(70f, 74f);
        var canvas = canvasObject.GetComponent<Canvas>();
        canvas.overrideSorting = true;
        canvas.sortingOrder = 1;
        var background = canvasObject.AddComponent<Image>();
        background.color = Color.clear;
        foreach (var graphic in root.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
        background.raycastTarget = true;
        button = canvasObject.AddComponent<Button>();
        button.targetGraphic = background;
        button.transition = Selectable.Transition.None;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(Activate);
        // The cloned badge may carry its own tooltips; all but the root's are disabled, so only
        // the trash text appears.
        tooltip = root.GetComponent<UITooltip>() ?? root.gameObject.AddComponent<UITooltip>();
        foreach (var other in root.GetComponentsInChildren<UITooltip>(true))
            if (other != tooltip) other.enabled = false;
        canvasObject.AddComponent<RecyclingDropTarget>();
        group = root.GetComponent<UIGroupHandler>() ?? root.gameObject.AddComponent<UIGroupHandler>();
        group.m_groupPriority = 1;
        // When the native selection frame exists, its clone with the trash mask sprite becomes the
        // highlight shown while the group is active on gamepad.
        var native = gui.m_player.Find("selected") ?? gui.m_player.Find("selected_frame");
        if (native != null)
        {
            var source = native.childCount > 0 ? native.GetChild(0) : native;
            var highlight = UnityEngine.Object.Instantiate(source.gameObject, root);
            if (RecyclingAssets.Highlight == null) RecyclingAssets.Highlight = RecyclingAssets.LoadSprite("trashmask.png", 96, 112);
            highlight.GetComponent<Image>().sprite = RecyclingAssets.Highlight;
            var rect = highlight.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(-8f, 22f);
            rect.anchoredPosition = new Vector2(6f, 7.5f);
            highlight.transform.SetAsFirstSibling();
            foreach (var graphic in highlight.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            group.m_enableWhenActiveAndGamepad = highlight;
        }
        RecyclingAssets.LoadSounds();
        // The audio source is attached to the GUI object and routed to the first mixer group
        // matching "GUI".
        audio = gui.gameObject.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.loop = false;
        audio.bypassReverbZones = true;
        audio.outputAudioMixerGroup = AudioMan.instance.m_masterMixer.FindMatchingGroups("GUI")[0];
        group.m_setDefaultOnKBM = false;
        group.m_resetActiveElementOnStateChange = false;
        group.m_defaultElement = button.gameObject;
        group.SetActive(false);
    }

    private static Sprite LoadIcon()
    {
        if (RecyclingAssets.Icon == null)
            RecyclingAssets.Icon = RecyclingAssets.LoadSprite("trash.png", 64, 64);
        return RecyclingAssets.Icon;
    }

    /// <summary>
    /// Builds the panel first if it does not exist, even when hidden, so a hotkey disposal still
    /// has an audio source; the integer Range excludes its upper bound, picking one of the loaded
    /// clips.
    /// </summary>
    internal static void PlaySound()
    {
        if (root == null && InventoryGui.instance != null)
            Build(InventoryGui.instance);
        if (audio != null)
            audio.PlayOneShot(RecyclingAssets.Sounds[UnityEngine.Random.Range(0, RecyclingAssets.Sounds.Length)]);
    }

    /// <summary>
    /// Clearing previewItem forces the next Update to rebuild the tooltip for whatever is now
    /// dragged.
    /// </summary>
    internal static void Activate()
    {
        if (activatedFrame == Time.frameCount || !Recycling.CanInteract) return;
        activatedFrame = Time.frameCount;
        Recycling.DisposeDrag();
        previewItem = null;
    }

    private static bool DropOutside(InventoryGui __instance) => HandleDropOutside(__instance, ZInput.pointerPosition);

    /// <summary>
    /// Returns true to let the game's own drop-outside handling run, and false when the pointer
    /// lies over the visible badge and the drop was handled here. Overlay canvases pass a null
    /// camera, as RectTransformUtility expects.
    /// </summary>
    internal static bool HandleDropOutside(InventoryGui gui, Vector2 position)
    {
        if (owner != gui || root == null || !root.gameObject.activeInHierarchy || !Plugin.Settings.On("Recycling", "Enabled") || !Plugin.Settings.On("Recycling", "ShowTrashCan"))
            return true;
        var canvas = root.GetComponentInParent<Canvas>();
        var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        if (!RectTransformUtility.RectangleContainsScreenPoint(root, position, camera))
            return true;
        Activate();
        return false;
    }

    /// <summary>
    /// Removes the group from the owner's UI groups; if it held focus, focus goes back to the
    /// player grid's group.
    /// </summary>
    private static void Detach()
    {
        if (owner == null || group == null || !owner.m_uiGroups.Contains(group)) return;
        var wasActive = group.IsActive;
        owner.m_uiGroups = owner.m_uiGroups.Where(g => g != group).ToArray();
        group.SetActive(false);
        if (wasActive) Fields.Call(owner, "SetActiveGroup", new[] { typeof(UIGroupHandler), typeof(bool) }, new object[] { owner.m_playerGrid.m_uiGroup, false });
    }

    /// <summary>
    /// Errors from Refunds, such as a single-ingredient recipe, become the tooltip text. Refunds
    /// are grouped by shared name with stacks summed, so 50, 50 and 30 of one resource show as 130.
    /// </summary>
    private static void Preview(ItemDrop.ItemData item, int amount)
    {
        var fraction = Plugin.Settings.Percent("Recycling", "ReturnResources");
        // The item is compared by reference, so another instance with equal values still rebuilds
        // the text.
        if (ReferenceEquals(item, previewItem) && amount == previewAmount && (item == null || item.m_quality == previewQuality) && fraction == previewFraction) return;
        previewItem = item;
        previewAmount = amount;
        previewQuality = item != null ? item.m_quality : 0;
        previewFraction = fraction;
        if (item == null)
        {
            tooltip.m_text = "Drag an item from your inventory here to recycle or delete it.";
            return;
        }
        try
        {
            var refunds = Recycling.Refunds(item, amount);
            var name = Localization.instance.Localize(item.m_shared.m_name);
            tooltip.m_text = refunds.Count == 0
                ? "Delete " + amount + " " + name + " (no resource refund)"
                : "Recycle " + amount + " " + name + "\nReturns:\n" + string.Join("\n", refunds.GroupBy(i => i.m_shared.m_name).Select(g => g.Sum(i => i.m_stack) + " " + Localization.instance.Localize(g.Key)));
        }
        catch (Exception ex) { tooltip.m_text = ex.Message; }
    }

    /// <summary>
    /// Close comes first on an owner change, then a build if needed. When hidden, the group is
    /// detached; otherwise it is re-registered and its label and tooltip refreshed. The button is
    /// interactable only while something is dragged from the local player's inventory.
    /// </summary>
    private static void Update(InventoryGui __instance)
    {
        var visible = Plugin.Settings.On("Recycling", "Enabled") && Plugin.Settings.On("Recycling", "ShowTrashCan");
        if (owner != __instance) Close();
        if (root == null && visible) Build(__instance);
        if (root == null) return;
        root.gameObject.SetActive(visible);
        if (!visible) { Detach(); return; }
        if (!owner.m_uiGroups.Contains(group)) owner.m_uiGroups = owner.m_uiGroups.Concat(new[] { group }).ToArray();
        label.text = Plugin.Settings.Get<string>("Recycling", "TrashLabel");
        label.color = Plugin.Settings.Get<Color>("Recycling", "TrashColor");
        tooltip.m_topic = label.text;
        var drag = Fields.Get<ItemDrop.ItemData>(owner, "m_dragItem");
        var playerDrag = Fields.Get<Inventory>(owner, "m_dragInventory") == Player.m_localPlayer?.GetInventory();
        button.interactable = Recycling.CanInteract && playerDrag && drag != null;
        Preview(playerDrag ? drag : null, Fields.Get<int>(owner, "m_dragAmount"));
        // On gamepad, the active group selects the button and the A button triggers Activate
        // directly.
        if (group.IsActive && ZInput.IsExclusiveGamepadActive() && Recycling.CanInteract)
        {
            if (button.interactable) button.Select();
            if (ZInput.GetButtonDown("JoyButtonA")) Activate();
        }
    }

    /// <summary>
    /// Ignores other InventoryGui instances, so only the owner's destruction tears the badge down.
    /// </summary>
    private static void Destroyed(InventoryGui __instance) { if (owner == __instance) Close(); }

    /// <summary>
    /// Resets every field to its initial value and also destroys the shared assets, so the next
    /// Update rebuilds from scratch.
    /// </summary>
    internal static void Close()
    {
        Detach();
        if (root != null) UnityEngine.Object.Destroy(root.gameObject);
        if (audio != null) UnityEngine.Object.Destroy(audio);
        RecyclingAssets.Close();
        owner = null;
        root = null;
        group = null;
        button = null;
        tooltip = null;
        label = null;
        audio = null;
        previewItem = null;
        previewAmount = previewQuality = 0;
        previewFraction = -1f;
        activatedFrame = -1;
    }
}
