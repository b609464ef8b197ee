/*
 * Routes player attack, dodge and block input through the CombatInputBuffer component on each
 * player. Transpilers replace the native 0.5 second input windows in PlayerAttackInput and Dodge
 * with a duration computed by the buffer. Prefixes feed SetControls input to the buffer and
 * advance it once per PlayerAttackInput and UpdateDodge. Other hooks let the buffer veto
 * StartAttack, cancel queued offense after a dodge, and report a buffered secondary press as a
 * queued chain.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BetterTweaks.Combat.Melee;
using HarmonyLib;
using UnityEngine;

namespace BetterTweaks.Combat.Patches;

[HarmonyPatch]
internal static class CombatInputPatches
{
    [HarmonyPatch(typeof(Player), nameof(Player.PlayerAttackInput))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> AttackDuration(
        IEnumerable<CodeInstruction> instructions)
    {
        return Timers(instructions, 2);
    }

    [HarmonyPatch(typeof(Player), "Dodge")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> DodgeDuration(
        IEnumerable<CodeInstruction> instructions)
    {
        return Timers(instructions, 1);
    }

    /// <summary>
    /// Replaces every 0.5 float literal with a call to CombatInputBuffer.Duration on the Player in
    /// argument 0; expected is how many such literals the method must contain, 2 for
    /// PlayerAttackInput and 1 for Dodge.
    /// </summary>
    private static IEnumerable<CodeInstruction> Timers(
        IEnumerable<CodeInstruction> instructions, int expected)
    {
        int count = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Ldc_R4 &&
                (float)instruction.operand == 0.5f)
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0)
                    .MoveLabelsFrom(instruction);
                yield return CodeInstruction.Call(typeof(CombatInputBuffer),
                    nameof(CombatInputBuffer.Duration));
                count++;
            }
            else
            {
                yield return instruction;
            }
        }
        if (count != expected)
        {
            throw new InvalidOperationException(
                $"Expected {expected} native input timers, found {count}");
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    [HarmonyPrefix]
    private static void Controls(Player __instance, ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold, bool block, bool blockHold)
    {
        // The flags are passed by reference so the buffer can change the presses before the game
        // handles them; a player without the component keeps its input unchanged.
        __instance.GetComponent<CombatInputBuffer>()?.Controls(__instance, ref attack,
            ref attackHold, ref secondaryAttack, ref secondaryAttackHold, block, blockHold);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.PlayerAttackInput))]
    [HarmonyPrefix]
    private static void Tick(Player __instance)
    {
        __instance.GetComponent<CombatInputBuffer>()?.ComboTick(__instance);
    }

    [HarmonyPatch(typeof(Player), "UpdateDodge")]
    [HarmonyPrefix]
    private static void DodgeTick(Player __instance)
    {
        __instance.GetComponent<CombatInputBuffer>()?.Tick(__instance);
    }

    [HarmonyPatch(typeof(Player), "Dodge")]
    [HarmonyPostfix]
    private static void Defense(Player __instance)
    {
        // After Dodge runs, a positive dodge value from the buffer makes it supersede pending
        // offensive input.
        if (CombatInputBuffer.Enabled(__instance) && CombatInputBuffer.Dodge(__instance) > 0f)
        {
            CombatInputBuffer.SupersedeOffense(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    [HarmonyPrefix]
    private static bool Priority(Humanoid __instance, bool secondaryAttack)
    {
        // Returning false makes Harmony skip StartAttack, so the buffer can refuse a primary or
        // secondary start; non-players, disabled buffers and missing components always proceed.
        if (__instance is Player player && CombatInputBuffer.Enabled(player))
        {
            return player.GetComponent<CombatInputBuffer>()?.AllowsStart(player, secondaryAttack)
                   ?? true;
        }
        return true;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveQueuedChain))]
    [HarmonyPostfix]
    private static void SecondaryChain(Player __instance, ref bool __result)
    {
        // Only adds a chain when the game reported none and the buffer's secondary value is
        // positive; the current attack decides, and no current attack means no chain.
        if (!__result && CombatInputBuffer.Enabled(__instance) &&
            CombatInputBuffer.Secondary(__instance) > 0f)
        {
            __result = MeleeAccess.Current(__instance)?.CanStartChainAttack() ?? false;
        }
    }
}
