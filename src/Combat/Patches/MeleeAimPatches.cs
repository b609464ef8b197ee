/*
 * Aligns player melee attacks with the player's facing and tracks the attack phases. Awake
 * attaches the aim animation and input buffer components. StartAttack, trail and chain events
 * drive the per-player melee state through start, active frames, recovery and apply. Transpilers
 * on DoMeleeAttack and DoAreaAttack route sweep and area geometry through MeleeAimCorrection
 * helpers. Those helpers read the attack being cast from the static Casting field, which prefixes
 * set and finalizers restore around each call. Damage is skipped when the correction reports the
 * hit as obstructed, and each player's melee state is applied before every cloth update.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BetterTweaks.Combat.Melee;
using HarmonyLib;
using UnityEngine;

namespace BetterTweaks.Combat.Patches;

[HarmonyPatch]
internal static class MeleeAimPatches
{
    [HarmonyPatch(typeof(Player), "Awake")]
    [HarmonyPostfix]
    private static void Attach(Player __instance)
    {
        // Each component is added only if missing, so a player keeps a single instance of each.
        if (!__instance.GetComponent<MeleeAimAnimation>())
        {
            __instance.gameObject.AddComponent<MeleeAimAnimation>();
        }
        if (!__instance.GetComponent<CombatInputBuffer>())
        {
            __instance.gameObject.AddComponent<CombatInputBuffer>();
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    [HarmonyPostfix]
    private static void Started(Humanoid __instance, bool __result)
    {
        // Only successful starts by players count; a start refused by the Priority prefix in
        // CombatInputPatches arrives here with __result false.
        if (!__result || __instance is not Player player)
        {
            return;
        }
        if (CombatInputBuffer.Enabled(player))
        {
            player.GetComponent<CombatInputBuffer>()?.Accepted(player);
        }
        if (MeleeRules.IsMelee(MeleeAccess.Current(player)))
        {
            MeleeAccess.State(player)?.Started(MeleeAccess.Current(player));
        }
    }

    [HarmonyPatch(typeof(Attack), "GetMeleeAttackDir")]
    [HarmonyPostfix]
    private static void Aim(Attack __instance, ref Vector3 attackDir)
    {
        // Replaces the native melee direction with the owner's forward vector rotated by the
        // correction for this attack.
        if (MeleeAimCorrection.Enabled(__instance))
        {
            attackDir = MeleeAimCorrection.Rotate(MeleeAccess.Owner(__instance).transform.forward,
                __instance);
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Sweep(IEnumerable<CodeInstruction> instructions)
    {
        return Geometry(instructions, sweep: true);
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Area(IEnumerable<CodeInstruction> instructions)
    {
        return Geometry(instructions, sweep: false);
    }

    /// <summary>
    /// Sweep handles DoMeleeAttack and non-sweep handles DoAreaAttack; the counters record how many
    /// direction sources were rewritten.
    /// </summary>
    private static IEnumerable<CodeInstruction> Geometry(
        IEnumerable<CodeInstruction> instructions, bool sweep)
    {
        int local = 0, ray = 0, up = 0, forward = 0;
        foreach (var code in instructions)
        {
            if (sweep && code.Calls(AccessTools.Method(typeof(Physics), nameof(Physics.SphereCastNonAlloc),
                [typeof(Vector3), typeof(float), typeof(Vector3), typeof(RaycastHit[]),
                 typeof(float), typeof(int), typeof(QueryTriggerInteraction)])))
            {
                // SphereCast takes the same seven arguments as the overload it replaces, so the
                // stack is unchanged.
                yield return CodeInstruction.Call(typeof(MeleeAimCorrection),
                    nameof(MeleeAimCorrection.SphereCast)).MoveLabelsFrom(code);
                continue;
            }
            // The matched instruction is emitted first, so each helper receives the vector it
            // produced plus the attack in argument 0 and returns the vector to use.
            yield return code;
            string helper = null;
            if (sweep && code.Calls(AccessTools.Method(typeof(Transform),
                nameof(Transform.InverseTransformDirection), new Type[] { typeof(Vector3) })))
            {
                helper = nameof(MeleeAimCorrection.LocalDirection);
                local++;
            }
            else if (sweep && code.Calls(AccessTools.Method(typeof(Transform),
                nameof(Transform.TransformDirection), new Type[] { typeof(Vector3) })))
            {
                helper = nameof(MeleeAimCorrection.Rotate);
                ray++;
            }
            else if (code.Calls(AccessTools.PropertyGetter(typeof(Vector3), nameof(Vector3.up))))
            {
                helper = nameof(MeleeAimCorrection.Rotate);
                up++;
            }
            else if (!sweep && code.Calls(AccessTools.PropertyGetter(typeof(Transform),
                nameof(Transform.forward))))
            {
                helper = nameof(MeleeAimCorrection.Rotate);
                forward++;
            }
            if (helper != null)
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return CodeInstruction.Call(typeof(MeleeAimCorrection), helper);
            }
        }
        // Sweeps need exactly one local and one world direction conversion and at least three up
        // vectors; area attacks need at least one forward and three up vectors.
        if ((sweep && (local != 1 || ray != 1 || up < 3)) ||
            (!sweep && (forward < 1 || up < 3)))
        {
            throw new InvalidOperationException(
                $"Unexpected melee geometry IL: sweep={sweep}, local={local}, ray={ray}, up={up}, forward={forward}");
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    [HarmonyPrefix]
    private static void Begin(Attack __instance, out Attack __state)
    {
        // The previous Casting value is saved so that a cast nested inside another restores the
        // outer attack when it ends.
        __state = MeleeAimCorrection.Casting;
        MeleeAimCorrection.Casting = __instance;
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
    [HarmonyPrefix]
    private static void BeginArea(Attack __instance, out Attack __state)
    {
        Begin(__instance, out __state);
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    [HarmonyFinalizer]
    private static void End(Attack __state)
    {
        // As a finalizer it runs even when the attack throws, so Casting never stays pointing at a
        // finished attack.
        MeleeAimCorrection.Casting = __state;
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
    [HarmonyFinalizer]
    private static void EndArea(Attack __state)
    {
        End(__state);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    [HarmonyPrefix]
    private static bool Occlusion(Character __instance, HitData hit)
    {
        // Returning false skips Character.Damage, so a hit reported as obstructed deals nothing.
        return MeleeAimCorrection.Unobstructed(__instance, hit);
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.OnTrailStart))]
    [HarmonyPrefix]
    private static void Active(Attack __instance)
    {
        // Marks the player's melee state as in its active frames when the trail starts;
        // OnAttackTrigger reuses this check through Trigger.
        if (MeleeAccess.Owner(__instance) is Player player && MeleeRules.IsMelee(__instance))
        {
            MeleeAccess.State(player)?.Active();
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    [HarmonyPrefix]
    private static void Trigger(Attack __instance)
    {
        Active(__instance);
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.TrailOff))]
    [HarmonyPostfix]
    private static void Recovery(CharacterAnimEvent __instance)
    {
        if (MeleeAccess.EventOwner(__instance) is Player player)
        {
            // The end of the trail closes the active frames; the later Chain event moves the state
            // into recovery.
            MeleeAccess.State(player)?.EndActiveFrames();
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Chain))]
    [HarmonyPostfix]
    private static void Chain(CharacterAnimEvent __instance)
    {
        if (MeleeAccess.EventOwner(__instance) is Player player)
        {
            MeleeAccess.State(player)?.Recover();
        }
    }

    [HarmonyPatch(typeof(MagicaCloth2.ClothManager), "ClothUpdate")]
    [HarmonyPrefix]
    private static void Cloth()
    {
        // Runs before each cloth simulation step, applying every player's melee state first.
        foreach (var player in Player.GetAllPlayers())
        {
            MeleeAccess.State(player)?.Apply();
        }
    }
}
