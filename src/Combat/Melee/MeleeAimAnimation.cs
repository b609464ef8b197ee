/*
 * Tilts a player's upper spine up or down to follow the aim pitch during melee attacks and shares
 * that pitch with other clients. The owning client derives a target pitch from the camera or look
 * direction, smooths it, and writes a packed pose to the network object. Other clients read that
 * pose and smooth toward it. Each LateUpdate splits the pitch across up to three spine bones, and
 * the next Update, Started or OnDisable puts back any bone the animator has not since overwritten.
 * Attack code must call Started, then Active, then EndActiveFrames or Recover, so that Phase and
 * Recovery track the swing.
 */
using BetterTweaks.Combat.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterTweaks.Combat.Melee;

[DefaultExecutionOrder(910)]
internal sealed class MeleeAimAnimation : MonoBehaviour
{
    private const string NetworkKey = "bettertweaks_melee_aim_v1";
    private Player player;
    private ZNetView view;
    private bool wrote;
    private GameObject visual;
    /// <summary>
    /// pitch is in degrees, nextSend is the earliest Time.time for a small pitch update, and
    /// recoveryStart is the animation's normalized time when recovery began.
    /// </summary>
    private float pitch, nextSend, recoveryStart;
    /// <summary>
    /// Last pose written to the network object, so unchanged values are not resent.
    /// </summary>
    private Vector3 sent;
    private Attack tracked;
    /// <summary>
    /// Set once the player is seen in an attack animation after Started, so aiming holds before the
    /// animation begins and stops when it ends.
    /// </summary>
    private bool entered;
    private readonly Transform[] spine = new Transform[3];
    /// <summary>
    /// before holds each bone's local rotation before the tilt, and applied holds it after, so
    /// Restore can tell whether the animator has rewritten the bone since.
    /// </summary>
    private readonly Quaternion[] before = new Quaternion[3];
    private readonly Quaternion[] applied = new Quaternion[3];
    internal AttackPhase Phase { get; private set; }
    internal bool ActiveFramesEnded { get; private set; }
    internal float Pitch => CombatConfig.VerticalMeleeAiming.Value ? pitch : 0f;
    /// <summary>
    /// Share of the remaining animation that has passed since recovery began: with recoveryStart
    /// 0.6 and time 0.8, (0.8 - 0.6) / 0.4 = 0.5; the 0.01 floor avoids dividing by zero when
    /// recoveryStart is 1.
    /// </summary>
    internal float Recovery => Mathf.Clamp01((AnimationTime() - recoveryStart) / Mathf.Max(.01f, 1 - recoveryStart));

