/*
 * Draws a row of quick slot widgets on the game's HUD, cloned from the element prefab of the first
 * HotkeyBar under the Hud, plus an optional current-ammo counter. Hud.Awake calls Ready, which
 * resets state and creates a hidden root. Hud.Update refreshes every cell each frame and shows or
 * hides the row, and Hud.OnDestroy tears it down. All of this lives in static fields tied to one
 * owning Hud, so Close must run before a new Hud takes over. Any exception during a refresh sets
 * failed, which stops updates until the next Close.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BetterTweaks.Configuration;
using BetterTweaks.Patching;
using BetterTweaks.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterTweaks.Services
{
    internal static class QuickSlotHud
    {
        /// <summary>
        /// Holds the child objects of one cloned hotkey element; Selection is the only one allowed
        /// to be missing.
        /// </summary>
        private sealed class Cell { internal GameObject Root, Equipped, Queued, Selection; internal Image Icon; internal TMP_Text Binding, Amount; internal GuiBar Durability; }
        private static Hud owner;
        private static HotkeyBar style;
        private static RectTransform root;
        /// <summary>
        /// Set after a refresh throws; cleared only by Close.
        /// </summary>
        private static bool failed;
        private static readonly List<Cell> cells = new List<Cell>();
        private static RectTransform ammoRoot;
        private static Cell ammoCounter;

        internal static void Install(PatchRegistry patches)
        {
            patches.Add(typeof(Hud), "Awake", System.Type.EmptyTypes, typeof(QuickSlotHud), null, "Ready");
            patches.Add(typeof(Hud), "Update", System.Type.EmptyTypes, typeof(QuickSlotHud), null, "Update");
            patches.Add(typeof(Hud), "OnDestroy", System.Type.EmptyTypes, typeof(QuickSlotHud), "Destroyed");
            patches.Add(typeof(HotkeyBar), "UpdateIcons", new[] { typeof(Player) }, typeof(QuickSlotHud), "NativeIcons");
        }

        private static void Ready(Hud __instance)
        {
            // Close runs first to drop objects built for any earlier Hud before this one is
            // recorded as owner.
            Close();
            owner = __instance;
            style = __instance.GetComponentsInChildren<HotkeyBar>(true).FirstOrDefault();
            // If settings are not loaded yet but a style bar exists, Update builds the root later
            // instead.
            if (style == null || owner.m_rootObject == null || Plugin.Settings == null) return;
            CreateRoot();
        }

        /// <summary>
        /// The HotkeyBar added to this code's own root, carrying the style bar's prefab and
        /// spacing.
        /// </summary>
        private static HotkeyBar quickBar;

        private static bool NativeIcons(HotkeyBar __instance)
        {
            // Returning false for the added bar skips the game's icon refresh on it, since Update
            // fills its cells.
            return __instance != quickBar;
        }

        private static void Position()
        {
            // Converts a local x on a panel into the local space of the root's parent, so edges of
            // different panels can be compared.
            float Edge(RectTransform panel, float x) => root.parent.InverseTransformPoint(panel.TransformPoint(new Vector3(x, 0, 0))).x;
            Vector2 anchor = Anchor(Plugin.Settings.Get<TextAnchor>("Equipment.Quick Slots", "Quick Slots Anchor"));
            root.anchorMin = root.anchorMax = root.pivot = anchor;
            Vector2 position = Plugin.Settings.Get<Vector2>("Equipment.Quick Slots", "Quick Slots Position");
            // Known default positions at the bottom-left anchor are placed just past the gamepad hints.
            if (anchor == Vector2.zero && (position == new Vector2(216f, 150f) || position == new Vector2(216f, 96f) || position == new Vector2(148f, 96f) || position == new Vector2(300f, 96f) || position == new Vector2(260f, 96f)))
            {
                position = new Vector2(260f, 96f);
                if (owner.m_healthPanel != null && owner.m_gpRoot != null)
                {
                    float healthRight = Edge(owner.m_healthPanel, owner.m_healthPanel.rect.xMax);
                    float hintLeft = Edge(owner.m_gpRoot, owner.m_gpRoot.rect.xMin);
                    float hintRight = Edge(owner.m_gpRoot, owner.m_gpRoot.rect.xMax);
                    // Keeps the same gap after the hints as between the health panel and the
                    // hints. It then subtracts the parent's xMin because anchoredPosition at
                    // anchor (0,0) counts from the parent's left edge. For healthRight 200,
                    // hintLeft 220, hintRight 400 and xMin -960, x is 400 + 20 + 960 = 1380.
                    position.x = hintRight + Mathf.Max(0f, hintLeft - healthRight) - ((RectTransform)root.parent).rect.xMin;
                }
            }
            root.anchoredPosition = position;
        }

        private static void CreateRoot()
        {
            root = new GameObject("QuickSlotsHotkeyBar", typeof(RectTransform)).transform as RectTransform;
            root.SetParent(owner.m_rootObject.transform, false);
            quickBar = root.gameObject.AddComponent<HotkeyBar>();
            quickBar.enabled = false; // never fed the vanilla bind strings
            quickBar.m_elementPrefab = style.m_elementPrefab;
            quickBar.m_elementSpace = style.m_elementSpace;
            Position();
            // The root stays hidden until Update activates it for a living local player.
            root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Only the Hud that owns the bar triggers cleanup; destroying any other Hud instance is
        /// ignored.
        /// </summary>
        private static void Destroyed(Hud __instance) { if (owner == __instance) Close(); }

        private static T Child<T>(GameObject obj, string name) where T : Component
        {
            Transform child = obj.transform.Find(name);
            return child == null ? null : child.GetComponent<T>();
        }

        private static Cell Create(int index)
        {
            GameObject o = Object.Instantiate(style.m_elementPrefab, root);
            o.name = "Quick slot " + (index + 1);
            Cell cell = new Cell
            {
                Root = o,
                Icon = Child<Image>(o, "icon"),
                Binding = Child<TMP_Text>(o, "binding"),
                Amount = Child<TMP_Text>(o, "amount"),
                Durability = Child<GuiBar>(o, "durability"),
                Equipped = o.transform.Find("equiped")?.gameObject,
                Queued = o.transform.Find("queued")?.gameObject,
                Selection = o.transform.Find("selected")?.gameObject
            };
            // A prefab missing any required child is destroyed, and the exception reaches Update's
            // catch, which disables the HUD.
            if (cell.Icon == null || cell.Binding == null || cell.Amount == null || cell.Durability == null || cell.Equipped == null || cell.Queued == null)
            {
                Object.Destroy(o);
                throw new System.InvalidOperationException("The game's hotkey element layout is unsupported.");
            }
            Button click = o.GetComponent<Button>();
            if (click != null)
            {
                // The cloned listeners are replaced, so a click acts only on a touch double-tap
                // and uses the item in this slot at the time of the click.
                click.onClick = new Button.ButtonClickedEvent();
                click.onClick.AddListener(() =>
                {
                    if (!ZInput.IsTouchPressedDown() || !ZInput.HasDoubleTapped() || !InventorySlots.InputAllowed) return;
                    Player player = Player.m_localPlayer;
                    if (player == null || player.IsDead()) return;
                    ItemDrop.ItemData item = InventorySlots.At(player, index);
                    if (item != null) player.UseItem(null, item, false);
                });
            }
            return cell;
        }

        internal static Vector2 Anchor(TextAnchor anchor)
        {
            int index = (int)anchor;
            // Follows TextAnchor order, three per row from upper left: the column gives x of 0,
            // 0.5 or 1 and the row gives y of 1, 0.5 or 0. So MiddleRight (5) gives (1, 0.5) and
            // LowerLeft (6) gives (0, 0).
            return new Vector2((index % 3) * 0.5f, 1f - (index / 3) * 0.5f);
        }

        internal static string BindingLabel(int slot, bool controller)
        {
            Settings settings = Plugin.Settings;
            string custom = settings.Get<string>("Equipment.Hotkeys", "Quick slot hotkey label " + (slot + 1));
            // A non-empty custom label overrides both keyboard and controller text.
            if (!string.IsNullOrEmpty(custom)) return custom;
            if (!controller)
            {
                KeyboardShortcut shortcut = settings.Get<KeyboardShortcut>("Equipment.Hotkeys", "Quick slot hotkey " + (slot + 1));
                return shortcut.MainKey == KeyCode.None ? "" : shortcut.ToString();
            }
            ControllerButton button = settings.Get<ControllerButton>("Equipment.Controller", "Quick slot controller button " + (slot + 1));
            if (button == ControllerButton.None) return "";
            ControllerButton modifier = settings.Get<ControllerButton>("Equipment.Controller", "Quick slot controller modifier");
            // With a modifier, the label joins both short names, as in LB+DUp; an unbound button
            // gives an empty label even when a modifier is set.
            return (modifier == ControllerButton.None ? "" : ShortName(modifier) + "+") + ShortName(button);
        }

        private static string ShortName(ControllerButton button)
        {
            switch (button)
            {
                case ControllerButton.LeftBumper: return "LB";
                case ControllerButton.RightBumper: return "RB";
                case ControllerButton.LeftTrigger: return "LT";
                case ControllerButton.RightTrigger: return "RT";
                case ControllerButton.DPadUp: return "DUp";
                case ControllerButton.DPadRight: return "DRight";
                case ControllerButton.DPadDown: return "DDown";
                case ControllerButton.DPadLeft: return "DLeft";
                // Other names lose the word Button, so ButtonA shows as A and LeftStick stays
                // LeftStick.
                default: return button.ToString().Replace("Button", "");
            }
        }

        private static void Update(Hud __instance)
        {
            if (__instance != owner || failed || Plugin.Settings == null) return;
            Player player = Player.m_localPlayer;
            // The root and ammo counter are hidden, not destroyed, while there is no living player
            // or the HUD is hidden.
            if (Plugin.LoadError != null || player == null || player.IsDead() || Hud.IsUserHidden())
            {
                if (root != null) root.gameObject.SetActive(false);
                if (ammoRoot != null) ammoRoot.gameObject.SetActive(false);
                return;
            }
            // Without the style bar's prefab nothing can be built, so the refresh stops here.
            if (style == null || style.m_elementPrefab == null || owner.m_rootObject == null) return;
            try
            {
                if (root == null) CreateRoot();
                root.gameObject.SetActive(true);
                int count = InventorySlots.QuickCount;
                while (cells.Count < count) cells.Add(Create(cells.Count));
                // Cells are added and removed only at the end to match the slot count, so cell i
                // always shows slot i.
                while (cells.Count > count) { Object.Destroy(cells[cells.Count - 1].Root); cells.RemoveAt(cells.Count - 1); }
                Position();
                float spacing = style.m_elementSpace;
                Vector2 slotSize = ((RectTransform)style.m_elementPrefab.transform).rect.size;
                // The width covers all slots: with 4 slots, spacing 70 and a 64-wide element, it
                // is 3 * 70 + 64 = 274; zero slots give zero width.
                root.sizeDelta = new Vector2(count == 0 ? 0 : (count - 1) * spacing + slotSize.x, slotSize.y);
                for (int slot = 0; slot < count; slot++)
                {
                    Cell cell = cells[slot];
                    RectTransform rect = (RectTransform)cell.Root.transform;
                    // Cells are pinned left-middle and stepped by spacing, whatever anchoring the
                    // prefab came with.
                    rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 0.5f);
                    rect.anchoredPosition = new Vector2(slot * spacing, 0);
                    // Labels switch between keyboard and controller text each frame as the active
                    // input changes.
                    cell.Binding.text = BindingLabel(slot, ZInput.IsGamepadActive());
                    cell.Binding.enabled = true;
                    cell.Binding.enableAutoSizing = true;
                    cell.Binding.fontSizeMin = 10;
                    cell.Binding.fontSizeMax = 18;
                    ItemDrop.ItemData item = InventorySlots.At(player, slot);
                    cell.Icon.gameObject.SetActive(item != null);
                    cell.Equipped.SetActive(item != null && item.m_equipped);
                    cell.Queued.SetActive(item != null && player.IsEquipActionQueued(item));
                    if (cell.Selection != null) cell.Selection.SetActive(false);
                    // The amount shows only for stackable items, and the durability bar only for
                    // items that use durability and are below maximum.
                    cell.Amount.gameObject.SetActive(item != null && item.m_shared.m_maxStackSize > 1);
                    cell.Durability.gameObject.SetActive(item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability());
                    if (item != null)
                    {
                        cell.Icon.sprite = item.GetIcon();
                        cell.Icon.color = Color.white;
                        cell.Amount.text = item.m_stack + " / " + item.m_shared.m_maxStackSize;
                        // A broken item shows a full bar flashing between red and clear;
                        // sin(Time.time * 10) changes sign about every 0.31 seconds.
                        if (item.m_durability <= 0f)
                        {
                            cell.Durability.SetValue(1f);
                            cell.Durability.SetColor(Mathf.Sin(Time.time * 10f) > 0f ? Color.red : Color.clear);
                        }
                        else
                        {
                            cell.Durability.SetValue(item.GetDurabilityPercentage());
                            cell.Durability.ResetColor();
                        }
                    }
                }
                // The ammo counter is sized from the same element and placed from the quick bar's
                // final layout, so it runs after the cells.
                UpdateAmmo(player, slotSize);
            }
            catch (System.Exception ex) { failed = true; if (root != null) root.gameObject.SetActive(false); Plugin.Warn("Quick-slot HUD disabled: " + ex.Message); }
        }

        // Build the read-only current ammo counter the first time it is shown.
        private static void UpdateAmmo(Player player, Vector2 size)
        {
            // The counter is built only once the setting is on. After that it is kept and merely
            // hidden when the setting is off or no ammo is found.
            bool enabled = Plugin.Settings.On("Interface", "Ammo Counter");
            if (ammoRoot == null && !enabled) return;
            if (ammoRoot == null)
            {
                ammoRoot = new GameObject("Ammo counter", typeof(RectTransform)).transform as RectTransform;
                ammoRoot.SetParent(owner.m_rootObject.transform, false);
                // Index -1 only serves to build a cell; when a Button is present, its touch
                // listener is replaced just below.
                ammoCounter = Create(-1);
                ammoCounter.Root.name = "Current ammo";
                ammoCounter.Root.transform.SetParent(ammoRoot, false);
                Button click = ammoCounter.Root.GetComponent<Button>();
                if (click != null)
                {
                    click.onClick = new Button.ButtonClickedEvent();
                    click.transition = Selectable.Transition.None;
                    if (click.targetGraphic != null) click.targetGraphic.color = click.colors.normalColor;
                    // The button is emptied and disabled, and every graphic stops taking raycasts,
                    // so the counter neither reacts to nor blocks clicks.
                    click.enabled = false;
                }
                foreach (Graphic graphic in ammoCounter.Root.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            }
            ItemDrop.ItemData ammo = AmmoSlots.Current(player);
            ammoRoot.gameObject.SetActive(enabled && ammo != null);
            if (!enabled || ammo == null) return;
            Vector2 onScreen = Plugin.Settings.Get<Vector2>("Interface", "Ammo Counter Position");
            // A zero position follows the quick bar's anchor; otherwise the counter uses its own
            // anchor and position settings.
            Vector2 anchor = onScreen == Vector2.zero ? root.anchorMin : Anchor(Plugin.Settings.Get<TextAnchor>("Interface", "Ammo Counter Anchor"));
            ammoRoot.anchorMin = ammoRoot.anchorMax = anchor;
            ammoRoot.pivot = new Vector2(0f, 0.5f);
            ammoRoot.sizeDelta = size;
            // The 0/0 placement puts the counter just past the right edge of the quick bar.
            ammoRoot.anchoredPosition = onScreen == Vector2.zero ? root.anchoredPosition + new Vector2((1f - root.pivot.x) * root.sizeDelta.x + 8f, (0.5f - root.pivot.y) * root.sizeDelta.y) : onScreen;
            ammoRoot.localScale = Vector3.one * Plugin.Settings.Percent("Interface", "Ammo Counter Scale");
            RectTransform rect = (RectTransform)ammoCounter.Root.transform;
            rect.pivot = new Vector2(0, 0.5f);
            rect.anchorMin = rect.anchorMax = new Vector2(0, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            // Only the icon and count are shown; the binding, equipped, queued, durability and
            // selection markers are turned off.
            ammoCounter.Icon.gameObject.SetActive(true);
            ammoCounter.Icon.sprite = ammo.GetIcon();
            ammoCounter.Icon.color = Color.white;
            ammoCounter.Binding.text = "";
            ammoCounter.Binding.gameObject.SetActive(false);
            ammoCounter.Amount.gameObject.SetActive(true);
            ammoCounter.Amount.text = AmmoSlots.Count(player, ammo).ToString();
            ammoCounter.Equipped.SetActive(false);
            ammoCounter.Queued.SetActive(false);
            ammoCounter.Durability.gameObject.SetActive(false);
            if (ammoCounter.Selection != null) ammoCounter.Selection.SetActive(false);
        }

        internal static void Close()
        {
            // Both roots are destroyed and every reference is reset, including failed, so the next
            // Ready can build again.
            if (root != null) Object.Destroy(root.gameObject);
            if (ammoRoot != null) Object.Destroy(ammoRoot.gameObject);
            ammoRoot = null;
            ammoCounter = null;
            cells.Clear();
            root = null;
            owner = null;
            quickBar = null;
            style = null;
            failed = false;
        }
    }
}
