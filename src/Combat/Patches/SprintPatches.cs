/*
 * Makes sprinting free out of combat. The transpiler reroutes CheckRun's single UseStamina call
 * and two HaveStamina calls to wrappers that skip the cost and report enough stamina when the
 * option is on, the player is the owner and nothing targets them.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using BetterTweaks.Combat.Configuration;
using HarmonyLib;

namespace BetterTweaks.Combat.Patches;

[HarmonyPatch(typeof(Player), "CheckRun")]
internal static class SprintPatches
{
    static bool FreeSprint(Player player) =>
        CombatConfig.FreeSprintOutOfCombat.Value && player.IsOwner() && !player.IsTargeted();

    static void Spend(Player player, float amount)
    {
        if (!FreeSprint(player)) player.UseStamina(amount);
    }

    static bool HaveStamina(Player player, float amount) =>
        FreeSprint(player) || player.HaveStamina(amount);

    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        var spend = 0;
        var checks = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.UseStamina))))
            {
                spend++;
                // The static wrappers take the player first, matching the stack of the instance
                // calls they replace, and labels and exception blocks move with them.
                yield return CodeInstruction.Call(typeof(SprintPatches), nameof(Spend)).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
            }
            else if (instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.HaveStamina))))
            {
                checks++;
                yield return CodeInstruction.Call(typeof(SprintPatches), nameof(HaveStamina)).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
            }
            else yield return instruction;
        }
        // The patch throws if the call counts differ, so it fails rather than changing unexpected
        // code.
        if (spend != 1 || checks != 2)
            throw new System.InvalidOperationException($"Native sprint stamina logic changed: {spend} deductions, {checks} checks");
    }
}
