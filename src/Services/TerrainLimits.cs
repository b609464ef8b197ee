using BetterTweaks.Patching;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace BetterTweaks.Services;

/// <summary>
/// Replaces terrain height limits in the game's terrain methods with the configured raise height
/// and lowering depth. Every patched method must match the expected instruction pattern, or
/// patching throws.
/// </summary>
internal static class TerrainLimits
{
    internal static void Install(PatchRegistry patches)
    {
        foreach (string method in new[] { "LevelTerrain", "RaiseTerrain", "ApplyToHeightmap" })
            patches.AddTranspiler(typeof(TerrainComp), method, typeof(TerrainLimits), nameof(CompilerLimits));
        patches.AddTranspiler(typeof(Heightmap), nameof(Heightmap.LevelTerrain), typeof(TerrainLimits), nameof(LegacyLimits));
        patches.AddTranspiler(typeof(Heightmap), nameof(Heightmap.AtMaxWorldLevelDepth), typeof(TerrainLimits), nameof(PickaxeLimit));
    }

    private static float Raise() => Plugin.Settings.Get<float>("Building", "Maximum Terrain Raise Height");
    private static float Lower() => Plugin.Settings.Get<float>("Building", "Maximum Terrain Lowering Depth");
    private static float NegativeLower() => -Lower();
    private static double RaiseDouble() => Raise();
    private static double LowerDouble() => Lower();
    /// <summary>
    /// Kept 0.05 below the lowering depth and never below zero. A depth of 8 gives 7.95; a depth of
    /// 0.02 gives 0.
    /// </summary>
    private static float DigDepth() => Math.Max(0, Lower() - 0.05f);

    private static IEnumerable<CodeInstruction> CompilerLimits(IEnumerable<CodeInstruction> instructions)
    {
        return Replace(instructions, false);
    }

    private static IEnumerable<CodeInstruction> LegacyLimits(IEnumerable<CodeInstruction> instructions)
    {
        return Replace(instructions, true);
    }

    /// <summary>
    /// A float -8 becomes the negative depth. A float 8 followed by Sub becomes the depth, and any
    /// other float 8 becomes the raise height. In legacy mode only a double 8 followed by Sub or
    /// Add is replaced.
    /// </summary>
    private static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> instructions, bool legacy)
    {
        var result = new List<CodeInstruction>(instructions);
        int lowerSites = 0, raiseSites = 0;
        for (int i = 0; i < result.Count; i++)
        {
            var instruction = result[i];
            string helper = null;
            if (!legacy && instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value)
            {
                if (value == -8f)
                    helper = nameof(NegativeLower);
                if (value == 8)
                {
                    if (i + 1 < result.Count && result[i + 1].opcode == OpCodes.Sub)
                        helper = nameof(Lower);
                    else
                        helper = nameof(Raise);
                }
            }
            if (legacy && instruction.opcode == OpCodes.Ldc_R8 && instruction.operand is double number && number == 8 && i + 1 < result.Count)
            {
                if (result[i + 1].opcode == OpCodes.Sub)
                    helper = nameof(LowerDouble);
                if (result[i + 1].opcode == OpCodes.Add)
                    helper = nameof(RaiseDouble);
            }
            if (helper != null)
            {
                if (helper == nameof(Lower) || helper == nameof(LowerDouble) || helper == nameof(NegativeLower))
                    lowerSites++;
                else
                    raiseSites++;
                instruction.opcode = OpCodes.Call;
                instruction.operand = typeof(TerrainLimits).GetMethod(helper, BindingFlags.NonPublic | BindingFlags.Static);
            }
        }
        // Each method must have exactly one lowering site and one raising site. Any other count
        // throws, so patching fails rather than leaving a limit unchanged.
        if (lowerSites != 1 || raiseSites != 1)
            throw new InvalidOperationException($"Unsupported terrain limit sites: {lowerSites}/{raiseSites}");
        return result;
    }

    private static IEnumerable<CodeInstruction> PickaxeLimit(IEnumerable<CodeInstruction> instructions)
    {
        var result = new List<CodeInstruction>(instructions);
        int replaced = 0;
        foreach (var instruction in result)
        {
            if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value && value == 7.95f)
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = typeof(TerrainLimits).GetMethod(nameof(DigDepth), BindingFlags.NonPublic | BindingFlags.Static);
                replaced++;
            }
        }
        // Exactly one 7.95 literal is expected; any other count aborts the patch.
        if (replaced != 1)
            throw new InvalidOperationException($"Unsupported pickaxe depth sites: {replaced}");
        return result;
    }
}
