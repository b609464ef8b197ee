/*
 * Adjusts bow shots and bow draw time by rewriting IL in two game methods. BowAttackPatches
 * splices a call to Adjust into Attack.FireProjectileBurst right after the projectile spawn point
 * is computed. Adjust can then rewrite the method's velocity, spread and direction locals through
 * their addresses before any projectile is created. BowDrawPatch redirects the single Mathf.Lerp
 * in Humanoid.GetAttackDrawPercentage to BowDrawTime.Duration. Both transpilers throw when the
 * target IL does not have the shape they expect, so a mismatched game method fails patching
 * instead of being patched wrongly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BetterTweaks.Combat.Archery;
using BetterTweaks.Combat.Melee;
using HarmonyLib;
using UnityEngine;

namespace BetterTweaks.Combat.Patches;

[HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
internal static class BowAttackPatches
{
    /// <summary>
    /// Accessors for Attack's private weapon, ammo, owner and draw-percentage fields, read by
    /// Adjust for the attack being fired.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

    internal static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Ammo =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_ammoItem");

    internal static readonly AccessTools.FieldRef<Attack, Humanoid> Character =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

    internal static readonly AccessTools.FieldRef<Attack, float> Charge =
        AccessTools.FieldRefAccess<Attack, float>("m_attackDrawPercentage");

    private static void Adjust(
        Attack attack,
        ref float speed,
        ref float spread,
        Vector3 spawn,
        ref Vector3 direction,
        GameObject prefab)
    {
        // Only drawn shots from a bow are changed; every other projectile attack keeps its native
        // speed, spread and direction.
        if (!attack.m_bowDraw || !ArrowVelocity.IsBow(Weapon(attack)))
        {
            return;
        }

        speed = ArrowVelocity.Scale(speed);
        // Spread comes from how far the bow was drawn (the attack's draw percentage) and from the
        // loaded ammo.
        spread = BowAccuracy.Calculate(spread, Charge(attack), attack, Ammo(attack));
        if (Character(attack) == Player.m_localPlayer)
        {
            // Aim correction runs only for the local player, and it is given the already scaled
            // speed so it matches the velocity the arrow is actually launched with.
            direction = BowAimCorrection.Correct(Character(attack), spawn, direction, speed, prefab, true);
        }
    }

    internal static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();

        // Finds the first load of the named Attack field and returns the local that the very next
        // instruction stores it into; any other layout throws.
        int LocalAfter(string field)
        {
            int k = code.FindIndex(c => c.LoadsField(AccessTools.Field(typeof(Attack), field)));
            if (k < 0 || !code[k + 1].IsStloc())
            {
                throw new InvalidOperationException(
                    "BetterTweaks.Combat: unsupported Attack local: " + field);
            }

            return Slot(code[k + 1]);
        }

        int velocity = LocalAfter("m_projectileVel");
        int spread = LocalAfter("m_projectileAccuracy");
        int prefab = LocalAfter("m_attackProjectile");

        int callIndex = code.FindIndex(c => c.Calls(
            AccessTools.Method(typeof(Attack), "GetProjectileSpawnPoint")));
        // The two instructions before the call must be address loads of the spawn and direction
        // locals that the call writes; requiring callIndex of at least 3 guarantees both exist.
        if (callIndex < 3 || (code[callIndex - 2].opcode != OpCodes.Ldloca_S &&
            code[callIndex - 2].opcode != OpCodes.Ldloca))
        {
            throw new InvalidOperationException(
                "BetterTweaks.Combat: unsupported projectile spawn method layout.");
        }

        int spawn = Slot(code[callIndex - 2]);
        int direction = Slot(code[callIndex - 1]);

        // Inserted right after the spawn-point call, so spawn and direction already hold its
        // results; velocity, spread and direction go by address so Adjust overwrites them, while
        // spawn and prefab go by value.
        code.InsertRange(callIndex + 1, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldloca, velocity),
            new CodeInstruction(OpCodes.Ldloca, spread),
            new CodeInstruction(OpCodes.Ldloc, spawn),
            new CodeInstruction(OpCodes.Ldloca, direction),
            new CodeInstruction(OpCodes.Ldloc, prefab),
            new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(BowAttackPatches), nameof(Adjust))),
        });
        return code;
    }

    /// <summary>
    /// Resolves a local index from a LocalBuilder operand, from a numeric operand, or from the
    /// operandless stloc.0 to stloc.3 forms.
    /// </summary>
    private static int Slot(CodeInstruction instruction)
    {
        if (instruction.operand is LocalBuilder builder)
        {
            return builder.LocalIndex;
        }

        if (instruction.operand is not null)
        {
            return Convert.ToInt32(instruction.operand);
        }

        if (instruction.opcode == OpCodes.Stloc_0) return 0;
        if (instruction.opcode == OpCodes.Stloc_1) return 1;
        if (instruction.opcode == OpCodes.Stloc_2) return 2;
        if (instruction.opcode == OpCodes.Stloc_3) return 3;
        throw new InvalidOperationException(
            "BetterTweaks.Combat: unrecognized local instruction.");
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackDrawPercentage))]
internal static class BowDrawPatch
{
    internal static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        int replacements = 0;

        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(AccessTools.Method(typeof(Mathf), nameof(Mathf.Lerp))))
            {
                // The Humanoid is pushed after Lerp's three arguments, so Duration receives those
                // three values plus the Humanoid; moving the labels keeps jumps to the old call
                // running this extra load.
                yield return new CodeInstruction(OpCodes.Ldarg_0)
                    .MoveLabelsFrom(instruction);
                instruction.operand = AccessTools.Method(typeof(BowDrawTime),
                    nameof(BowDrawTime.Duration));
                replacements++;
            }

            yield return instruction;
        }

        // Runs only after the whole method has been enumerated; any count other than one means the
        // draw formula has a different shape, and patching aborts.
        if (replacements != 1)
        {
            throw new InvalidOperationException(
                "BetterTweaks.Combat: draw formula changed; expected one Lerp.");
        }
    }
}
