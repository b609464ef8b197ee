/*
 * Tilts melee hit geometry to match the aim pitch and sharpens close-range hit detection. Tilt
 * rotates vectors about the owner's right axis by the pitch from the owner's MeleeAimAnimation,
 * and Origin and Rotate use it to place and aim the attack. The thread-static Casting attack must
 * be set while an attack checks for hits, because SphereCast and Unobstructed read it to decide
 * whether to act.
 */
using System;
using BetterTweaks.Combat.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterTweaks.Combat.Melee;

internal static class MeleeAimCorrection
{
    [ThreadStatic] internal static Attack Casting;
    internal static bool Enabled(Attack attack) => CombatConfig.VerticalMeleeAiming.Value && MeleeRules.IsMelee(attack) && MeleeAccess.Owner.Invoke(attack) is Player;
    /// <summary>
    /// Rotation about the owner's right axis by the current pitch; identity when aiming does not
    /// apply.
    /// </summary>
    internal static Quaternion Tilt(Attack attack) => !Enabled(attack) ? Quaternion.identity : Quaternion.AngleAxis(MeleeAccess.State((Player)MeleeAccess.Owner.Invoke(attack))?.Pitch ?? 0, MeleeAccess.Owner.Invoke(attack).transform.right);
    /// <summary>
    /// When aiming applies, the local attack direction is plain forward so that Tilt alone sets the
    /// vertical angle.
    /// </summary>
    internal static Vector3 LocalDirection(Vector3 vanilla, Attack attack) => Enabled(attack) ? Vector3.forward : vanilla;
    internal static Vector3 Rotate(Vector3 vanilla, Attack attack) => Tilt(attack) * vanilla;
    internal static int SphereCast(Vector3 origin, float radius, Vector3 direction, RaycastHit[] hits, float distance, int mask, QueryTriggerInteraction triggers)
    {
        int count = Physics.SphereCastNonAlloc(origin, radius, direction, hits, distance, mask, triggers);
        Attack attack = Casting; if (!CombatConfig.ImprovedCloseRange.Value || attack == null || !MeleeRules.IsMelee(attack) || MeleeAccess.Owner.Invoke(attack) is not Player owner) return count;
        Vector3 forward = Rotate(owner.transform.forward, attack);
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = hits[i];
            // Unity reports colliders that already overlap the sphere at the start as a hit with a
            // zero point and a normal opposite the cast direction; only those are given a real
            // point here.
            if (hit.point != Vector3.zero || hit.normal != -direction || !hit.collider) continue;
            // Skips overlapping colliders whose centre lies behind the tilted forward direction.
            if (Vector3.Dot(hit.collider.bounds.center - origin, forward) <= 0) continue;
            Vector3 closest = hit.collider.ClosestPoint(origin + direction.normalized * radius);
            // Keeps the new point only if it lies inside the sphere's radius of the origin and in
            // front of the player.
            if ((closest - origin).sqrMagnitude > radius * radius + 0.00001f || Vector3.Dot(closest - origin, forward) <= 0) continue;
            hit.point = closest;
            hits[i] = hit;
        }
        return count;
    }
    internal static Vector3 Origin(Attack attack)
    {
        Humanoid owner = MeleeAccess.Owner.Invoke(attack);
        // Starts from the named attack joint when there is one, and from the owner's root
        // otherwise.
        Transform bone = string.IsNullOrEmpty(attack.m_attackOriginJoint) ? owner.transform : Utils.FindChild(owner.GetVisual().transform, attack.m_attackOriginJoint);
        Vector3 relative = Rotate(Vector3.up * attack.m_attackHeight + owner.transform.right * attack.m_attackOffset, attack);
        return (bone ? bone.position : owner.transform.position) + relative;
    }
    private static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    internal static bool Unobstructed(Character target, HitData hit)
    {
        // Passes every hit unless an attack is set, either aiming or improved close range applies
        // to it, and the hit was made by that attack's owner.
        Attack attack = Casting; if (attack == null || (!Enabled(attack) && (!CombatConfig.ImprovedCloseRange.Value || !MeleeRules.IsMelee(attack) || MeleeAccess.Owner.Invoke(attack) is not Player)) || hit.GetAttacker() != MeleeAccess.Owner.Invoke(attack)) return true;
        if (!Physics.Linecast(Origin(attack), hit.m_point, out RaycastHit blocker, SolidMask, QueryTriggerInteraction.Ignore)) return true;
        // A line from the attack origin that first meets the struck collider, or another part of
        // the target, still counts as unobstructed.
        return blocker.collider == hit.m_hitCollider || Projectile.FindHitObject(blocker.collider) == target.gameObject;
    }
}
