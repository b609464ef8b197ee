using BetterTweaks.Patching;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BetterTweaks.Services;

/// <summary>
/// Lets the scroll wheel set the radius of the five listed hoe and cultivator pieces, from 1 (2 for
/// the path piece) up to 7. It does this by temporarily swapping the settings on the selected
/// piece, and Restore must run before the selection or player changes.
/// </summary>
internal static class TerrainRadius
{
    private const int Magic = 0x4D545248;
    private const string Path = "path_v2";
    private static readonly HashSet<int> hashes = new(new[] { "mud_road_v2", Path, "paved_road_v2", "cultivate_v2", "replant_v2" }.Select(n => StringExtensionMethods.GetStableHashCode(n)));
    private static readonly Dictionary<string, float> radii = new();
    private static TerrainOp operation;
    private static TerrainOp.Settings original;
    private static float radius;
    private static Player owner;
    private static Player sessionPlayer;
    private static TerrainOp preview;
    private static TerrainOp.Settings previewOriginal;
    private static Transform previewTransform;
    private static Transform particleTransform;
    private static Vector3 previewScale;
    private static Vector3 particleScale;
    private static bool consume;
    private static bool suppressZoom;
    private static bool Enabled => Plugin.Settings.Tweak("Adjustable Hoe & Cultivator Radius");

