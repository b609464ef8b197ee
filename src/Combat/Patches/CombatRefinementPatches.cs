/*
 * Hooks melee damage, blocking, attack stamina and stagger so that CombatRefinements can rewrite
 * their numbers. Transpilers on DoMeleeAttack, IsBlocking and Attack.Update insert calls to
 * CombatRefinements at fixed points. Each transpiler counts its matches and throws unless the IL
 * has exactly the expected shape. Stagger hooks wrap UpdateStagger and AddStaggerDamage with
 * prefixes and postfixes, and the AddStaggerDamage pair carries the meter value read before the
 * change through Harmony's __state.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BetterTweaks.Combat.Melee;
using HarmonyLib;
using UnityEngine;

namespace BetterTweaks.Combat.Patches;

[HarmonyPatch]
internal static class CombatRefinementPatches
{
    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Damage(IEnumerable<CodeInstruction> instructions)
    {
        // sharing turns on at the first read of m_lowerDamagePerHit; counts and force track how
        // many hit-list Count reads and push-force stores have been seen.
        bool sharing = false;
        int counts = 0, force = 0;
        CodeInstruction previous = null, target = null;
        foreach (var code in instructions)
        {
            if (code.Calls(AccessTools.Method(typeof(IDestructible), nameof(IDestructible.GetDestructibleType))))
            {
                // previous is still the instruction just before GetDestructibleType, which loads
                // the hit object; it is kept so the same load can be replayed later.
                target = previous;
            }

            previous = code;
            if (code.LoadsField(AccessTools.Field(typeof(Attack), "m_lowerDamagePerHit")))
            {
                sharing = true;
            }
            else if (sharing && counts < 2 && code.Calls(AccessTools.PropertyGetter(
                typeof(List<Attack.HitPoint>), nameof(List<Attack.HitPoint>.Count))))
            {
                // For the first two hit-list Count reads after m_lowerDamagePerHit, the list stays
                // on the stack, the attack and a copy of the target load are added, and
                // TargetCount's result takes the getter's place; continue drops the original
                // getter.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code);
                if (target == null)
                {
                    throw new InvalidOperationException("Melee damage target local not found");
                }
                yield return new CodeInstruction(target.opcode, target.operand);
                yield return CodeInstruction.Call(typeof(CombatRefinements), nameof(CombatRefinements.TargetCount));
                counts++;
                continue;
            }
            else if (code.StoresField(AccessTools.Field(typeof(HitData), "m_pushForce")) &&
                     force++ == 0)
            {
                // Only the first of the two m_pushForce stores is wrapped: Push receives the
                // pending force and the attack, and its result is stored instead.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code);
                yield return CodeInstruction.Call(typeof(CombatRefinements), nameof(CombatRefinements.Push));
            }

            yield return code;
        }

        // Expects exactly two rewritten Count reads and exactly two push-force stores in total,
        // one left unchanged.
        if (counts != 2 || force != 2)
        {
            throw new InvalidOperationException(
                $"Unexpected melee damage IL: {counts} counts, {force} force stores");
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsBlocking))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Block(IEnumerable<CodeInstruction> instructions)
    {
        int count = 0;
        foreach (var code in instructions)
        {
            if (code.Calls(AccessTools.Method(typeof(Character), nameof(Character.InAttack))))
            {
                // BlocksAttack takes the Character that InAttack would have been called on, so the
                // stack stays the same.
                yield return CodeInstruction.Call(typeof(CombatRefinements),
                    nameof(CombatRefinements.BlocksAttack)).MoveLabelsFrom(code);
                count++;
            }
            else
            {
                yield return code;
            }
        }
        if (count != 1)
        {
            throw new InvalidOperationException("Native block attack gate changed");
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.Update))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Stamina(IEnumerable<CodeInstruction> instructions)
    {
        int count = 0;
        foreach (var code in instructions)
        {
            if (code.Calls(AccessTools.Method(typeof(Character), nameof(Character.UseStamina))))
            {
                // The attack is pushed just before UseStamina and Spend is called with it and the
                // values already on the stack, so what Spend returns is what UseStamina consumes.
                yield return new CodeInstruction(OpCodes.Ldarg_0)
                    .MoveLabelsFrom(code);
                yield return CodeInstruction.Call(typeof(CombatRefinements),
                    nameof(CombatRefinements.Spend));
                count++;
            }
            else
            {
                yield return code;
            }
        }
        if (count != 1)
        {
            throw new InvalidOperationException(
                "Native attack stamina consumption changed");
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateStagger")]
    [HarmonyPostfix]
    private static void Recovery(Character __instance)
    {
        CombatRefinements.Observe(__instance);
    }

    [HarmonyPatch(typeof(Character), "UpdateStagger")]
    [HarmonyPrefix]
    private static void Decay(Character __instance, ref float dt)
    {
        // The prefix can change dt before the native stagger update runs; Recovery then observes
        // the character after it.
        CombatRefinements.Decay(__instance, ref dt);
    }

    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    [HarmonyPrefix]
    private static void Stagger(Character __instance, ref float damage, out float __state)
    {
        // Harmony passes __state from this prefix to the postfix, so RecordStagger gets the meter
        // as it was before the adjusted damage was added.
        __state = CombatRefinements.Meter(__instance);
        damage = CombatRefinements.StaggerAmount(__instance, damage);
    }

    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    [HarmonyPostfix]
    private static void AddedStagger(Character __instance, float __state)
    {
        CombatRefinements.RecordStagger(__instance, __state);
    }
}
