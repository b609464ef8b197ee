/*
 * Can turn the item whose prefab hash matches "Lantern" into a utility item, attach it at the
 * back-tool point instead of as armor, and adjust its light brightness and size. Registered
 * applies the item-type override after the object database rebuilds its registers, and Refresh
 * runs it again on demand. The attach hooks add a LanternAppearance component to every attached
 * lantern model. Each component rescales its lights and transform only when the settings change.
 * Close undoes the type override and the appearance changes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using BetterTweaks.Patching;
using static BetterTweaks.Configuration.Settings;

namespace BetterTweaks.Services;

static class LanternUtility
{
    static readonly int LanternHash = "Lantern".GetStableHashCode();
    static readonly OwnedOverrides overrides = new();
    static readonly MethodInfo Attach = typeof(VisEquipment).GetMethod("AttachItem", BindingFlags.Instance | BindingFlags.NonPublic,
        null, new[] { typeof(int), typeof(int), typeof(Transform), typeof(bool), typeof(bool), typeof(int) }, null);

    internal static void Install(PatchRegistry patches)
    {
        // Both reflected members are checked at install time, so a missing member stops
        // installation instead of failing later during play.
        if (typeof(LightFlicker).GetField("m_baseIntensity", BindingFlags.NonPublic | BindingFlags.Instance) == null) throw new MissingFieldException("LightFlicker.m_baseIntensity");
        if (Attach == null) throw new MissingMethodException("VisEquipment.AttachItem");
        patches.Add(typeof(VisEquipment), "AttachItem", new[] { typeof(int), typeof(int), typeof(Transform), typeof(bool), typeof(bool), typeof(int) }, typeof(LanternUtility), postfix: nameof(ConfigureAppearance));
        patches.Add(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters), Array.Empty<Type>(), typeof(LanternUtility), postfix: nameof(Registered));
        patches.Add(typeof(VisEquipment), "AttachArmor", new[] { typeof(int), typeof(int), typeof(int) }, typeof(LanternUtility), nameof(AttachLantern));
    }
    static void Registered(ObjectDB __instance)
    {
        // The override is restored first so that turning the setting off returns the original item
        // type on the next register rebuild.
        overrides.Restore();
        if (Plugin.Settings == null || !Plugin.Settings.On("Equipment", "Dvergr Lantern As Utility")) return;
        ItemDrop lantern = __instance.GetItemPrefab(LanternHash)?.GetComponent<ItemDrop>(); if (lantern == null) return;
        var data = lantern.m_itemData.m_shared;
        overrides.Set(data, "m_itemType", () => data.m_itemType, value => data.m_itemType = value, ItemDrop.ItemData.ItemType.Utility);
    }
    static bool AttachLantern(VisEquipment __instance, int itemHash, int variant, int quality, ref List<GameObject> __result)
    { if (itemHash != LanternHash || ObjectDB.instance?.GetItemPrefab(itemHash)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility) return true;
        // Negative variants are raised to 0. The result is a one-element list, or an empty list
        // when nothing was attached.
        var attached = (GameObject)Attach.Invoke(__instance, new object[] { itemHash, Math.Max(0, variant), __instance.m_backTool, false, true, quality });
        __result = attached != null ? new List<GameObject> { attached } : new List<GameObject>(); return false; }
    static void ConfigureAppearance(int itemHash, bool backAttach, GameObject __result)
    { if (itemHash == LanternHash && __result != null) __result.AddComponent<LanternAppearance>().Initialize(backAttach && ObjectDB.instance?.GetItemPrefab(itemHash)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility); }
    internal static void Refresh() { if (ObjectDB.instance != null) Registered(ObjectDB.instance); }
    internal static void Close() { overrides.Restore(); foreach (var lantern in UnityEngine.Object.FindObjectsByType<LanternAppearance>(FindObjectsInactive.Include, FindObjectsSortMode.None)) { lantern.Restore(); UnityEngine.Object.Destroy(lantern); } }
}

sealed class LanternAppearance : MonoBehaviour
{
    static readonly FieldInfo BaseIntensity = typeof(LightFlicker).GetField("m_baseIntensity", BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// The intensities array holds each light's base value captured at Initialize. Flicker lights
    /// take it from the flicker's base intensity field.
    /// </summary>
    Light[] lights; LightFlicker[] flickers; float[] intensities; Vector3 originalScale;
    /// <summary>
    /// The cached factors start at -1, so the first LateUpdate always applies both.
    /// </summary>
    float brightness = -1f, size = -1f; bool hipUtility;

    internal void Initialize(bool onHip)
    {
        hipUtility = onHip;
        originalScale = transform.localScale;
        lights = GetComponentsInChildren<Light>(true);
        flickers = new LightFlicker[lights.Length];
        intensities = new float[lights.Length];
        for (int i = 0; i < lights.Length; i++)
        { flickers[i] = lights[i].GetComponent<LightFlicker>(); intensities[i] = flickers[i] != null ? (float)BaseIntensity.GetValue(flickers[i]) : lights[i].intensity; }
        LateUpdate();
    }
    void LateUpdate()
    {
        if (lights == null || Plugin.Settings == null) return;
        float brightness = Plugin.Settings.Percent("Equipment", "Dvergr Lantern Brightness Modifier");
        float size = hipUtility ? Plugin.Settings.Percent("Equipment", "Dvergr Lantern Hip Size Modifier") : 1f;
        if (this.brightness != brightness)
        {
            // Flicker lights get their base scaled, and their current intensity is rescaled by the
            // ratio of the new and old factors. For example, going from 0.5 to 1.0 doubles it.
            // Plain lights are set straight from their captured base, so 2 with a factor of 1.5
            // becomes 3.
            for (int i = 0; i < lights.Length; i++) if (lights[i] != null) { if (flickers[i] != null) { BaseIntensity.SetValue(flickers[i], intensities[i] * brightness); if (this.brightness > 0f) lights[i].intensity *= brightness / this.brightness; else if (this.brightness < 0f) lights[i].intensity *= brightness; } else lights[i].intensity = intensities[i] * brightness; }
            this.brightness = brightness;
        }
        if (this.size != size) { transform.localScale = originalScale * size; this.size = size; }
    }
    internal void Restore()
    {
        if (lights == null) return;
        // Clearing lights at the end makes later calls return early. Close calls Restore and then
        // Destroy, which triggers OnDestroy's Restore, and that second call does nothing.
        for (int i = 0; i < lights.Length; i++) if (lights[i] != null) { if (flickers[i] != null) BaseIntensity.SetValue(flickers[i], intensities[i]); lights[i].intensity = brightness > 0f ? lights[i].intensity / brightness : intensities[i]; }
        transform.localScale = originalScale; lights = null;
    }
    void OnDestroy() => Restore();
}
