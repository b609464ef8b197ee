/*
 * Holds the smaller melee adjustments the patches call into. These cover which hits count toward
 * an attack's target count, knockback scaling, a shorter stamina regeneration delay after melee
 * swings, whether an attack still prevents blocking, and two stagger systems for non-player
 * characters. Per-character stagger state lives in ConditionalWeakTables keyed by Character, so
 * entries do not keep characters alive. RecordStagger and Decay work on buildup of the game's
 * stagger meter, while StaggerAmount uses StaggerRecoveryState to scale incoming stagger for a
 * while after a stagger ends. MeleeAccess gathers field references and the active-melee test
 * shared by the melee code.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BetterTweaks.Combat.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterTweaks.Combat.Melee;

internal static class CombatRefinements
{
    static readonly AccessTools.FieldRef<Humanoid, bool> Secondary = AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");
    static readonly AccessTools.FieldRef<Player, float> RegenTimer = AccessTools.FieldRefAccess<Player, float>("m_staminaRegenTimer");
    static readonly ConditionalWeakTable<Character, StaggerRecoveryState> Resistance = new();
    static readonly ConditionalWeakTable<Character, StaggerBuildup> Buildup = new();
    static readonly AccessTools.FieldRef<Character, float> StaggerMeter = AccessTools.FieldRefAccess<Character, float>("m_staggerDamage");

    /// <summary>
    /// A target counts as a combat target when it is a Character or reports the Character
    /// destructible type. Null does not count.
    /// </summary>
    internal static bool CombatTarget(IDestructible target) =>
        target is Character || (target != null && target.GetDestructibleType() == DestructibleType.Character);

    internal static int TargetCount(List<Attack.HitPoint> hits, Attack attack, IDestructible target)
    {
        // The raw count is kept unless the option is on and a player's melee attack, not a pickaxe
        // special, hit a combat target. Only then are hits counted, and only character hits that
        // are not building pieces. For example, a boar plus two pieces gives 1 instead of 3.
        if (!CombatConfig.CombatTargetsOnly.Value || !CombatTarget(target) || !MeleeRules.IsMelee(attack) ||
            MeleeAccess.Owner(attack) is not Player || attack.m_pickaxeSpecial) return hits.Count;
        var count = 0;
        foreach (var hit in hits)
            if (CombatTarget(hit.go.GetComponent<IDestructible>()) && !hit.go.GetComponent<Piece>()) count++;
        return count;
    }

    internal static float Push(float force, Attack attack)
    {
        // Only players' primary, non-area melee hits are scaled, with a force multiplier of at
        // most 1, a weapon force under 100 and no two-handed weapon.
        if (MeleeRules.IsMelee(attack) && MeleeAccess.Owner(attack) is Player player && !Secondary(player) &&
            attack.m_attackType != Attack.AttackType.Area && attack.m_forceMultiplier <= 1f &&
            attack.GetWeapon().m_shared.m_attackForce < 100f &&
            attack.GetWeapon().m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon &&
            attack.GetWeapon().m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            return force * CombatConfig.Knockback.Value;
        return force;
    }

    internal static void Spend(Humanoid owner, float amount, Attack attack)
    {
        // Non-player, non-owner, non-melee, zero-cost or disabled cases spend stamina as usual.
        if (owner is not Player player || !player.IsOwner() || !MeleeRules.IsMelee(attack) || amount <= 0f ||
            CombatConfig.StaminaRecovery.Value <= 0f)
        {
            owner.UseStamina(amount);
            return;
        }
        // The pending timer is read before UseStamina can change it, so the adjusted delay never
        // drops below what was already pending.
        var outstanding = RegenTimer(player);
        owner.UseStamina(amount);
        RegenTimer(player) = RecoveryDelay(outstanding, RegenTimer(player), CombatConfig.StaminaRecovery.Value);
    }

    /// <summary>
    /// Example: pending 0.2, new delay 1 and adjustment 0.5 give 0.5. With pending 0.8 the result
    /// is 0.8.
    /// </summary>
    internal static float RecoveryDelay(float outstanding, float delay, float adjustment) =>
        Mathf.Max(outstanding, Mathf.Max(0f, delay - adjustment));

    internal static bool BlocksAttack(Humanoid owner)
    {
        if (!owner.InAttack()) return false;
        // Any attack by a non-player, and any non-melee attack, always prevents blocking.
        if (owner is not Player player || !MeleeRules.IsMelee(MeleeAccess.Current(player))) return true;
        var state = MeleeAccess.State(player);
        // A melee attack stops preventing blocks only after its active frames end, when it is in
        // recovery, when recovery has reached the threshold and when the threshold is below 1. For
        // example, with a threshold of 0.6, blocking is allowed from a recovery of 0.6. A missing
        // animation state keeps blocking prevented.
        return !state || !state.ActiveFramesEnded ||
            state.Phase != AttackPhase.Recovery || state.Recovery < CombatConfig.BlockRecovery.Value ||
            CombatConfig.BlockRecovery.Value >= 1f;
    }

    internal static float Meter(Character character) => StaggerMeter(character);

    internal static void RecordStagger(Character character, float previous)
    {
        // Meter growth over the previous value is timestamped only for owned, living, non-player
        // characters that are not already staggering.
        if (!character.IsPlayer() && character.IsOwner() && !character.IsDead() && !character.IsStaggering() && Meter(character) > previous)
            Buildup.GetOrCreateValue(character).Added(Time.time);
    }

    internal static void Decay(Character character, ref float dt)
    {
        if (character.IsPlayer()) return;
        // Buildup is forgotten on losing ownership, on death or during a stagger. Otherwise
        // StaggerBuildup rewrites this frame's decay step from its last buildup time and the
        // configured delay and duration.
        if (!character.IsOwner() || character.IsDead() || character.IsStaggering()) Buildup.Remove(character);
        else dt = Buildup.GetOrCreateValue(character).DecayStep(dt, Time.time, CombatConfig.StaggerDecayDelay.Value, CombatConfig.StaggerDecayDuration.Value);
    }

    internal static void Observe(Character character)
    {
        // Players and characters owned elsewhere keep no resistance entry.
        if (character.IsPlayer() || !character.IsOwner()) { Resistance.Remove(character); return; }
        Resistance.GetOrCreateValue(character).Observe(character.IsStaggering(), character.IsDead(), Time.time, CombatConfig.StaggerResistanceDuration.Value);
    }

    internal static float StaggerAmount(Character character, float amount)
    {
        Observe(character);
        // Observe runs first so the state reflects this call. The amount is scaled only inside the
        // window and when the duration setting is positive.
        if (!Resistance.TryGetValue(character, out var state) || !state.Resistant(Time.time) || CombatConfig.StaggerResistanceDuration.Value <= 0f) return amount;
        return amount * CombatConfig.StaggerResistance.Value;
    }
}

/// <summary>
/// Records when a living character leaves a stagger, and grants resistance for the configured
/// duration from that moment.
/// </summary>
internal sealed class StaggerRecoveryState
{
    bool staggered;
    float until;

    internal void Observe(bool active, bool dead, float now, float duration)
    { if (staggered && !active && !dead) until = now + duration; staggered = active; if (dead) until = 0f; }

    /// <summary>
    /// Example: a stagger ending at t=10 with a duration of 3 gives resistance until t=13. Death
    /// sets until to zero.
    /// </summary>
    internal bool Resistant(float now) => !staggered && now < until;
}

internal static class MeleeAccess
{
    internal static readonly AccessTools.FieldRef<Attack, Humanoid> Owner = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    internal static readonly AccessTools.FieldRef<Humanoid, Attack> Current = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    internal static readonly AccessTools.FieldRef<Character, Animator> Animator = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
    internal static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> EventOwner = AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");

    internal static MeleeAimAnimation State(Player player) => player.GetComponent<MeleeAimAnimation>();

    internal static bool Active(Humanoid humanoid, out Attack attack)
    {
        attack = Current(humanoid);
        // The attack is set from the current attack even when the result is false.
        return humanoid is Player && humanoid.InAttack() && !humanoid.IsStaggering() &&
            !humanoid.InDodge() && MeleeRules.IsMelee(attack);
    }
}
