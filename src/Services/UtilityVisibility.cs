using BetterTweaks.Patching;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BetterTweaks.Services;

internal static class UtilityVisibility
{
    /// <summary>
    /// Keys are stable hashes of item prefab names, matched against the item hash that AttachArmor
    /// receives.
    /// </summary>
    private static readonly Dictionary<int, string> toggles = new()
    {
        { "BeltStrength".GetStableHashCode(), "Hide Megingjord" },
        { "Wishbone".GetStableHashCode(), "Hide Wishbone" },
        { "Demister".GetStableHashCode(), "Hide Wisplight" },
        { "Lantern".GetStableHashCode(), "Hide Dvergr Lantern" }
    };

    internal static void Install(PatchRegistry patches)
    {
        patches.Add(typeof(VisEquipment), nameof(VisEquipment.AttachArmor), new[] { typeof(int), typeof(int), typeof(int) },
            typeof(UtilityVisibility), null, nameof(Attached), null);
        patches.Add(typeof(Demister), nameof(Demister.Awake), Type.EmptyTypes, typeof(UtilityVisibility), null, nameof(WispCreated), null);
    }

    private static void Attached(int itemHash, List<GameObject> __result)
    {
        if (__result == null || !toggles.TryGetValue(itemHash, out var toggle))
            return;
        foreach (var model in __result)
            Track(model, toggle);
    }

    private static void WispCreated(Demister __instance)
    {
        var effect = ObjectDB.instance?.GetItemPrefab("Demister")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_equipStatusEffect as SE_Demister;
        if (effect == null || effect.m_ballPrefab == null)
            return;
        var root = __instance.transform.root.gameObject;
        // Only the spawned wisp whose prefab name matches the equip effect's ball prefab is
        // tracked.
        if (Utils.GetPrefabName(root) == effect.m_ballPrefab.name)
            Track(root, "Hide Wisplight");
    }

    private static void Track(GameObject model, string toggle)
    {
        // A model is tracked once, so its original render flags are recorded only once.
        if (model == null || model.GetComponent<UtilityVisibilityState>() != null)
            return;
        model.AddComponent<UtilityVisibilityState>().Initialize(toggle);
    }

    internal static void Close()
    {
        foreach (var state in Object.FindObjectsByType<UtilityVisibilityState>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // Restored explicitly because Destroy takes effect later.
            state.Restore();
            Object.Destroy(state);
        }
    }
}

internal sealed class UtilityVisibilityState : MonoBehaviour
{
    private Renderer[] renderers;
    private bool[] original;
    private string toggle;
    private bool? applied;

    internal void Initialize(string setting)
    {
        toggle = setting;
        renderers = GetComponentsInChildren<Renderer>(true);
        original = new bool[renderers.Length];
        // Original flags are kept so unhiding never shows renderers that were already off.
        for (int i = 0; i < renderers.Length; i++)
            original[i] = renderers[i].forceRenderingOff;
        LateUpdate();
    }

    private void LateUpdate()
    {
        if (renderers == null || Plugin.Settings == null)
            return;
        // Keep hiding effective when the setting value changes.
        bool hide = Plugin.Settings.On("Equipment", toggle);
        // A null applied forces the first call to apply. After that, renderers are touched only
        // when the setting changes.
        if (applied == hide)
            return;
        for (int i = 0; i < renderers.Length; i++)
            if (renderers[i] != null)
                renderers[i].forceRenderingOff = hide || original[i];
        applied = hide;
    }

    internal void Restore()
    {
        if (renderers == null)
            return;
        for (int i = 0; i < renderers.Length; i++)
            if (renderers[i] != null)
                renderers[i].forceRenderingOff = original[i];
        applied = null;
        // Clearing renderers makes a later OnDestroy call do nothing.
        renderers = null;
    }

    private void OnDestroy() => Restore();
}
