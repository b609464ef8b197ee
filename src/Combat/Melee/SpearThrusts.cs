/*
 * Turns the spear's primary poke into a thrust and carries the state that goes with it: a timed
 * throw flag per player, a flipped grip on the held spear and a scaled animator speed. Prepare
 * rewrites the attack values, while SpearGrip and SpearAnimationSpeed are components that save the
 * original transform or speed and put it back through Restore, OnDisable or Shutdown.
 */
using System;
using System.Runtime.CompilerServices;
using BetterTweaks.Combat.Configuration;
using UnityEngine;

namespace BetterTweaks.Combat.Melee;

/// <summary>Player state for spear secondary throwing.</summary>
internal sealed class SpearThrowState
{
    private bool active, sawAttack;
    private float started;
    /// <summary>
    /// Starting a throw clears sawAttack, so a new throw waits for its own attack animation.
    /// </summary>
    internal void Start(float now) { active = true; sawAttack = false; started = now; }
    internal void Clear(){ active = sawAttack = false; }
    internal bool IsThrowing(float now, bool inAttack)
    {
        if (!active) return false; float elapsed = now - started;
        // A throw older than 5 s, or a clock that has gone backwards, ends the state.
        if (elapsed < 0 || elapsed > 5) { Clear(); return false; }
        if (inAttack) { sawAttack = true; return true; }
        // Ends once the attack animation has come and gone, or if none begins within 0.5 s.
        if (sawAttack || elapsed > .5f) { Clear(); return false; }
        return true;
    }
}

internal static class SpearThrusts
{
    /// <summary>
    /// Accepts spears whose primary attack still uses the poke or has already been switched to the
    /// sword thrust.
    /// </summary>
    internal static bool Compatible(ItemDrop.ItemData.SharedData shared) => shared!=null && shared.m_skillType==Skills.SkillType.Spears &&
        shared.m_attack != null && (shared.m_attack.m_attackAnimation=="spear_poke" || shared.m_attack.m_attackAnimation=="sword_secondary");
    internal static void Prepare(Attack attack, ItemDrop.ItemData weapon)
    {
        if (!CombatConfig.SpearThrusts.Value || !Compatible(weapon?.m_shared) || attack.m_attackAnimation != "spear_poke") return;
        // Only the poke is rewritten: it becomes the sword thrust animation with the configured
        // reach and a fixed height, angle and ray width.
        attack.m_attackAnimation = "sword_secondary"; attack.m_attackRange = CombatConfig.SpearThrustReach.Value;
        attack.m_attackHeight = 1; attack.m_attackAngle = 30; attack.m_attackRayWidth = .4f;
    }
    internal static Transform FindTarget(GameObject item)
    {
        // Looks for a child named exactly "attach", then one whose name contains it, then the
        // first mesh, and falls back to the item root.
        Transform[] bones = item.GetComponentsInChildren<Transform>(true);
        foreach (Transform bone in bones) if (string.Equals(bone.name,"attach",StringComparison.OrdinalIgnoreCase)) return bone;
        foreach (Transform bone in bones) if (bone.name.IndexOf("attach",StringComparison.OrdinalIgnoreCase)>=0) return bone;
        MeshRenderer mesh=item.GetComponentInChildren<MeshRenderer>(true); return mesh ? mesh.transform : item.transform;
    }
    internal static void Shutdown() { foreach (Player player in Player.GetAllPlayers()) { foreach (SpearGrip spear in player.GetComponentsInChildren<SpearGrip>(true)) spear.Restore(); foreach (SpearAnimationSpeed speed in player.GetComponentsInChildren<SpearAnimationSpeed>(true)) speed.Restore(); } }
    /// <summary>
    /// Keyed weakly by player, so an entry goes away when its player is collected.
    /// </summary>
    internal static readonly ConditionalWeakTable<Player, SpearThrowState> Throws = new();
}
internal sealed class SpearGrip : MonoBehaviour
{
    private Transform target; private Vector3 originalPosition; private Quaternion originalRotation; private bool fang;
    /// <summary>
    /// Must run before Apply, because it saves the pose that Apply builds on and that Restore
    /// returns to.
    /// </summary>
    internal void Initialize(bool isFang) { target = SpearThrusts.FindTarget(gameObject); originalPosition=target.localPosition; originalRotation=target.localRotation; fang=isFang; }
    internal void Apply(bool enabled)
    {
        if (!target) return; if (!enabled) { Restore(); return; }
        // Turns the grip 180° about x and 25° about y from the original, then moves it back along
        // the new forward by 0.72 for the fang variant and 0.5 otherwise.
        Quaternion rotation = originalRotation * Quaternion.Euler(180,25,0); target.localRotation=rotation;
        target.localPosition=originalPosition + rotation*Vector3.forward*(fang?-.72f:-.5f);
    }
    internal void Restore() { if (!target) return; target.localPosition=originalPosition; target.localRotation=originalRotation; }
    private void OnDisable() => Restore();
}
internal sealed class SpearAnimationSpeed : MonoBehaviour
{
    private Animator animator; private float baseline, output; private bool applied;
    internal void UpdateSpeed(Animator target,bool active)
    {
        // A speed near zero means the animator is paused, so nothing is changed or restored.
        animator=target; float current=animator.speed; if (current<=.001f) return;
        if (!active) { Restore(); return; }
        // If something else has changed the speed since the last write, that value becomes the new
        // baseline, so the multiplier is never applied twice.
        if (!applied || Mathf.Abs(current-output)>.00001f) baseline=current;
        output=baseline*CombatConfig.SpearThrustSpeed.Value; animator.speed=output; applied=true;
    }
    /// <summary>
    /// The baseline comes back only if the speed still matches what was written here.
    /// </summary>
    internal void Restore() { if (applied && animator && Mathf.Abs(animator.speed-output)<.00001f) animator.speed=baseline; applied=false; }
    private void OnDisable() => Restore();
}
