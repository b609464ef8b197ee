/*
 * Rewrites the game's block handling so parry timing, parry stamina cost and stagger from blocking
 * go through ParryBalance. It also replaces the constant stagger vulnerability multiplier in
 * damage handling with a config value. The prefix publishes a Context for player defenders and
 * saves the previous one in __state, and the finalizer restores it even when BlockAttack throws,
 * so nested or failed calls leave no stale context. Both transpilers count their replacements and
 * throw when the method body has an unexpected shape, so patching fails rather than changing the
 * wrong code.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BetterTweaks.Combat.Configuration;
using BetterTweaks.Combat.Melee;
using HarmonyLib;
using UnityEngine;
using static BetterTweaks.Combat.Melee.ParryBalance;

namespace BetterTweaks.Combat.Patches;

[HarmonyPatch]
internal static class ParryPatches
{
    [HarmonyPatch(typeof(Character), "Awake")]
    [HarmonyPostfix]
    static void Register(Character __instance) => ParryBalance.Register(__instance);

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    [HarmonyPrefix]
    static void Begin(Humanoid __instance, HitData hit, out Context __state)
    {
        __state = Current;
        // Stagger is the hit's total stagger damage times its stagger multiplier, and non-player
        // defenders get no context.
        Current = __instance is Player ? new Context
        {
            Defender = __instance,
            Hit = hit,
            Stagger = hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier,
            RawDamage = hit.GetTotalDamage()
        } : null;
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    [HarmonyFinalizer]
    static void End(Context __state) => Current = __state;

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Block(IEnumerable<CodeInstruction> instructions)
    {
        var windows = 0;
        var costs = 0;
        var modifiers = 0;
        var staggers = 0;
        foreach (var instruction in instructions)
        {
            // The 0.25 constant becomes a call that takes the defender and returns the window.
            // Labels move with it so jumps still land.
            if (instruction.opcode == OpCodes.Ldc_R4 && (float)instruction.operand == 0.25f)
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                yield return CodeInstruction.Call(typeof(ParryBalance), nameof(Window));
                windows++;
            }
            else if (instruction.LoadsField(AccessTools.Field(typeof(Humanoid), "m_perfectBlockStaminaDrain")))
            {
                // The first load of the perfect block drain becomes Cost(true) and the second
                // becomes Cost(false), so ParryBalance can tell them apart.
                var first = costs++ == 0;
                yield return new CodeInstruction(first ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0).MoveLabelsFrom(instruction);
                yield return CodeInstruction.Call(typeof(ParryBalance), nameof(Cost));
            }
            else if (instruction.Calls(AccessTools.Method(typeof(SEMan), "ModifyBlockStaminaUsage")))
            {
                yield return CodeInstruction.Call(typeof(ParryBalance), nameof(ModifyCost)).MoveLabelsFrom(instruction);
                modifiers++;
            }
            else if (instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.Stagger))))
            {
                yield return CodeInstruction.Call(typeof(ParryBalance), nameof(ParryBalance.Stagger)).MoveLabelsFrom(instruction);
                staggers++;
            }
            else yield return instruction;
        }
        // The expected counts are one window, two cost loads, two modifier calls and one stagger
        // call.
        if (windows != 1 || costs != 2 || modifiers != 2 || staggers != 1)
            throw new InvalidOperationException($"Unexpected block IL: windows={windows}, costs={costs}, modifiers={modifiers}, staggers={staggers}");
    }

    /// <summary>
    /// Replaces the constant 2 passed to HitData.ApplyModifier.
    /// </summary>
    internal static float StaggerDamage() => CombatConfig.StaggerDamageMultiplier.Value;

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Vulnerability(IEnumerable<CodeInstruction> instructions)
    {
        var result = new List<CodeInstruction>(instructions);
        var replaced = 0;
        for (var i = 0; i + 1 < result.Count; i++)
        {
            // Only a 2f constant directly followed by ApplyModifier(float) matches, so other 2f
            // constants stay.
            if (result[i].opcode == OpCodes.Ldc_R4 && (float)result[i].operand == 2f &&
                result[i + 1].Calls(AccessTools.Method(typeof(HitData), nameof(HitData.ApplyModifier), new[] { typeof(float) })))
            {
                result[i] = CodeInstruction.Call(typeof(ParryPatches), nameof(StaggerDamage)).MoveLabelsFrom(result[i]);
                replaced++;
            }
        }
        if (replaced != 1) throw new InvalidOperationException($"Expected one stagger vulnerability multiplier, found {replaced}");
        return result;
    }
}
