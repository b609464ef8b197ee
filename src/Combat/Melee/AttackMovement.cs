/*
 * Adjusts player movement, turning and running during melee attacks, and keeps a per-player buffer
 * of queued attack and dodge inputs. The movement postfix takes a speed factor from MeleeRules
 * while a grounded, non-dodging melee attack is active, then passes it through the player's
 * CombatInputBuffer, which eases toward that target unless told to snap. The rotation postfix
 * derives turning from the attack phase held by MeleeAimAnimation, and the run prefix stops
 * running during such an attack. CombatInputBuffer edits the game's queued-input timers and press
 * flags through field references, and its Tick clears the queue on weapon changes and blocking
 * states.
 */
using BetterTweaks.Combat.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterTweaks.Combat.Melee;

[HarmonyPatch]
internal static class AttackMovement
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackSpeedFactorMovement))]
    [HarmonyPostfix]
    static void Movement(Humanoid __instance, ref float __result)
    {
        // Only players get altered factors, and other humanoids keep the game's value.
        if (__instance is not Player player) return;
        var weapon = player.GetCurrentWeapon();
        var input = player.GetComponent<CombatInputBuffer>();
        var wanted = CombatConfig.AttackMovement.Value && MeleeRules.Group(weapon) != default && player.IsOnGround() &&
            !player.IsSwimming() && !player.InDodge() && !player.IsStaggering() && !player.IsKnockedBack() &&
            !player.IsDead() && !player.IsAttached() && !player.InMinorAction();
        var active = wanted && MeleeAccess.Active(player, out _);
        // The group comes from the current attack's weapon, which can differ from the equipped
        // weapon read above.
        if (active) __result = MeleeRules.Movement(MeleeRules.Group(MeleeAccess.Current(player).GetWeapon()));
        // Easing applies only when the conditions hold but no melee attack is active, so leaving
        // an attack eases back to the game's factor. Entering an attack, or losing the conditions,
        // snaps at once.
        if (input) __result = input.MovementFactor(__result, active || !wanted);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackSpeedFactorRotation))]
    [HarmonyPostfix]
    static void Rotation(Humanoid __instance, ref float __result)
    {
        // Active succeeds only for players, which the cast below relies on.
        if (!CombatConfig.AttackDirectionalControl.Value || !__instance.IsOnGround() ||
            !MeleeAccess.Active(__instance, out var attack)) return;
        var state = MeleeAccess.State((Player)__instance);
        if (!state) return;
        // The turn factor is derived from the game's value, the weapon group's movement factor,
        // and the attack's current phase and recovery progress.
        __result = MeleeRules.TurnFactor(__result, MeleeRules.Movement(MeleeRules.Group(attack.GetWeapon())), state.Phase, state.Recovery);
    }

    [HarmonyPatch(typeof(Player), "CheckRun")]
    [HarmonyPrefix]
    static bool Run(Player __instance, ref bool __result)
    {
        // Returning true lets the original CheckRun run. Otherwise it is skipped and reports no
        // running.
        if (!CombatConfig.AttackMovement.Value || !__instance.IsOnGround() ||
            !MeleeAccess.Active(__instance, out _)) return true;
        __result = false;
        return false;
    }
}

/// <summary>
/// Per-player component that reads and writes the game's queued attack and dodge timers and press
/// and hold flags. Between fixed steps it remembers the weapon, the block edge, the last accepted
/// start and the combo window.
/// </summary>
internal sealed class CombatInputBuffer : MonoBehaviour
{
    /// <summary>
    /// This code treats a timer above zero as a buffered input, and writing zero drops that input.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Player, float> Primary = AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");
    internal static readonly AccessTools.FieldRef<Player, float> Secondary = AccessTools.FieldRefAccess<Player, float>("m_queuedSecondAttackTimer");
    internal static readonly AccessTools.FieldRef<Player, float> Dodge = AccessTools.FieldRefAccess<Player, float>("m_queuedDodgeTimer");
    static readonly AccessTools.FieldRef<Player, bool> AttackPressed = AccessTools.FieldRefAccess<Player, bool>("m_attack");
    static readonly AccessTools.FieldRef<Player, bool> SecondaryPressed = AccessTools.FieldRefAccess<Player, bool>("m_secondaryAttack");
    static readonly AccessTools.FieldRef<Player, bool> AttackHeld = AccessTools.FieldRefAccess<Player, bool>("m_attackHold");
    static readonly AccessTools.FieldRef<Player, bool> SecondaryHeld = AccessTools.FieldRefAccess<Player, bool>("m_secondaryAttackHold");
    ItemDrop.ItemData weapon;
    bool lastBlock;
    bool wasEnabled;
    /// <summary>
    /// Negative infinity means no start has been accepted yet, so the same-step check in
    /// AllowsStart cannot match at startup.
    /// </summary>
    float acceptedAt = float.NegativeInfinity;
    float movementFactor = 1f;
    float movementAt;
    Attack comboAttack;
    bool chainWindow;