    internal static void Install(PatchRegistry p)
    {
        p.Add(typeof(Player), nameof(Player.UpdatePlacement), new[] { typeof(bool), typeof(float) }, typeof(TerrainRadius), nameof(Placement), null, nameof(EndPlacement));
        p.Add(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel), Type.EmptyTypes, typeof(TerrainRadius), null, nameof(Scroll), null);
        p.Add(typeof(GameCamera), "UpdateCamera", new[] { typeof(float) }, typeof(TerrainRadius), nameof(Camera), null, nameof(EndCamera));
        p.Add(typeof(TerrainOp.Settings), nameof(TerrainOp.Settings.Serialize), new[] { typeof(ZPackage), typeof(GameObject) }, typeof(TerrainRadius), null, nameof(Serialize), null);
        p.Add(typeof(TerrainOp.Settings), nameof(TerrainOp.Settings.Deserialize), new[] { typeof(ZPackage) }, typeof(TerrainRadius), null, nameof(Deserialize), null);
    }

    private static string Name(GameObject go) => go.name.Replace("(Clone)", "");

    private static TerrainOp Selected()
    {
        var player = Player.m_localPlayer;
        if (!Enabled || player == null || !player.InPlaceMode())
            return null;
        var piece = player.GetSelectedPiece();
        var op = piece == null ? null : piece.GetComponent<TerrainOp>();
        if (op == null || !hashes.Contains(Name(op.gameObject).GetStableHashCode()) || !Supported(op.m_settings))
            return null;
        return op;
    }

    private static bool Supported(TerrainOp.Settings s) =>
        s != null && !s.m_raise && (s.m_level || s.m_smooth || s.m_paintCleared) && BaseRadius(s) > 0 && !float.IsNaN(BaseRadius(s)) && !float.IsInfinity(BaseRadius(s));

    /// <summary>
    /// A shallow copy, so resizing never changes the settings object saved in original.
    /// </summary>
    private static TerrainOp.Settings Clone(TerrainOp.Settings value) =>
        (TerrainOp.Settings)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(value, null);

    private static float BaseRadius(TerrainOp.Settings s) => s.GetRadius();

    /// <summary>
    /// Scales only the radii in use by the ratio to the base radius. A base of 2 with a value of 4
    /// turns a level radius of 2 into 4.
    /// </summary>
    private static TerrainOp.Settings Resize(TerrainOp.Settings source, float value)
    {
        var modified = Clone(source);
        float baseRadius = BaseRadius(source);
        float ratio = baseRadius > 0 ? value / baseRadius : 1;
        if (modified.m_level)
            modified.m_levelRadius *= ratio;
        if (modified.m_smooth)
            modified.m_smoothRadius *= ratio;
        if (modified.m_paintCleared)
            modified.m_paintRadius *= ratio;
        return modified;
    }

    private static void Placement(Player __instance, bool takeInput)
    {
        if (__instance != Player.m_localPlayer)
            return;
        // A new local player starts with no remembered radii and no swapped settings.
        if (sessionPlayer != __instance)
        {
            Restore();
            radii.Clear();
            sessionPlayer = __instance;
        }
        consume = false;
        var selected = Selected();
        if (selected != operation || owner != __instance)
        {
            // Puts the previous piece's settings back before taking over a new one.
            Restore();
            operation = selected;
            if (operation != null)
            {
                owner = __instance;
                original = operation.m_settings;
                radius = radii.TryGetValue(Name(operation.gameObject), out var stored) ? Mathf.Clamp(stored, Minimum(operation), 7) : BaseRadius(original);
            }
        }
        if (operation == null)
            return;
        if (takeInput && InventorySlots.InputAllowed && !Hud.IsPieceSelectionVisible())
        {
            // Read before consume is set, so this call still sees the real wheel value.
            float wheel = ZInput.GetMouseScrollWheel();
            if (Mathf.Abs(wheel) > 0.001f)
            {
                radius = Mathf.Clamp(radius + Mathf.Sign(wheel), Minimum(operation), 7);
                radii[Name(operation.gameObject)] = radius;
                // Zeroes the wheel for the rest of the frame so the same scroll does not also act
                // elsewhere.
                consume = true;
            }
        }
        // Always rebuilt from the unmodified settings, so the scaling never compounds.
        operation.m_settings = Resize(original, radius);
        var ghost = Fields.Get<GameObject>(__instance, "m_placementGhost");
        UpdatePreview(ghost);
    }

    private static float Minimum(TerrainOp op) => Name(op.gameObject) == Path ? 2 : 1;

    private static void UpdatePreview(GameObject ghost)
    {
        var op = ghost == null ? null : ghost.GetComponent<TerrainOp>();
        var ghostOnly = ghost == null ? null : ghost.transform.Find("_GhostOnly") ?? ghost.transform.Find("GhostOnly");
        if (op != preview || ghostOnly != previewTransform)
        {
            RestorePreview();
            preview = op;
            if (preview != null)
                previewOriginal = preview.m_settings;
            previewTransform = ghostOnly;
            if (previewTransform != null)
            {
                previewScale = previewTransform.localScale;
                if (Name(operation.gameObject) == Path)
                {
                    var system = previewTransform.GetComponentInChildren<ParticleSystem>(true);
                    if (system != null && system.transform != previewTransform && system.main.scalingMode == ParticleSystemScalingMode.Local)
                    {
                        particleTransform = system.transform;
                        particleScale = particleTransform.localScale;
                    }
                }
            }
        }
        if (preview != null)
            preview.m_settings = Resize(original, radius);
        // BaseRadius is above zero here because Supported requires it.
        float ratio = radius / BaseRadius(original);
        if (previewTransform != null)
            previewTransform.localScale = previewScale * ratio;
        if (particleTransform != null)
            particleTransform.localScale = particleScale * ratio;
    }

    private static void RestorePreview()
    {
        if (preview != null && previewOriginal != null)
            preview.m_settings = previewOriginal;
        if (previewTransform != null)
            previewTransform.localScale = previewScale;
        if (particleTransform != null)
            particleTransform.localScale = particleScale;
        preview = null;
        previewOriginal = null;
        particleTransform = null;
        previewTransform = null;
    }

    private static Exception EndPlacement(Player __instance, Exception __exception)
    {
        if (__instance == Player.m_localPlayer)
        {
            consume = false;
            // On an exception the settings are put back so the prefab does not keep a resized
            // radius.
            if (__exception != null)
                Restore();
        }
        return __exception;
    }

    /// <summary>
    /// While a supported piece is selected, the camera sees a zero wheel and does not zoom.
    /// </summary>
    private static void Camera() => suppressZoom = Selected() != null && InventorySlots.InputAllowed;
    private static Exception EndCamera(Exception __exception)
    {
        suppressZoom = false;
        return __exception;
    }

    private static void Scroll(ref float __result)
    {
        if (consume || suppressZoom)
            __result = 0;
    }

    /// <summary>
    /// Adds 16 bytes after the vanilla settings: marker, version 1, name hash and radius. These are
    /// written only for the local player's current piece.
    /// </summary>
    private static void Serialize(ZPackage __0, GameObject __1)
    {
        if (!Enabled || operation == null || owner != Player.m_localPlayer || __0 == null || __1 == null || Name(__1) != Name(operation.gameObject))
            return;
        __0.Write(Magic);
        __0.Write(1);
        __0.Write(Name(__1).GetStableHashCode());
        __0.Write(radius);
    }

    private static void Deserialize(ZPackage __0, ref TerrainOp.Settings __result)
    {
        if (__0 == null)
            return;
        int start = __0.GetPos();
        // Needs 4 bytes before the current position and 16 after it. Otherwise nothing is read.
        if (start < 4 || __0.Size() - start < 16)
            return;
        if (__0.ReadInt() != Magic)
        {
            __0.SetPos(start);
            return;
        }
        int version = __0.ReadInt();
        int nameHash = __0.ReadInt();
        float value = __0.ReadSingle();
        int end = __0.GetPos();
        // Reads the int stored just before the marker; it must equal the name hash.
        __0.SetPos(start - 4);
        int precedingHash = __0.ReadInt();
        __0.SetPos(end);
        // On any mismatch the position is rewound, so the bytes are left for the next reader.
        if (version != 1 || precedingHash != nameHash || !hashes.Contains(nameHash) || float.IsNaN(value) || float.IsInfinity(value) || value < (nameHash == Path.GetStableHashCode() ? 2 : 1) || value > 7 || !Supported(__result))
        {
            __0.SetPos(start);
            return;
        }
        __result = Resize(__result, value);
    }

    private static void Restore()
    {
        RestorePreview();
        if (operation != null && original != null)
            operation.m_settings = original;
        operation = null;
        original = null;
        owner = null;
    }

    /// <summary>
    /// Runs every frame. A change of player clears everything, and a change of selection puts the
    /// piece's settings back.
    /// </summary>
    internal static void Tick()
    {
        if (sessionPlayer != Player.m_localPlayer)
        {
            Restore();
            radii.Clear();
            sessionPlayer = Player.m_localPlayer;
            return;
        }
        if (Selected() != operation)
            Restore();
    }

    internal static void Close()
    {
        Restore();
        radii.Clear();
        sessionPlayer = null;
        consume = suppressZoom = false;
    }
}
