/*
 * Holds the rules the melee features share: how a weapon maps to a weapon group, whether an attack
 * counts as melee, and per-group movement and pitch limits. It also has the math for
 * frame-rate-independent smoothing, for turning a look vector into a clamped pitch, and for how
 * much a player may turn in each attack phase.
 */
using System;
using BetterTweaks.Combat.Configuration;
using UnityEngine;

namespace BetterTweaks.Combat.Melee;

internal enum WeaponGroup
{
    None, Knife, Sword, Axe, Club, Spear, Atgeir, Unarmed, TwoHandedSword, Battleaxe
}
internal static class MeleeRules
{
    internal static WeaponGroup Classify(Skills.SkillType skill, ItemDrop.ItemData.ItemType type)
    {
        // Both right- and left-handed two-handed item types count as two-handed.
        bool twoHanded = type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        return skill switch
        {
            Skills.SkillType.Knives => WeaponGroup.Knife,
            Skills.SkillType.Swords => twoHanded ? WeaponGroup.TwoHandedSword : WeaponGroup.Sword,
            Skills.SkillType.Axes => twoHanded ? WeaponGroup.Battleaxe : WeaponGroup.Axe,
            Skills.SkillType.Clubs => WeaponGroup.Club,
            Skills.SkillType.Spears => WeaponGroup.Spear,
            Skills.SkillType.Polearms => WeaponGroup.Atgeir,
            Skills.SkillType.Unarmed => WeaponGroup.Unarmed,
            _ => WeaponGroup.None
        };
    }
    internal static WeaponGroup Group(ItemDrop.ItemData weapon) => weapon == null ? WeaponGroup.None : Classify(weapon.m_shared.m_skillType, weapon.m_shared.m_itemType);
    /// <summary>
    /// An attack counts as melee only for a weapon in a known group using a horizontal, vertical or
    /// area attack.
    /// </summary>
    internal static bool IsMelee(Attack attack) => attack != null && Group(attack.GetWeapon()) != WeaponGroup.None && (attack.m_attackType == Attack.AttackType.Horizontal || attack.m_attackType == Attack.AttackType.Vertical || attack.m_attackType == Attack.AttackType.Area);
    internal static float Movement(WeaponGroup group) => group switch
    {
        WeaponGroup.Knife => CombatConfig.KnifeMovement.Value,
        WeaponGroup.Sword => CombatConfig.SwordMovement.Value,
        WeaponGroup.Axe => CombatConfig.AxeMovement.Value,
        WeaponGroup.Club => CombatConfig.ClubMovement.Value,
        WeaponGroup.Spear => CombatConfig.SpearMovement.Value,
        WeaponGroup.Atgeir => CombatConfig.AtgeirMovement.Value,
        WeaponGroup.TwoHandedSword => CombatConfig.TwoHandedSwordMovement.Value,
        WeaponGroup.Battleaxe => CombatConfig.BattleaxeMovement.Value,
        _ => CombatConfig.UnarmedMovement.Value
    };
    /// <summary>
    /// Area attacks are held to 15° whatever the weapon; otherwise spears get 45, two-handed swords
    /// and battleaxes 25, and the rest 35.
    /// </summary>
    internal static float PitchLimit(WeaponGroup group, bool area) => area ? 15 : group switch
    {
        WeaponGroup.Spear => 45, WeaponGroup.TwoHandedSword or WeaponGroup.Battleaxe => 25, _ => 35
    };
    /// <summary>
    /// Exponential approach that does not depend on frame rate: at rate 22 and dt 1/60 it closes
    /// about 31% of the gap each frame; negative dt counts as zero.
    /// </summary>
    internal static float Smooth(float current, float target, float dt, float rate) => current + (target - current) * (1 - (float)Math.Exp(-rate * Math.Max(0, dt)));
    /// <summary>
    /// Clamps y to [-1, 1], takes its arcsine in degrees and flips the sign: y = 0.5 gives -30,
    /// which a 35 limit keeps.
    /// </summary>
    internal static float ClampPitch(float y, float limit) => (float)Math.Max(-limit, Math.Min(limit, -Math.Asin(Math.Max(-1, Math.Min(1, y))) * 180 / Math.PI));
    /// <summary>
    /// Wind-up lets the player turn at least 0.15 plus the weight, active frames cap turning at
    /// 0.06, and recovery blends from that cap toward 1; e.g. vanilla 0.2 with recovery 0.5 gives
    /// 0.06 + 0.94 × 0.5 = 0.53.
    /// </summary>
    internal static float TurnFactor(float vanilla, float weight, AttackPhase phase, float recovery) => phase switch
    {
        AttackPhase.Windup => Math.Max(vanilla, .15f + weight),
        AttackPhase.Active => Math.Min(vanilla, .06f),
        _ => Math.Min(1, Math.Min(vanilla, .06f) + (1 - Math.Min(vanilla, .06f)) * Math.Max(0, Math.Min(1, recovery)))
    };
}