    internal float MovementFactor(float target, bool snap)
    {
        var now = Time.fixedTime;
        var delta = Mathf.Max(0f, now - movementAt);
        movementAt = now;
        // With a transition of 0.2 s and a 0.02 s fixed step, each call moves at most 0.1 toward
        // the target, so going from 0.5 to 1 takes five steps.
        movementFactor = snap || !CombatConfig.SmoothMovement.Value ||
            CombatConfig.MovementTransition.Value <= 0f ? target :
            Mathf.MoveTowards(movementFactor, target, delta / CombatConfig.MovementTransition.Value);
        return movementFactor;
    }

    internal void ComboTick(Player player)
    {
        // Tick runs on every call, even with combos off. An attack is tracked only when Tick
        // reports no blocking state.
        var attack = Tick(player) && Enabled(player) && CombatConfig.ImprovedCombos.Value && player.InAttack() ?
            MeleeAccess.Current(player) : null;
        var available = attack?.CanStartChainAttack() == true;
        // The window counts as open only on the step it first becomes available, or when it is
        // available for a different attack, so the timers are extended once per window.
        var open = available && (!chainWindow || comboAttack != attack);
        comboAttack = attack;
        chainWindow = available;
        if (!open) return;
        // A buffered attack is kept for at least one more fixed step plus a small margin, and
        // longer timers are left as they are.
        if (Primary(player) > 0f) Primary(player) = Mathf.Max(Primary(player), Time.fixedDeltaTime + 0.0001f);
        if (Secondary(player) > 0f) Secondary(player) = Mathf.Max(Secondary(player), Time.fixedDeltaTime + 0.0001f);
    }

    internal static bool Enabled(Player player) => CombatConfig.CombatInputBuffer.Value &&
        MeleeRules.Group(player.GetCurrentWeapon()) != default;

    internal static float Duration(Player player)
    {
        // Example: a 0.3 s setting with a 0.02 s step gives 0.32 s. The setting is floored at
        // 0.0001.
        if (!Enabled(player)) return 0.5f;
        return Mathf.Max(0.0001f, CombatConfig.InputBufferDuration.Value) + Time.fixedDeltaTime;
    }

    internal void Clear(Player player) => Primary(player) = Secondary(player) = Dodge(player) = 0f;

    /// <summary>
    /// Drops buffered attacks and resets all press and hold flags. The dodge timer is left alone.
    /// </summary>
    internal static void SupersedeOffense(Player player)
    {
        Primary(player) = Secondary(player) = 0f;
        AttackPressed(player) = SecondaryPressed(player) = AttackHeld(player) = SecondaryHeld(player) = false;
    }

    internal bool AllowsStart(Player player, bool secondary)
    {
        // A queued secondary attack blocks a primary start. A queued primary blocks a secondary
        // start only when no secondary is queued, so the secondary wins when both are buffered.
        if (Dodge(player) > 0f || acceptedAt == Time.fixedTime) return false;
        if (!secondary && Secondary(player) > 0f) return false;
        if (secondary && Primary(player) > 0f && Secondary(player) <= 0f) return false;
        return true;
    }

    internal void Accepted(Player player)
    {
        // Stamps this step so further starts in it are refused, and empties both attack queues so
        // the consumed input is not replayed.
        acceptedAt = Time.fixedTime;
        Primary(player) = Secondary(player) = 0f;
    }

    internal bool Tick(Player player)
    {
        // Leaving the enabled state clears the queues once, and entering it or swapping weapons
        // clears stale inputs. The method returns false only while a blocking state holds, and
        // then it wipes the queues and flags on every call.
        var current = player.GetCurrentWeapon();
        if (!Enabled(player))
        {
            if (wasEnabled) Clear(player);
            weapon = current;
            wasEnabled = false;
            return true;
        }
        if (!wasEnabled || weapon != current) Clear(player);
        weapon = current;
        wasEnabled = true;
        var blocked = player.IsDead() || player.IsStaggering() || player.IsAttached() || player.IsSwimming() ||
            player.InMinorAction() || player.InPlaceMode() || player.IsEncumbered();
        if (blocked)
        {
            Clear(player);
            AttackPressed(player) = SecondaryPressed(player) = false;
            AttackHeld(player) = SecondaryHeld(player) = false;
        }
        return !blocked;
    }

    internal void Controls(Player player, ref bool attack, ref bool attackHold, ref bool secondary,
        ref bool secondaryHold, bool block, bool blockHold)
    {
        var unblocked = Tick(player);
        // A block counts as started on a block press or on the rising edge of block hold. For
        // example, when hold goes from false to true, only that step counts.
        var startedBlock = block || (blockHold && !lastBlock);
        // The edge is updated before the Enabled return, so a hold begun while buffering is off is
        // not seen as new later.
        lastBlock = blockHold;
        if (!Enabled(player)) return;
        if (startedBlock) Primary(player) = Secondary(player) = 0f;
        // Attacks are dropped while Tick reports a blocking state, on the step a block starts, or
        // while a dodge is queued.
        if (!unblocked || startedBlock || Dodge(player) > 0f) attack = attackHold = secondary = secondaryHold = false;
        else if (attack || secondary) Dodge(player) = 0f;
    }
}
