/*
 * Unbinds game keyboard bindings that collide with keys this plugin uses, when the Controls
 * override setting is on. A postfix on ZInput.Load clears the cache and calls Refresh. Refresh
 * gathers the active plugin hotkeys into a signature string with the override flag, and returns
 * early when neither that signature nor the ZInput instance has changed. Otherwise each rebindable
 * button whose keyboard path matches one of those keys is rebound to an empty path, and its stored
 * preference is emptied. Close resets the cache so the next Refresh runs in full.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BetterTweaks.Patching;
using UnityEngine;
using static BetterTweaks.Patching.Fields;

namespace BetterTweaks.Services;

internal static class ControlOverrides
{
    /// <summary>
    /// Signature and ZInput instance from the last full Refresh; together they let repeated calls
    /// skip work.
    /// </summary>
    private static string lastControls;
    private static ZInput lastInput;

    internal static void Install(
        PatchRegistry patches) =>
        patches.Add(
            typeof(ZInput),
            "Load",
            Type.EmptyTypes,
            typeof(ControlOverrides),
            postfix: nameof(Loaded));

    /// <summary>
    /// Clearing lastInput forces Refresh past its early return even when the signature is
    /// unchanged.
    /// </summary>
    private static void Loaded()
    {
        lastInput = null;
        Refresh();
    }

    internal static void Refresh()
    {
        if (Plugin.Settings is null
            || ZInput.instance is null)
            return;

        bool overrideControls =
            Plugin.Settings.On(
                "Controls",
                "Override Controls");

        // A set, so two features bound to the same key give one entry.
        HashSet<KeyCode> keys = [];

        // Quick slot hotkeys count only for slots 1 through the configured count; a count of 0 or
        // less adds none.
        if (InventorySlots.Active
            && Plugin.Settings.On(
                "Equipment.Toggles",
                "Enable Quick Slots"))
            for (int i = 1;
                 i <= Plugin.Settings.Get<int>(
                     "Equipment.Quick Slots",
                     "Quick Slot Count");
                 i++)
                keys.Add(
                    Plugin.Settings.Get<KeyboardShortcut>(
                        "Equipment.Hotkeys",
                        "Quick slot hotkey " + i).MainKey);

        if (InventorySlots.Active
            && Plugin.Settings.On(
                "Equipment.Equipment Panel",
                "Equipment Panel Draggable"))
            keys.Add(
                Plugin.Settings.Get<KeyboardShortcut>(
                    "Equipment.Equipment Panel",
                    "Equipment Panel Drag Key").MainKey);

        if (Plugin.Settings.On(
                "Interface",
                "Drag Ammo Slot Panel"))
            keys.Add(
                Plugin.Settings.Get<KeyboardShortcut>(
                    "Interface",
                    "Ammo Slot Panel Drag Key").MainKey);

        if (Plugin.Settings.On(
                "Equipment.Container Window",
                "Container Draggable"))
            keys.Add(
                Plugin.Settings.Get<KeyboardShortcut>(
                    "Equipment.Container Window",
                    "Container Drag Key").MainKey);

        if (Plugin.Settings.On(
                "Recycling",
                "Enabled"))
            keys.Add(
                Plugin.Settings.Get<KeyCode>(
                    "Recycling",
                    "DiscardHotkey"));

        // Unbound shortcuts report KeyCode.None, which must not be matched against real bindings.
        keys.Remove(KeyCode.None);

        // Keys are sorted by KeyCode value, so the signature does not depend on gathering order.
        // For example, override on with Q and E gives "True:E,Q".
        string controls =
            overrideControls
            + ":"
            + string.Join(
                ",",
                keys
                    .OrderBy(key => key)
                    .Select(key => key.ToString()));

        if (ReferenceEquals(lastInput, ZInput.instance)
            && lastControls == controls)
            return;

        // The cache is stored before the override check, so an unchanged "off" state also returns
        // early next time.
        lastInput = ZInput.instance;
        lastControls = controls;

        if (!overrideControls)
            return;

        // KeyCodeToPath is a non-public static ZInput method reached by reflection. It is called
        // with each key and false to get path strings comparable with GetActionPath(true).
        MethodInfo pathMethod =
            typeof(ZInput).GetMethod(
                "KeyCodeToPath",
                BindingFlags.Static
                | BindingFlags.NonPublic);

        // Paths compare case-insensitively.
        HashSet<string> paths = new(
            keys.Select(key =>
                (string)pathMethod.Invoke(
                    null,
                    [key, false])),
            StringComparer.OrdinalIgnoreCase);

        // ToArray snapshots the matching buttons before any of them is rebound.
        foreach (ZInput.ButtonDef button in Get<Dictionary<
                     string,
                     ZInput.ButtonDef>>(
                     ZInput.instance,
                     "m_buttons")
                 .Values
                 .Where(button =>
                     button.Rebindable
                     && paths.Contains(
                         button.GetActionPath(true)))
                 .ToArray())
        {
            // Both the live binding and the stored kbmBinding_ preference are emptied.
            button.Rebind(string.Empty);

            PlatformPrefs.SetString(
                "kbmBinding_" + button.Name,
                string.Empty);
        }
    }

    internal static void Close()
    {
        lastControls = null;
        lastInput = null;
    }
}
