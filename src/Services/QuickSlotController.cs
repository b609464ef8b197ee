/*
 * Lets configured keyboard keys and gamepad buttons use the item in a quick slot, and hides those
 * inputs from the rest of the game's input queries until they are released. Sample runs with
 * ZInput.Update. It first drops consumed entries that are no longer held or just released, then
 * fires slot hotkeys and records both the KeyCode and its resolved InputControl. The Filter,
 * FilterKey and FilterMouse hooks read those shared sets and report "not pressed" for anything
 * consumed. Install must run first so the KeyCodeToPath delegate exists, and Close resets all
 * state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BetterTweaks.Configuration;
using BetterTweaks.Patching;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace BetterTweaks.Services
{
    internal static class QuickSlotController
    {
        /// <summary>
        /// Input System controls taken by a quick slot during the current press; filled from both
        /// the keyboard and gamepad paths.
        /// </summary>
        private static readonly HashSet<InputControl> consumed = new HashSet<InputControl>();
        /// <summary>
        /// Legacy key codes taken by a quick slot; FilterKey checks them directly, and Sample uses
        /// them to stop one key firing twice.
        /// </summary>
        private static readonly HashSet<KeyCode> consumedKeys = new HashSet<KeyCode>();
        /// <summary>
        /// Maps a key code to its control on the device it last resolved against. A null entry is
        /// stored but never returned, so failed lookups are retried.
        /// </summary>
        private static readonly Dictionary<KeyCode, InputControl> controlCache = new Dictionary<KeyCode, InputControl>();
        private static Func<KeyCode, bool, string> keyPath;

        internal static void Install(PatchRegistry p)
        {
            Type s = typeof(QuickSlotController);
            // The private KeyCodeToPath is found by exact signature; if it is absent, Install
            // throws here instead of leaving keyPath null.
            MethodInfo keyCodeToPath = typeof(ZInput).GetMethod("KeyCodeToPath", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(KeyCode), typeof(bool) }, null);
            if (keyCodeToPath == null) throw new MissingMethodException(typeof(ZInput).FullName, "KeyCodeToPath(KeyCode, Boolean)");
            keyPath = (Func<KeyCode, bool, string>)Delegate.CreateDelegate(typeof(Func<KeyCode, bool, string>), keyCodeToPath);
            p.Add(typeof(ZInput), "Update", new[] { typeof(float) }, s, null, "Sample");
            // The filters have the prefix shape: they return false and set __result to false so
            // the query reads as not pressed.
            p.Add(typeof(ZInput), "GetButtonDown", new[] { typeof(string) }, s, "Filter");
            p.Add(typeof(ZInput), "GetButton", new[] { typeof(string) }, s, "Filter");
            p.Add(typeof(ZInput), "GetButtonUp", new[] { typeof(string) }, s, "Filter");
            foreach (string name in new[] { "GetKey", "GetKeyDown", "GetKeyUp" })
                p.Add(typeof(ZInput), name, new[] { typeof(KeyCode), typeof(bool) }, s, "FilterKey");
            foreach (string name in new[] { "GetMouseButton", "GetMouseButtonDown", "GetMouseButtonUp" })
                p.Add(typeof(ZInput), name, new[] { typeof(int) }, s, "FilterMouse");
        }

        /// <summary>
        /// Maps a configured button to the current pad's control. None or any unlisted value gives
        /// null, which every caller treats as unbound.
        /// </summary>
        private static ButtonControl Control(Gamepad pad, ControllerButton button)
        {
            switch (button)
            {
                case ControllerButton.DPadUp: return pad.dpad.up;
                case ControllerButton.DPadRight: return pad.dpad.right;
                case ControllerButton.DPadDown: return pad.dpad.down;
                case ControllerButton.DPadLeft: return pad.dpad.left;
                case ControllerButton.ButtonA: return pad.buttonSouth;
                case ControllerButton.ButtonB: return pad.buttonEast;
                case ControllerButton.ButtonX: return pad.buttonWest;
                case ControllerButton.ButtonY: return pad.buttonNorth;
                case ControllerButton.LeftBumper: return pad.leftShoulder;
                case ControllerButton.RightBumper: return pad.rightShoulder;
                case ControllerButton.LeftTrigger: return pad.leftTrigger;
                case ControllerButton.RightTrigger: return pad.rightTrigger;
                case ControllerButton.LeftStick: return pad.leftStickButton;
                case ControllerButton.RightStick: return pad.rightStickButton;
                default: return null;
            }
        }

        private static void Sample()
        {
            // Entries stay through the frame of release, so key-up and button-up queries are
            // hidden too; controls that are not buttons are dropped at once.
            consumed.RemoveWhere(c => !(c is ButtonControl b) || !b.isPressed && !b.wasReleasedThisFrame);
            consumedKeys.RemoveWhere(k => !UnityInput.Current.GetKey(k) && !UnityInput.Current.GetKeyUp(k));
            // The cleanup above runs even when input is blocked, so released keys still leave the
            // sets.
            if (Plugin.LoadError != null || !InventorySlots.InputAllowed || Player.m_localPlayer.IsDead()) return;
            // A quick slot bound to the same main key as the build camera toggle is skipped while
            // that toggle exists.
            KeyCode buildToggle = CameraInput.HasBuildToggle() ? Plugin.Settings.Get<KeyboardShortcut>("BuildCamera.1 - Keys", "Toggle").MainKey : KeyCode.None;
            for (int i = 0; i < InventorySlots.QuickCount; i++)
            {
                KeyboardShortcut bind = Plugin.Settings.Get<KeyboardShortcut>("Equipment.Hotkeys", "Quick slot hotkey " + (i + 1));
                // A key already consumed this press is skipped. If slots 1 and 3 share a key, the
                // first slot holding an item wins and the other does nothing.
                if (consumedKeys.Contains(bind.MainKey) || !bind.IsDown() || bind.MainKey == buildToggle) continue;
                ItemDrop.ItemData item = InventorySlots.At(Player.m_localPlayer, i);
                // An empty slot leaves the key unconsumed, so the game still sees it.
                if (item == null) continue;
                consumedKeys.Add(bind.MainKey);
                InputControl control = ResolveControl(bind.MainKey);
                if (control != null) consumed.Add(control);
                Player.m_localPlayer.UseItem(null, item, false);
            }
            Gamepad pad = Gamepad.current;
            if (pad == null || !ZInput.IsGamepadActive()) return;
            ControllerButton modifier = Plugin.Settings.Get<ControllerButton>("Equipment.Controller", "Quick slot controller modifier");
            // With a modifier set, nothing fires unless it is held; a modifier that maps to no
            // control blocks every slot.
            if (modifier != ControllerButton.None && !(Control(pad, modifier)?.isPressed ?? false)) return;
            for (int i = 0; i < InventorySlots.QuickCount; i++)
            {
                ButtonControl control = Control(pad, Plugin.Settings.Get<ControllerButton>("Equipment.Controller", "Quick slot controller button " + (i + 1)));
                if (control == null || !control.wasPressedThisFrame || consumed.Contains(control)) continue;
                ItemDrop.ItemData item = InventorySlots.At(Player.m_localPlayer, i);
                if (item == null) continue;
                // Both the slot button and the modifier are consumed. With LB+DUp, neither LB nor
                // D-pad up reaches the game's own bindings until released.
                consumed.Add(control);
                ButtonControl modifierControl = Control(pad, modifier);
                if (modifierControl != null) consumed.Add(modifierControl);
                Player.m_localPlayer.UseItem(null, item, false);
            }
        }

        private static bool FilterKey(KeyCode key, ref bool __result)
        {
            // Fast path: with nothing consumed, every query goes through unchanged.
            if (consumed.Count == 0 && consumedKeys.Count == 0) return true;
            InputControl control = ResolveControl(key);
            // A key is blocked when its code was consumed or when it resolves to a consumed
            // control, so a joystick key code can hit a pad button taken by the gamepad loop.
            if (consumedKeys.Contains(key) || control != null && consumed.Contains(control))
            {
                __result = false;
                return false;
            }
            return true;
        }

        private static InputControl ResolveControl(KeyCode key)
        {
            // The device is picked by code range: Mouse0 to Mouse6 use the mouse, anything below
            // JoystickButton0 uses the keyboard, and the rest use the current gamepad.
            InputDevice device = key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6 ? (InputDevice)Mouse.current
                : key < KeyCode.JoystickButton0 ? (InputDevice)Keyboard.current
                : Gamepad.current;
            if (keyPath == null || device == null) return null;
            // A cached control is reused only while it still belongs to the current device, so
            // switching pads re-resolves it.
            if (controlCache.TryGetValue(key, out InputControl found) && found != null && found.device == device) return found;
            string path = keyPath(key, false);
            int slash = path.IndexOf('/');
            // Only the part of the path from the first slash onward is kept and joined to this
            // device's path, so the lookup targets that exact device; a path without a slash gives
            // null.
            InputControl control = slash < 0 ? null : InputSystem.FindControl(device.path + path.Substring(slash));
            controlCache[key] = control;
            return control;
        }

        private static bool FilterMouse(int button, ref bool __result)
        {
            // Buttons 0 to 6 go through FilterKey as Mouse0 plus the index, so button 1 checks
            // KeyCode.Mouse1; other indices pass through.
            return button < 0 || button > 6 || FilterKey(KeyCode.Mouse0 + button, ref __result);
        }

        private static bool Filter(string name, ref bool __result)
        {
            // Only consumed controls matter here; consumedKeys is not checked for named buttons.
            if (consumed.Count == 0 || ZInput.instance == null) return true;
            // The game's private button table is read by field name; names not in it pass through.
            Dictionary<string, ZInput.ButtonDef> buttons = Fields.Get<Dictionary<string, ZInput.ButtonDef>>(ZInput.instance, "m_buttons");
            if (!buttons.TryGetValue(name, out ZInput.ButtonDef button)) return true;
            // Any single consumed control in the button's action hides the whole button.
            foreach (InputControl control in button.ButtonAction.controls)
            {
                if (!consumed.Contains(control)) continue;
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clearing the cache too drops controls from devices that may no longer exist.
        /// </summary>
        internal static void Close() { consumed.Clear(); consumedKeys.Clear(); controlCache.Clear(); }
    }
}