    private void Awake() { player = GetComponent<Player>(); view = GetComponent<ZNetView>(); }
    /// <summary>
    /// Restores the bones first so a new attack never starts from a tilted pose, then clamps any
    /// carried-over pitch to the new weapon's limit (15 for area attacks).
    /// </summary>
    internal void Started(Attack attack)
    {
        Restore();
        tracked = attack;
        entered = false;
        Phase = AttackPhase.Windup;
        ActiveFramesEnded = false;
        float limit = MeleeRules.PitchLimit(MeleeRules.Group(attack.GetWeapon()), attack.m_attackType == Attack.AttackType.Area);
        pitch = Mathf.Clamp(pitch, -limit, limit);
    }
    internal void Active() => (Phase, ActiveFramesEnded) = (AttackPhase.Active, false);
    internal void EndActiveFrames()
    {
        // Only the first call records recoveryStart, so repeated calls do not move the recovery
        // curve.
        if (ActiveFramesEnded) return;
        ActiveFramesEnded = true;
        Phase = AttackPhase.Recovery;
        recoveryStart = Mathf.Clamp01(AnimationTime());
    }
    internal void Recover()
    {
        // Like EndActiveFrames but leaves ActiveFramesEnded false, for attacks that leave their
        // active frames without ending them.
        if (Phase == AttackPhase.Recovery) return;
        Phase = AttackPhase.Recovery;
        recoveryStart = Mathf.Clamp01(AnimationTime());
    }
    /// <summary>
    /// Finds the normalized time of the state tagged "attack" on any layer, checking the next state
    /// during a transition; returns 0 without an animator and 1 when no attack state is found,
    /// which reads as a finished swing.
    /// </summary>
    private float AnimationTime()
    {
        Animator animator = MeleeAccess.Animator.Invoke(player); if (!animator) return 0;
        int attackTag = Animator.StringToHash("attack");
        for (int layer = 0; layer < animator.layerCount; layer++)
        {
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(layer); if (state.tagHash == attackTag) return state.normalizedTime;
            if (animator.IsInTransition(layer))
            {
                AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(layer); if (next.tagHash == attackTag) return next.normalizedTime;
            }
        }
        return 1;
    }
    private void Update()
    {
        // Undoes last frame's tilt before anything reads the bones, then stops if the network view
        // is not usable.
        Restore(); if (!view || !view.IsValid()) return;
        float target; WeaponGroup group; bool aiming;
        if (view.IsOwner())
        {
            Attack current = MeleeAccess.Current.Invoke(player);
            bool animating = player.InAttack();
            if (animating) entered = true;
            // Aims only for the attack passed to Started while it is still current and melee, and
            // not while dead, staggering, dodging or blocking.
            aiming = tracked != null && current == tracked && MeleeRules.IsMelee(current) &&
                (animating || !entered) && !player.IsDead() && !player.IsStaggering() && !player.InDodge() && !player.IsBlocking();
            group = aiming ? MeleeRules.Group(current.GetWeapon()) : WeaponGroup.None;
            Vector3 look = player.GetLookDir();
            // The local player aims with the camera, so pitch follows the view and not the body's
            // look direction.
            if (player == Player.m_localPlayer && GameCamera.instance && !player.IsDead()) look = GameCamera.instance.transform.forward;
            // ClampPitch turns the look vector's y into degrees with the sign flipped, so looking
            // up gives a negative pitch.
            target = aiming && CombatConfig.VerticalMeleeAiming.Value ? MeleeRules.ClampPitch(look.y, MeleeRules.PitchLimit(group, current.m_attackType == Attack.AttackType.Area)) : 0;
            // Packed pose: x is the target pitch, y is 1 while aiming, z is the weapon group as an
            // integer.
            Vector3 pose = new(target, aiming && CombatConfig.VerticalMeleeAiming.Value ? 1 : 0, (int)group);
            // A change in aiming state or group is sent at once; a pitch change is sent only if it
            // is at least 0.5 degrees and at least 0.05 s have passed since the last send.
            if (pose.y != sent.y || pose.z != sent.z || Time.time >= nextSend && Mathf.Abs(pose.x - sent.x) >= .5f)
            {
                view.GetZDO().Set(NetworkKey, pose); sent = pose; nextSend = Time.time + .05f;
            }
        }
        else
        {
            Vector3 pose = view.GetZDO().GetVec3(NetworkKey, Vector3.zero);
            // Remote copies aim only while their own animation shows an attack, and they clamp to
            // ±45, the widest PitchLimit.
            aiming = pose.y > .5f && player.InAttack() && !player.IsDead() && !player.IsStaggering(); group = (WeaponGroup)pose.z;
            target = aiming && CombatConfig.VerticalMeleeAiming.Value ? Mathf.Clamp(pose.x, -45f, 45f) : 0;
        }
        // Eases toward the target at rate 22 while aiming and back to zero at rate 30 when not.
        pitch = MeleeRules.Smooth(pitch, target, Time.deltaTime, aiming ? 22f : 30f);
        // Snaps the last small remainder to zero, so Apply stops tilting once the player has
        // returned to upright.
        if (!aiming && Mathf.Abs(pitch) < 0.05f) pitch = 0;
        if (player.IsDead() || player.IsStaggering() || player.InDodge() || player.IsBlocking() || MeleeRules.Group(player.GetCurrentWeapon()) == WeaponGroup.None) pitch = 0;
    }
    private void Bind()
    {
        // Rebinds only when the visual object changes, which covers model swaps.
        GameObject current = player.GetVisual(); if (!current || current == visual) return;
        visual = current; Animator animator = MeleeAccess.Animator.Invoke(player);
        string[] names = { "Spine", "Spine1", "Spine2" };
        HumanBodyBones[] bones = { HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest };
        for (int i = 0; i < spine.Length; i++)
            spine[i] = animator && animator.isHuman ? animator.GetBoneTransform(bones[i]) : Utils.FindChild(current.transform, names[i]);
        int found = 0; for (int i = 0; i < spine.Length; i++) if (spine[i]) found++;
        if (found == 0) CombatRuntime.Log.LogWarning($"Melee aiming could not find spine bones on {current.name}");
        else CombatRuntime.Log.LogInfo($"Melee aiming bound to {found} upper-body bones on {current.name}.");
    }
    internal void Apply()
    {
        // wrote keeps the tilt to once per frame until Restore runs.
        if (wrote || !CombatConfig.VerticalMeleeAiming.Value || Mathf.Abs(pitch) < 0.01f) return; Bind();
        int active = 0; for (int i = 0; i < spine.Length; i++) if (spine[i]) active++;
        if (active == 0) return;
        Vector3 axis = player.transform.right;
        // Pitch is divided by the bone count; if each bone is a child of the one before, the
        // world-space steps stack so the topmost bone ends at the full pitch, e.g. 30° over 3
        // bones gives 10° per step.
        Quaternion step = Quaternion.AngleAxis(pitch / active, axis);
        for (int i = 0; i < spine.Length; i++) if (spine[i])
        {
            before[i] = spine[i].localRotation;
            // Rotating in world space about the player's right axis tilts forward and back
            // whatever the bone's local axes are.
            spine[i].rotation = step * spine[i].rotation;
            applied[i] = spine[i].localRotation;
        }
        wrote = true;
    }
    /// <summary>
    /// Runs after the animator has posed the bones this frame, so the tilt sits on top of the
    /// animated pose.
    /// </summary>
    private void LateUpdate() => Apply();
    private void OnDisable()
    {
        // Writes a zero pose so other clients see the aiming flag cleared and return to upright.
        Restore(); if (view && view.IsValid() && view.IsOwner()) view.GetZDO().Set(NetworkKey, Vector3.zero);
    }
    private void Restore()
    {
        if (!wrote) return;
        for (int i = 0; i < spine.Length; i++)
            if (spine[i] && Quaternion.Angle(spine[i].localRotation, applied[i]) < .01f) spine[i].localRotation = before[i];
        wrote = false;
    }
}
