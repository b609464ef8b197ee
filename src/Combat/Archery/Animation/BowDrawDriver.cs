/*
 * Drives a procedural bow-draw pose on a humanoid's rendered skeleton: 13 spine, arm and head
 * bones are blended toward poses sampled from embedded tables by aim pitch and draw charge, with
 * breathing, locomotion lean, hip stance turns, an additive leg turn clip and hand sway layered
 * on, and the torso and arms rotated so the bow points along the aim. Bind resolves bones and
 * loads the shared tables, ApplyPose writes the pose at most once per frame (from
 * BeforeClothSimulation or LateUpdate), and Update calls Restore to put back the animator's values
 * wherever a bone still holds exactly what was written. The owning client publishes draw state as
 * an encoded ZDO string, and remote copies read it back, or fall back to native ZDO values, so
 * every client sees the same draw. A visual-only copy of the ammo's projectile prefab is built and
 * placed on the string as a nocked arrow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
namespace BetterTweaks.Combat.Archery.Animation;
/// <summary>
/// A high execution order runs this LateUpdate after scripts with lower order, so the pose is
/// written over their changes.
/// </summary>
[DefaultExecutionOrder(900)]
internal sealed class BowDrawDriver : MonoBehaviour
{
    /// <summary>
    /// True only while a pose from the current write cycle is in place and the blend weight is
    /// above zero; Restore clears wrotePose.
    /// </summary>
    internal bool OwnsShoulderPose { get { return this.wrotePose && this.poseWeight > 0f; } }
    /// <summary>
    /// Registry of enabled drivers so the static BeforeClothSimulation can pose all of them;
    /// entries are added in OnEnable and removed in OnDisable and OnDestroy.
    /// </summary>
    private static readonly HashSet<BowDrawDriver> ActiveDrivers = new HashSet<BowDrawDriver>();
    /// <summary>
    /// lastPoseFrame stops ApplyPose from running twice in one frame. IsRemote is true only for a
    /// valid net view owned elsewhere, so a missing or invalid view is treated as local.
    /// </summary>
    private int lastPoseFrame = -1; private bool IsRemote { get { return netView && netView.IsValid() && !netView.IsOwner(); } }
    internal bool Drawing { get; private set; }
    /// <summary>
    /// Nock point: a fixed offset in the hand bone's local axes, rotated and added to the hand
    /// position. Bind sets hand to the rendered RightHand bone.
    /// </summary>
    internal Vector3 NockWorld { get { return hand.position + hand.rotation * new Vector3(-0.0166914f, 0.133146f, 0.0339927f); } }
    /// <summary>
    /// ZDO key on the character that holds the encoded BowNetworkState string written by Publish
    /// and read by ReadRemote and Bind.
    /// </summary>
    internal const string NetworkKey = "bettertweaks_bowdraw_state_v1";
    /// <summary>
    /// Keys written on the spawned projectile's ZDO, holding the shooter's ZDOID and the draw cycle
    /// that fired it.
    /// </summary>
    internal const string ShooterKey = "bettertweaks_bowdraw_shooter", ShotKey = "bettertweaks_bowdraw_cycle";
    private Humanoid owner;
    private Animator animator;
    private CharacterAnimEvent characterAnimEvent;
    private VisEquipment visualEquipment;
    private Transform hand;
    private GameObject equipped;
    /// <summary>
    /// Animator parameter hash for the draw bool; 0 disables the animator check in ApplyPose and
    /// the ZDO fallback in ReadRemote.
    /// </summary>
    private int drawState;
    /// <summary>
    /// pending (set by PendingShot) keeps Drawing true after the draw input ends until the
    /// projectile appears or pendingUntil passes; fired blocks Drawing until the next rising edge
    /// of the draw input; lastDrawFlag holds the previous frame's input for that edge test.
    /// </summary>
    private bool pending, fired, lastDrawFlag;
    private float charge, pendingUntil;
    /// <summary>
    /// bones is indexed in the same order as Names.
    /// </summary>
    private Transform[] bones;
    /// <summary>
    /// before holds the values captured just before writing and applied holds what was written;
    /// Restore reverts a bone only if it still equals applied.
    /// </summary>
    private Quaternion[] before, applied;
    /// <summary>
    /// Shared by all drivers and loaded once: aimPoses has 5 pitch rows, drawPoses and
    /// levelDrawPoses have 11 charge rows, each with one column per entry of Names.
    /// </summary>
    private static Quaternion[,] aimPoses, drawPoses, levelDrawPoses;
    private bool wrotePose;
    private GameObject arrow;
    private GameObject arrowPrefab;
    /// <summary>
    /// Local-space point at the rear-most z of the arrow's mesh bounds; UpdateArrow places this
    /// point on the nock.
    /// </summary>
    private Vector3 arrowBack;
    private const float ArrowWorldLift = 0.065f;
    private BowStringVisual primaryString;
    private ZNetView netView;
    /// <summary>
    /// cycle counts draw starts and never goes below a published cycle at bind; shotCycle is the
    /// cycle that last fired; suppressedCycle is the highest shot cycle reported to a remote copy
    /// and is passed to ShouldDraw.
    /// </summary>
    private int bowHash, remoteAmmo, cycle = 0, shotCycle = -1, suppressedCycle = -1;
    /// <summary>
    /// nextNetworkSend throttles non-immediate publishes to one every 0.05 s of unscaled time.
    /// </summary>
    private float aimPitch, aimYaw, nextNetworkSend;
    /// <summary>
    /// Accumulated AlignBow corrections. They are reset every drawing frame and then rebuilt, and
    /// during the blend-out after release they are replayed scaled by poseWeight so the torso and
    /// arms don't snap.
    /// </summary>
    private Quaternion lastAimCorrection = Quaternion.identity, lastArmCorrection = Quaternion.identity;
    private Quaternion movementRotation = Quaternion.identity;
    private float poseWeight, poseBlendProgress;
    private Vector3 beforeSpinePosition, appliedSpinePosition;
    private float breathPhase, breathWeight;
    private Vector3 movementPosition;
    private float movingWeight;
    /// <summary>
    /// stanceYaw is the hip facing that lags behind aimYaw; stanceOffsetTime times how long the aim
    /// has been off; stanceTurnAnim runs 0 to 1 over a turn bump; lastHipYaw is the yaw last added
    /// to the hips, reused by LateUpdate.
    /// </summary>
    private Transform hips; private float stanceYaw, stanceOffsetTime, stanceYawVelocity, stanceTurnAnim, stanceTurnDirection, lastHipYaw;
    private bool stanceTurning, wroteTurnOverlay, turnClipActive, turnCueArmed;
    private float turnClipTime;
    /// <summary>
    /// Leg slots in the order left upper leg, lower leg, foot, then the same on the right.
    /// BindTurnBone and LoadTurnDeltas use the same order.
    /// </summary>
    private readonly Transform[] turnBones = new Transform[6];
    /// <summary>
    /// 14 frames by 6 legs, each stored relative to frame 0 of the clip.
    /// </summary>
    private static Quaternion[,] turnDeltas;
    private readonly Quaternion[] turnBefore = new Quaternion[6], turnApplied = new Quaternion[6];
    private Quaternion beforeHips, appliedHips;
    private bool wroteHips;
    private float handSwayPhase; private bool wroteHandSway;
    private readonly Vector3[] beforeArmPosition = new Vector3[2], appliedArmPosition = new Vector3[2];
    private bool headFollowCaptured; private Quaternion headRelativeToAim = Quaternion.identity;
    private string lastNetworkValue;
    private void OnEnable() => ActiveDrivers.Add(this);
    /// <summary>
    /// Poses every enabled driver. A later LateUpdate call in the same frame is skipped by the
    /// lastPoseFrame guard, so the pose isn't stacked twice.
    /// </summary>
    internal static void BeforeClothSimulation()
    {
        foreach (var driver in ActiveDrivers)
            if (driver && driver.isActiveAndEnabled) driver.ApplyPose();
    }

    /// <summary>
    /// The first string visual to register becomes primary; Bind resets it to null.
    /// </summary>
    internal void RegisterString(BowStringVisual source) { if (!primaryString) primaryString = source; }

    /// <summary>
    /// Rebinds to a character and bow. It first clears the arrow and restores any written pose so
    /// no bone keeps a value from the previous binding, resets draw, blend, stance and turn state,
    /// then resolves bones. If any of the 13 pose bones is missing it disables itself and returns;
    /// otherwise it enables itself and loads the shared tables on first use.
    /// </summary>
    internal void Bind(Humanoid human, Animator anim, SkinnedMeshRenderer body, Transform rightHand, GameObject instance, int state, int itemHash)
    {
        this.ClearArrow();
        this.Restore();
        this.owner = human;
        this.animator = anim;
        this.hand = rightHand;
        this.equipped = instance;
        characterAnimEvent = anim.GetComponent<CharacterAnimEvent>();
        visualEquipment = human.GetComponentInChildren<VisEquipment>();
        this.drawState = state;
        this.pending = this.fired = this.lastDrawFlag = false;
        this.Drawing = false;
        primaryString = null;
        netView = human.GetComponent<ZNetView>();
        bowHash = itemHash;
        remoteAmmo = 0;
        // The stance starts at the character's facing, so no turn is triggered at once.
        aimYaw = human.transform.eulerAngles.y;
        poseWeight = poseBlendProgress = 0f;
        breathWeight = 0f;
        stanceYaw = aimYaw; stanceOffsetTime = 0f; stanceYawVelocity = 0f; stanceTurning = false; stanceTurnAnim = 1f; stanceTurnDirection = 0f; turnClipActive = false; turnClipTime = 0f; wroteTurnOverlay = false; turnCueArmed = true; headFollowCaptured = false; headRelativeToAim = Quaternion.identity; hips = animator ? animator.GetBoneTransform(HumanBodyBones.Hips) : null;
        // The order must match the slot order used by BindTurnBone and the names in
        // LoadTurnDeltas.
        HumanBodyBones[] turnBoneNames = { HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot };
        for (int i = 0; i < turnBones.Length; i++)
            turnBones[i] = animator ? animator.GetBoneTransform(turnBoneNames[i]) : null;
        // Fallbacks for hips: the first case-insensitive "Hips" among the skinned bones, then
        // among all descendants of the animator, including inactive ones.
        if (!hips && body)
            foreach (Transform transform in body.bones)
                if (transform && string.Equals(transform.name, "Hips", StringComparison.OrdinalIgnoreCase)) { hips = transform; break; }
        if (!hips && animator)
            foreach (Transform transform in animator.GetComponentsInChildren<Transform>(true))
                if (transform && string.Equals(transform.name, "Hips", StringComparison.OrdinalIgnoreCase)) { hips = transform; break; }
        // BindTurnBone fills only empty slots, so the animator's humanoid mapping wins, then
        // skinned-mesh bones, then the rest of the hierarchy.
        if (body) foreach (Transform transform in body.bones) if (transform) BindTurnBone(transform);
        if (animator) foreach (Transform transform in animator.GetComponentsInChildren<Transform>(true)) if (transform) BindTurnBone(transform);
        movementRotation = Quaternion.identity;
        movementPosition = Vector3.zero;
        movingWeight = 0f;
        // Seeds the breathing phase from the instance ID so different characters start breathing
        // at different points; Repeat keeps it in [0, 1).
        breathPhase = Mathf.Repeat(human.GetInstanceID() * 0.618034f, 1f);
        // Continues from a published cycle after a rebind. Math.Max keeps cycle from going
        // backwards, so earlier shot cycles stay distinguishable.
        if (netView && netView.IsValid() && BowNetworkState.TryDecode(netView.GetZDO().GetString(NetworkKey, ""), out BowNetworkState published))
        {
            cycle = Math.Max(cycle, published.Cycle);
            shotCycle = published.ShotCycle;
        }
        // Exact name matches on the rendered body's bones come first; the animator's humanoid
        // mapping fills any remaining gaps.
        bones = new Transform[Names.Length];
        before = new Quaternion[Names.Length];
        applied = new Quaternion[Names.Length];
        foreach (Transform transform in body ? body.bones : Array.Empty<Transform>())
            if (transform) { int index = Array.IndexOf(Names, transform.name); if (index >= 0) bones[index] = transform; }
        if (animator)
        {
            // Listed in the same order as Names so that index i in both arrays names the same
            // bone.
            HumanBodyBones[] humanNames =
            {
                HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest,
                HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
                HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
                HumanBodyBones.Neck, HumanBodyBones.Head
            };
            for (int i = 0; i < bones.Length; i++)
                if (!bones[i]) bones[i] = animator.GetBoneTransform(humanNames[i]);
        }
        int matched = 0;
        foreach (Transform transform in bones) if (transform) matched++;
        // All 13 bones are required because ApplyPose indexes them directly without null checks.
        if (matched < Names.Length)
        {
            this.enabled = false;
            BowAimAnimation.Log.LogError("Bow animation binding failed: " + matched + "/" + Names.Length + " rendered body bones found.");
            return;
        }
        // Later code uses the RightHand bone from the rendered body instead of the rightHand
        // argument.
        hand = bones[10];
        this.enabled = true;
        BowAimAnimation.Log.LogInfo("Bow animation bound to " + matched + " rendered body bones; nock hand=" + hand.name + "; additive turn legs=" + CountTurnBones() + "/6; bow=" + instance.name);
        // The static tables are assigned only after their checks pass, so a load that throws
        // leaves them null and the load is tried again on the next use.
        if (aimPoses == null)
            LoadPoses();
        if (turnDeltas == null)
            LoadTurnDeltas();
    }


    /// <summary>
    /// Matches one transform by case-insensitive name to at most one leg slot; an already filled
    /// slot is never replaced.
    /// </summary>
    private void BindTurnBone(Transform transform)
    {
        if (!transform) return;
        string name = transform.name;
        if (!turnBones[0] && string.Equals(name, "LeftUpLeg", StringComparison.OrdinalIgnoreCase)) turnBones[0] = transform;
        else if (!turnBones[1] && string.Equals(name, "LeftLeg", StringComparison.OrdinalIgnoreCase)) turnBones[1] = transform;
        else if (!turnBones[2] && string.Equals(name, "LeftFoot", StringComparison.OrdinalIgnoreCase)) turnBones[2] = transform;
        else if (!turnBones[3] && string.Equals(name, "RightUpLeg", StringComparison.OrdinalIgnoreCase)) turnBones[3] = transform;
        else if (!turnBones[4] && string.Equals(name, "RightLeg", StringComparison.OrdinalIgnoreCase)) turnBones[4] = transform;
        else if (!turnBones[5] && string.Equals(name, "RightFoot", StringComparison.OrdinalIgnoreCase)) turnBones[5] = transform;
    }

    private int CountTurnBones() { int n = 0; foreach (var t in turnBones) if (t) n++; return n; }
    /// <summary>
    /// Reads lines of 7 space-separated tokens (kind, index, bone name, x, y, z, w). "A" rows fill
    /// pitch row index/10 and "D" rows fill charge row index/3, so an index of 30 lands in row 10.
    /// The second file contributes only "D" rows. Row totals must equal 5×13, 11×13 and 11×13
    /// exactly, or the load throws.
    /// </summary>
    private static void LoadPoses()
    {
        Quaternion[,] pitch = new Quaternion[5, Names.Length];
        Quaternion[,] draw = new Quaternion[11, Names.Length];
        Quaternion[,] level = new Quaternion[11, Names.Length];
        int pitchRows = 0, drawRows = 0, levelRows = 0;
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BowDraw.drawposes.txt"))
        using (StreamReader reader = new StreamReader(stream))
        {
            for (string line; (line = reader.ReadLine()) != null;)
            {
                string[] values = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (values.Length != 7) continue;
                int index = int.Parse(values[1], CultureInfo.InvariantCulture), bone = Array.IndexOf(Names, values[2]);
                Quaternion rotation = new Quaternion(F(values[3]), F(values[4]), F(values[5]), F(values[6])).normalized;
                if (values[0] == "A") { pitch[index / 10, bone] = rotation; pitchRows++; }
                else if (values[0] == "D") { draw[index / 3, bone] = rotation; drawRows++; }
            }
        }
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BowDraw.leveldrawposes.txt"))
        using (StreamReader reader = new StreamReader(stream))
        {
            for (string line; (line = reader.ReadLine()) != null;)
            {
                string[] values = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (values.Length != 7 || values[0] != "D") continue;
                int index = int.Parse(values[1], CultureInfo.InvariantCulture), bone = Array.IndexOf(Names, values[2]);
                level[index / 3, bone] = new Quaternion(F(values[3]), F(values[4]), F(values[5]), F(values[6])).normalized;
                levelRows++;
            }
        }
        if (pitchRows != 5 * Names.Length || drawRows != 11 * Names.Length || levelRows != 11 * Names.Length)
            throw new InvalidDataException("Incomplete aim/draw layers");
        aimPoses = pitch; drawPoses = draw; levelDrawPoses = level;
    }

    private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Reads lines of frame, leg name and quaternion components, skipping frames outside 0..13 and
    /// unknown names. Every frame and leg pair must be present or the load throws. Each frame is
    /// then stored relative to frame 0, so frame 0 is the identity and the clip only adds motion on
    /// top of the animated legs.
    /// </summary>
    private static void LoadTurnDeltas()
    {
        Quaternion[,] source = new Quaternion[14, 6];
        bool[,] found = new bool[14, 6];
        string[] names = { "LeftUpLeg", "LeftLeg", "LeftFoot", "RightUpLeg", "RightLeg", "RightFoot" };
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BowDraw.turnposes.txt"))
        using (StreamReader reader = new StreamReader(stream))
            for (string line; (line = reader.ReadLine()) != null;)
            {
                string[] v = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (v.Length < 6) continue;
                int frame = int.Parse(v[0], CultureInfo.InvariantCulture), bone = Array.IndexOf(names, v[1]);
                if (frame < 0 || frame >= 14 || bone < 0) continue;
                source[frame, bone] = new Quaternion(F(v[2]), F(v[3]), F(v[4]), F(v[5])).normalized;
                found[frame, bone] = true;
            }
        for (int f = 0; f < 14; f++) for (int b = 0; b < 6; b++) if (!found[f, b]) throw new InvalidDataException("Incomplete additive turn clip");
        turnDeltas = new Quaternion[14, 6];
        for (int f = 0; f < 14; f++) for (int b = 0; b < 6; b++) turnDeltas[f, b] = source[f, b] * Quaternion.Inverse(source[0, b]);
    }
    /// <summary>
    /// Interpolates the tables. Charge 0..1 maps to 0..10 across 11 draw rows, and pitch −90..90
    /// maps to 0..4 across 5 aim rows of 45° each. At pitch 20 and charge 0.55, pitch is row 2 at t
    /// .444 and draw is row 5 at t .5. The level draw set gets weight 1 − |2.444 − 2| = .556,
    /// falling to 0 at ±45°. The fully drawn pose is divided out, so at charge 1 the result is
    /// exactly the aim pose.
    /// </summary>
    internal static Quaternion Sample(int bone, float pitch, float charge)
    {
        // Lazy load for callers that sample before any Bind.
        if (aimPoses == null) LoadPoses();
        float drawCoordinate = Mathf.Clamp01(charge) * 10f;
        // The Min keeps the upper row in range: charge 1 gives row 9 with t 1, and pitch 90 gives
        // row 3 with t 1.
        int drawLow = Mathf.Min((int)drawCoordinate, 9);
        float pitchCoordinate = (Mathf.Clamp(pitch, -90f, 90f) + 90f) / 45f;
        int pitchLow = Mathf.Min((int)pitchCoordinate, 3);
        Quaternion aim = Quaternion.Slerp(aimPoses[pitchLow, bone], aimPoses[pitchLow + 1, bone], pitchCoordinate - pitchLow);
        Quaternion requested = Quaternion.Slerp(drawPoses[drawLow, bone], drawPoses[drawLow + 1, bone], drawCoordinate - drawLow);
        Quaternion level = Quaternion.Slerp(levelDrawPoses[drawLow, bone], levelDrawPoses[drawLow + 1, bone], drawCoordinate - drawLow);
        float levelWeight = Mathf.Clamp01(1f - Mathf.Abs(pitchCoordinate - 2f));
        Quaternion drawn = Quaternion.Slerp(requested, level, levelWeight);
        Quaternion levelZero = Quaternion.Slerp(drawPoses[10, bone], levelDrawPoses[10, bone], levelWeight);
        return aim * Quaternion.Inverse(levelZero) * drawn;
    }

    /// <summary>
    /// Keeps the draw pose alive for up to 2 seconds while the projectile is expected.
    /// </summary>
    internal void PendingShot() { pending = true; pendingUntil = Time.time + 2f; }

    /// <summary>
    /// Ends the draw and records the firing cycle. On the owner it publishes at once and, if it
    /// also owns the projectile, tags the projectile ZDO with the shooter and cycle. Remote copies
    /// stop before publishing.
    /// </summary>
    internal void ProjectileSpawned(Projectile projectile = null)
    {
        pending = false; fired = true; Drawing = false; shotCycle = cycle;
        if (arrow) arrow.SetActive(false);
        if (IsRemote) return;
        Publish(true);
        ZNetView view = projectile ? projectile.GetComponent<ZNetView>() : null;
        if (view && view.IsValid() && view.IsOwner()) { view.GetZDO().Set(ShooterKey, owner.GetZDOID()); view.GetZDO().Set(ShotKey, cycle); }
    }

    /// <summary>
    /// Negative shots are ignored and suppressedCycle only grows. The draw is hidden only if the
    /// current cycle is not newer than the shot: with cycle 5 and shot 4, a new draw has already
    /// begun and stays visible.
    /// </summary>
    internal void RemoteProjectileSpawned(int shot)
    {
        if (!IsRemote || shot < 0) return;
        suppressedCycle = Math.Max(suppressedCycle, shot);
        if (cycle <= shot) { Drawing = false; if (arrow) arrow.SetActive(false); }
    }

    /// <summary>
    /// Owner-only and throttled unless immediate. Values are stored as fixed-point integers: pitch
    /// 12.34° becomes 123, charge .5 becomes 500, and yaw is wrapped to −180..180 before scaling by
    /// 10.
    /// </summary>
    private void Publish(bool immediate = false)
    {
        if (!netView || !netView.IsValid() || !netView.IsOwner() || (!immediate && Time.unscaledTime < nextNetworkSend)) return;
        ItemDrop.ItemData ammo = owner.GetAmmoItem();
        BowNetworkState state = new BowNetworkState
        {
            Bow = bowHash,
            Ammo = ammo?.m_dropPrefab ? ammo.m_dropPrefab.name.GetStableHashCode() : 0,
            Pitch = Mathf.RoundToInt(Mathf.Clamp(aimPitch, -90f, 90f) * 10f),
            Charge = Mathf.RoundToInt(Mathf.Clamp01(charge) * 1000f),
            Flags = Drawing ? 1 : 0,
            Cycle = cycle,
            ShotCycle = shotCycle,
            Yaw = Mathf.RoundToInt(Mathf.DeltaAngle(0f, aimYaw) * 10f)
        };
        string s = state.Encode();
        // Writes only when the encoded string changed, but the throttle timer below still
        // restarts.
        if (s != lastNetworkValue) { netView.GetZDO().Set(NetworkKey, s); lastNetworkValue = s; }
        nextNetworkSend = Time.unscaledTime + 0.05f;
    }

    /// <summary>
    /// Prefers the published state if it decodes and matches this bow. Pitch and yaw are smoothed
    /// with 1 − e^(−20·dt), which is about .28 per frame at 60 fps. Otherwise it falls back to
    /// native ZDO values and shows no arrow ammo.
    /// </summary>
    private void ReadRemote()
    {
        ZDO z = netView.GetZDO();
        if (BowNetworkState.TryDecode(z.GetString(NetworkKey, ""), out BowNetworkState state) && state.Bow == bowHash)
        {
            // ShouldDraw takes suppressedCycle so a shot already reported as spawned can end the
            // draw before the owner publishes it.
            cycle = state.Cycle; Drawing = state.ShouldDraw(suppressedCycle);
            charge = state.Charge / 1000f;
            aimPitch = Mathf.Lerp(aimPitch, state.Pitch / 10f, 1 - Mathf.Exp(-20f * Time.deltaTime));
            remoteAmmo = state.Ammo;
            if (state.HasYaw) aimYaw = Mathf.LerpAngle(aimYaw, state.Yaw / 10f, 1 - Mathf.Exp(-20f * Time.deltaTime));
            else SetYaw(NativeRemoteDirection(z));
            return;
        }
        // Fallback without a matching state: Drawing and charge come from the int and float ZDO
        // entries keyed by the draw-state hash and the "drawpercent" hash plus a fixed offset.
        Drawing = drawState != 0 && z.GetInt(438569 + drawState, 0) != 0;
        charge = Mathf.Clamp01(z.GetFloat(438569 + Animator.StringToHash("drawpercent"), 0f));
        Vector3 direction = NativeRemoteDirection(z);
        aimPitch = Mathf.Asin(Mathf.Clamp(direction.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
        SetYaw(direction);
        remoteAmmo = 0;
    }
    /// <summary>
    /// A zero look target is treated as unset and gives the character's forward.
    /// </summary>
    private Vector3 NativeRemoteDirection(ZDO zdo)
    {
        Vector3 target = zdo.GetVec3(ZDOVars.s_lookTarget, Vector3.zero);
        return target != Vector3.zero ? target - owner.GetEyePoint() : owner.transform.forward;
    }
    /// <summary>
    /// Keeps the previous yaw for near-vertical directions. Atan2(x, z) puts +z at 0°, so (1, 0, 0)
    /// gives 90°.
    /// </summary>
    private void SetYaw(Vector3 direction) { if (direction.x * direction.x + direction.z * direction.z > 1e-08f) aimYaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg; }
    /// <summary>
    /// Runs before the animator, so each frame's animation starts from the values the animator
    /// left, not from the last written pose.
    /// </summary>
    private void Update() { this.Restore(); }
    /// <summary>
    /// q and −q are the same rotation, so b is flipped to q's hemisphere before the squared
    /// difference is compared with 1e-10.
    /// </summary>
    private static bool SameRotation(Quaternion a, Quaternion b)
    {
        float sign = Quaternion.Dot(a, b) < 0f ? -1f : 1f;
        float x = a.x - sign * b.x, y = a.y - sign * b.y, z = a.z - sign * b.z, w = a.w - sign * b.w;
        return x * x + y * y + z * z + w * w < 1e-10f;
    }

    /// <summary>
    /// Reverts only bones that still hold exactly what was written; if the animator or other code
    /// already replaced a value, that value is kept. The hips are compared in world space because
    /// they were written in world space. All write flags are cleared afterwards.
    /// </summary>
    private void Restore()
    {
        if (!wrotePose || bones == null) return;
        for (int i = 0; i < bones.Length; i++)
            if (bones[i] && SameRotation(bones[i].localRotation, applied[i])) bones[i].localRotation = before[i];
        if (bones[0] && (bones[0].localPosition - appliedSpinePosition).sqrMagnitude < 1e-10f) bones[0].localPosition = beforeSpinePosition;
        if (wroteHips && hips && SameRotation(hips.rotation, appliedHips)) hips.rotation = beforeHips;
        if (wroteTurnOverlay)
            for (int i = 0; i < turnBones.Length; i++)
                if (turnBones[i] && SameRotation(turnBones[i].localRotation, turnApplied[i])) turnBones[i].localRotation = turnBefore[i];
        if (wroteHandSway)
            for (int i = 0; i < 2; i++)
            {
                // Index 4 is LeftArm and index 8 is RightArm.
                Transform arm = bones[i == 0 ? 4 : 8];
                if (arm && (arm.localPosition - appliedArmPosition[i]).sqrMagnitude < 1e-10f) arm.localPosition = beforeArmPosition[i];
            }
        wroteHandSway = wroteHips = wroteTurnOverlay = wrotePose = false;
    }

    /// <summary>
    /// If the pose was already written this frame, ApplyPose returns at once. Hips changed since
    /// the write by more than 0.01° get the last yaw offset applied again on top of the new value,
    /// and the leg overlay is added last.
    /// </summary>
    private void LateUpdate()
    {
        ApplyPose();
        if (wroteHips && hips && Quaternion.Angle(hips.rotation, appliedHips) > 0.01f)
        {
            beforeHips = hips.rotation;
            hips.rotation = Quaternion.AngleAxis(lastHipYaw, Vector3.up) * beforeHips;
            appliedHips = hips.rotation;
        }
        ApplyTurnOverlayAfterAnimator();
    }

    /// <summary>
    /// Plays the 14-frame leg clip over 0.4333 s across 13 intervals, only while drawing, standing
    /// still and with a pose written. At 0.2 s raw is 6.0, so frame 6 is used with t 0. Left turns
    /// use the opposite leg's data with the x component negated. The delta is scaled by
    /// TurnAnimationStrength and pre-multiplied onto each leg's local rotation.
    /// </summary>
    private void ApplyTurnOverlayAfterAnimator()
    {
        if (!turnClipActive || !Drawing || movingWeight > .05f || !wrotePose) return;
        float raw = Mathf.Clamp01(turnClipTime / 0.43333334f) * 13f;
        int low = Mathf.Min((int)raw, 12), high = low + 1; float t = raw - low;
        bool left = stanceTurnDirection < 0f;
        for (int i = 0; i < turnBones.Length; i++)
            if (turnBones[i])
            {
                int sampleIndex = left ? (i < 3 ? i + 3 : i - 3) : i;
                Quaternion d = Quaternion.Slerp(turnDeltas[low, sampleIndex], turnDeltas[high, sampleIndex], t);
                if (left) d = new Quaternion(-d.x, d.y, d.z, d.w).normalized;
                d = Quaternion.Slerp(Quaternion.identity, d, BowAimAnimation.TurnAnimationStrength);
                turnBefore[i] = turnBones[i].localRotation;
                turnApplied[i] = d * turnBefore[i];
                turnBones[i].localRotation = turnApplied[i];
            }
        wroteTurnOverlay = true;
        turnClipTime += Time.deltaTime;
        if (turnClipTime >= .43333334f) turnClipActive = false;
    }

    /// <summary>
    /// Writes the whole pose once per frame. It advances breathing, reads state (remote from the
    /// ZDO, local from the attack draw and aim), then advances the blend. When the weight is
    /// positive it adds shoulder offsets, stance hip turns, the table pose per bone, spine root
    /// placement, locomotion lean, aim alignment or the held correction, and hand sway. If the
    /// character or bow is unusable it drops to an undrawn state and clears the arrow.
    /// </summary>
    private void ApplyPose()
    {
        // With the feature off, every call stops and restores.
        if (!BowAimAnimation.Enabled) { this.StopAnimation(); return; }
        if (lastPoseFrame == Time.frameCount) return; lastPoseFrame = Time.frameCount;
        breathPhase = Mathf.Repeat(breathPhase + Time.deltaTime / BowAimAnimation.BreathingPeriod, 1f);
        // Remote copies skip the current-weapon check because another client's equipped item is
        // not read here.
        if (owner && animator && hand && equipped && equipped.activeInHierarchy && !owner.IsDead() && (IsRemote || owner.GetCurrentWeapon()?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow))
        {
            bool wasDrawing = Drawing;
            if (this.IsRemote) { this.ReadRemote(); }
            else
            {
                bool old = Drawing;
                float percent = owner.GetAttackDrawPercentage();
                bool drawing = (drawState != 0 && animator.GetBool(drawState)) || percent > .001f;
                // A rising edge of the draw input starts a new cycle, clears fired and frees the
                // head to be captured again.
                if (drawing && !lastDrawFlag) { fired = false; ++cycle; headFollowCaptured = false; headRelativeToAim = Quaternion.identity; }
                lastDrawFlag = drawing;
                if (pending && Time.time > pendingUntil) pending = false;
                // pending keeps Drawing true through the release until the projectile arrives;
                // fired blocks it until the next draw starts.
                Drawing = !fired && (drawing || pending);
                // Charge is frozen while pending, so the release keeps the drawn shape.
                if (drawing && !pending) charge = percent;
                Vector3 direction = BowAimAnimation.Direction(owner, owner.GetAimDir(owner.transform.position));
                aimPitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(direction.normalized.y, -1f, 1f)) * Mathf.Rad2Deg, -90f, 90f);
                SetYaw(direction);
                // A change in Drawing publishes at once; otherwise the throttle applies.
                Publish(old != Drawing);
            }
            if (Drawing && !wasDrawing) { headFollowCaptured = false; headRelativeToAim = Quaternion.identity; }
            if (!Drawing && arrow)
                arrow.SetActive(false);
            if (!Drawing) headFollowCaptured = false;
            poseBlendProgress = BowPoseBlend.Advance(poseBlendProgress, Drawing, Time.deltaTime, BowAimAnimation.DrawPoseBlendTime);
            poseWeight = BowPoseBlend.Weight(poseBlendProgress);
            // Breathing fades in over 0.35 s while drawing and out over 0.12 s after.
            breathWeight = Mathf.MoveTowards(breathWeight, Drawing ? 1f : 0f, Time.deltaTime / (Drawing ? 0.35f : 0.12f));
            // Nothing is written when the weight is 0, so wrotePose stays false and Restore has
            // nothing to revert.
            if (poseWeight <= 0f) return;
                // With the CharacterAnimEvent shoulder option set, the shoulders' local x is set
                // to the offset picked by model index (1 picks m_femaleOffset, mirrored for the
                // left side).
                if (characterAnimEvent && characterAnimEvent.m_femaleHack && visualEquipment)
                {
                    float offset = visualEquipment.GetModelIndex() == 1 ? characterAnimEvent.m_femaleOffset : characterAnimEvent.m_maleOffset;
                    Transform leftShoulder = characterAnimEvent.m_leftShoulder;
                    Transform rightShoulder = characterAnimEvent.m_rightShoulder;
                    if (leftShoulder) { Vector3 p = leftShoulder.localPosition; p.x = -offset; leftShoulder.localPosition = p; }
                    if (rightShoulder) { Vector3 p = rightShoulder.localPosition; p.x = offset; rightShoulder.localPosition = p; }
                }
            float breathRadians = Mathf.Sin(breathPhase * Mathf.PI * 2f) * breathWeight;
            // At full charge the breathing is scaled to 65%.
            float breathing = breathRadians * BowAimAnimation.BreathingStrength * Mathf.Lerp(1, .65f, charge);
            beforeSpinePosition = bones[0].localPosition;
            Vector3 parentSpine = bones[0].position;
            Quaternion parentRotation = bones[0].rotation;
            Quaternion characterRotation = owner.transform.rotation;
            Quaternion aimYawRotation = Quaternion.Euler(0f, aimYaw, 0f);
            // The animator's torso tilt in character space, relative to a reference hips rotation;
            // used below as the lean the pose keeps.
            Quaternion referenceTorso = Quaternion.Inverse(characterRotation) * bones[0].parent.rotation * Quaternion.Inverse(BowAimSpace.ReferenceHips);
            // The reference spine position scaled into world space; the gap between it and the
            // animated spine is the bob the pose keeps.
            Vector3 parentBase = owner.transform.position + characterRotation * Vector3.Scale(BowAimSpace.ReferenceSpine, owner.transform.lossyScale);
            Vector3 horizontalVelocity = owner.GetVelocity(); horizontalVelocity.y = 0f;
            // Full moving weight at 0.8 m/s (0.4 m/s targets .5), approached at 5 per second.
            float targetMoving = Mathf.Clamp01(horizontalVelocity.magnitude / 0.8f);
            movingWeight = Mathf.MoveTowards(movingWeight, targetMoving, Time.deltaTime * 5f);
            // Moving or not drawing resets the stance to the body's facing and re-arms the turn
            // cue.
            if (movingWeight > .05f || !Drawing) {
                stanceYaw = owner.transform.eulerAngles.y; stanceOffsetTime = 0f; stanceYawVelocity = 0f; stanceTurning = false; stanceTurnAnim = 1f; turnClipActive = false; turnCueArmed = true;
            } else {
                float deficit = Mathf.DeltaAngle(stanceYaw, aimYaw);
                // Aim offsets of 10–55° add time; under 10° the timer resets and the cue is
                // re-armed. Above 55° the turn starts at once, so an offset of 30° held for 3 s
                // turns the stance, while 60° turns it immediately.
                if (Mathf.Abs(deficit) >= 10f && Mathf.Abs(deficit) <= 55f) stanceOffsetTime += Time.deltaTime; else if (Mathf.Abs(deficit) < 10f) { stanceOffsetTime = 0f; turnCueArmed = true; }
                if (Mathf.Abs(deficit) > 55f) stanceOffsetTime = 3f;
                if (stanceOffsetTime >= 3f) {
                    if (!stanceTurning) { stanceTurning = true; stanceTurnAnim = 0f; stanceTurnDirection = Mathf.Sign(deficit); }
                    // The leg clip plays only if all six leg bones are bound.
                    if (turnCueArmed) { stanceTurnDirection = Mathf.Sign(deficit); turnClipTime = 0f; turnClipActive = CountTurnBones() == 6; turnCueArmed = false; }
                    // The stance chases the aim with a 0.18 s smooth time capped at 720°/s, while
                    // the turn bump runs over 0.65 s. The turn ends once the stance is within 0.5°
                    // of the aim and the bump has finished.
                    stanceYaw = Mathf.SmoothDampAngle(stanceYaw, aimYaw, ref stanceYawVelocity, .18f, 720f, Time.deltaTime);
                    stanceTurnAnim = Mathf.Min(1f, stanceTurnAnim + Time.deltaTime / .65f);
                    if (Mathf.Abs(Mathf.DeltaAngle(stanceYaw, aimYaw)) < .5f && stanceTurnAnim >= 1f) stanceTurning = false;
                }
                if (hips) {
                    beforeHips = hips.rotation;
                    // The hips keep the stance yaw relative to the body's facing, plus a sine bump
                    // that peaks at 1.5° halfway through the turn.
                    float baseYaw = Mathf.DeltaAngle(owner.transform.eulerAngles.y, stanceYaw);
                    float turnOverlay = Mathf.Sin(stanceTurnAnim * Mathf.PI) * stanceTurnDirection * 1.5f; hips.rotation = Quaternion.AngleAxis(baseYaw + turnOverlay, Vector3.up) * beforeHips;
                    lastHipYaw = baseYaw + turnOverlay; appliedHips = hips.rotation; wroteHips = true;
                }
            }
            float motionAlpha = movingWeight;
            float motionStrength = Mathf.Lerp(1f, 3f, movingWeight);
            float locomotionMix = Mathf.Clamp01(0.6f) * motionStrength;
            Quaternion relativeMotion = Quaternion.RotateTowards(Quaternion.identity, referenceTorso, 45f);
            // The torso tilt is capped at 45°, scaled by the mix, then capped at 8° standing and
            // 18° moving; the offset is capped at 0.04–0.08 m. Both are smoothed at a rate of
            // 20–35 per second.
            Quaternion targetMotion = Quaternion.RotateTowards(Quaternion.identity, Quaternion.SlerpUnclamped(Quaternion.identity, relativeMotion, locomotionMix), Mathf.Lerp(8f, 18f, motionAlpha));
            Vector3 targetMotionOffset = Vector3.ClampMagnitude(Quaternion.Inverse(characterRotation) * (parentSpine - parentBase) * locomotionMix, Mathf.Lerp(0.04f, 0.08f, motionAlpha));
            float motionLerp = 1f - Mathf.Exp(-Mathf.Lerp(20f, 35f, motionAlpha) * Time.deltaTime);
            movementRotation = Quaternion.Slerp(movementRotation, targetMotion, motionLerp); movementPosition = Vector3.Lerp(movementPosition, targetMotionOffset, motionLerp);
            // Each bone is blended from its animated rotation to the sampled pose by poseWeight;
            // Spine1 and Spine2 also pitch with breathing at 10% and 6%.
            for (int i = 0; i < bones.Length; i++)
                if (bones[i])
                {
                    before[i] = bones[i].localRotation;
                    applied[i] = Quaternion.Slerp(before[i], Sample(i, aimPitch, charge), poseWeight);
                    if (i == 1 || i == 2) applied[i] *= Quaternion.AngleAxis(breathing * poseWeight * (i == 1 ? .10f : .06f), Vector3.right);
                    bones[i].localRotation = applied[i];
                }
            // Neck and head world rotations are kept so they can be put back after the spine root
            // moves while moving.
            Quaternion neckRotation = bones[11].rotation, headRotation = bones[12].rotation;
            // Corrections are cleared each drawing frame and rebuilt by AlignBow; when not drawing
            // they keep their last values for the blend-out.
            if (Drawing) { lastAimCorrection = Quaternion.identity; lastArmCorrection = Quaternion.identity; }
            Vector3 moveLocal = Quaternion.Inverse(aimYawRotation) * horizontalVelocity.normalized;
            // Peaks on diagonal movement: local (0.707, 0, 0.707) gives 2 × 0.5 = 1 times
            // movingWeight, while straight movement gives 0.
            float lateral = 2f * Mathf.Abs(moveLocal.x * moveLocal.z) * movingWeight;
            Quaternion lateralTransfer = Quaternion.Euler(2f * moveLocal.z * lateral, 2f * moveLocal.x * lateral, -3f * moveLocal.x * lateral);
            Quaternion locomotion = Quaternion.SlerpUnclamped(Quaternion.identity, movementRotation, 1f + .2f * motionAlpha) * lateralTransfer;
            Quaternion targetSpine = aimYawRotation * locomotion * Quaternion.Inverse(aimYawRotation) * BowAimSpace.RootRotation(aimYaw, Sample(0, aimPitch, charge));
            Vector3 targetSpinePosition = BowAimSpace.RootPosition(owner.transform.position, owner.transform.lossyScale, aimYaw);
            targetSpinePosition += aimYawRotation * movementPosition;
            targetSpinePosition += Quaternion.Euler(0f, aimYaw, 0f) * Vector3.Scale(new Vector3(0f, .00075f, .0003f) * breathing, owner.transform.lossyScale);
            // The animated spine is blended toward the target root in world space by poseWeight.
            // applied[0] is then read back in local space so Restore compares like with like.
            bones[0].SetPositionAndRotation(Vector3.Lerp(parentSpine, targetSpinePosition, poseWeight), Quaternion.Slerp(parentRotation, targetSpine, poseWeight));
            applied[0] = bones[0].localRotation;
            appliedSpinePosition = bones[0].localPosition;
            Quaternion locomotionDelta = aimYawRotation * movementRotation * Quaternion.Inverse(aimYawRotation);
            float legBalance = 1f;
            // Spine1 takes .75 and Spine2 .35 of the locomotion lean, both scaled by moving and
            // pose weight.
            bones[1].rotation = Quaternion.Slerp(Quaternion.identity, locomotionDelta, ((.45f + .30f * legBalance) * motionAlpha) * poseWeight) * bones[1].rotation; applied[1] = bones[1].localRotation;
            bones[2].rotation = Quaternion.Slerp(Quaternion.identity, locomotionDelta, .35f * legBalance * motionAlpha * poseWeight) * bones[2].rotation; applied[2] = bones[2].localRotation;
            // While drawing on the move, the head and neck keep their world orientation so the
            // spine lean doesn't swing them.
            if (Drawing && movingWeight > .001f) { bones[11].rotation = neckRotation; bones[12].rotation = headRotation; applied[11] = bones[11].localRotation; applied[12] = bones[12].localRotation; }
            for (int i = 0; i < 2; i++) beforeArmPosition[i] = bones[i == 0 ? 4 : 8].localPosition;
            // During the blend-out the last aim and arm corrections are replayed at the fading
            // weight.
            if (!Drawing)
            {
                bones[2].rotation = Quaternion.Slerp(Quaternion.identity, lastAimCorrection, poseWeight) * bones[2].rotation;
                applied[2] = bones[2].localRotation;
                RotateArms(Quaternion.Slerp(Quaternion.identity, lastArmCorrection, poseWeight));
            }
            // Set before AlignBow, which returns early without it.
            wrotePose = true;
            if (primaryString) AlignBow(primaryString);
            // The sway cycle speeds up from 0.65 to 1.5 per second between standing and 4 m/s.
            handSwayPhase = Mathf.Repeat(handSwayPhase + Time.deltaTime * Mathf.Lerp(.65f, 1.5f, Mathf.Clamp01(horizontalVelocity.magnitude / 4f)), 1f);
            BowHandSway.Sample(handSwayPhase, movingWeight * poseWeight, BowAimAnimation.HandSwayStrength, moveLocal.x, moveLocal.z, out float sx, out float sy, out float sz);
            sx *= 1f + .25f * lateral; sy *= 1f - .15f * lateral;
            Vector3 liveSway = aimYawRotation * Vector3.Scale(new Vector3(sx,sy,sz), owner.transform.lossyScale);
            // Both upper arms get the same world offset; their local positions are recorded so
            // Restore can undo it.
            for (int i=0;i<2;i++){ Transform arm=bones[i==0?4:8]; arm.position += liveSway; appliedArmPosition[i]=arm.localPosition; }
            wroteHandSway = true;
        }
        else { bool old = Drawing; Drawing = false; pending = false; poseWeight = poseBlendProgress = 0f; breathWeight = 0f; headFollowCaptured = false; if (owner) this.Publish(old); this.ClearArrow(); }
    }
    /// <summary>
    /// Turns the upper body and arms so the line from the nock to the grip points along the aim.
    /// With movingWeight .25, 75% of the rotation goes on Spine2 and the rest on the arms. Once the
    /// pose is at least 98% blended, the head's rotation relative to the aim is captured and kept.
    /// </summary>
    internal void AlignBow(BowStringVisual source)
    {
        if (!Drawing || !wrotePose || source.cut == null) return;
        if (!primaryString)
            primaryString = source;
        // Only the primary string aligns, so a second visual can't apply the correction twice.
        if (source != primaryString) return;
        Vector3 from = (source.transform.TransformPoint(source.cut.Grip) - NockWorld);
        if (from.sqrMagnitude < 1e-8f) return;
        Quaternion rotation = Quaternion.FromToRotation(from, BowAimSpace.Direction(aimYaw, aimPitch));
        rotation = Quaternion.Slerp(Quaternion.identity, rotation, poseWeight);
        Quaternion upperBody = Quaternion.Slerp(Quaternion.identity, rotation, 1f - movingWeight);
        bones[2].rotation = upperBody * bones[2].rotation;
        Quaternion armCorrection = rotation * Quaternion.Inverse(upperBody);
        RotateArms(armCorrection);
        // Negative pitch because a positive Euler x rotation tips the forward axis down.
        Quaternion headCorrection = Quaternion.Euler(-aimPitch, aimYaw, 0f);
        if (!headFollowCaptured && poseWeight >= .98f)
        {
            headRelativeToAim = Quaternion.Inverse(headCorrection) * bones[12].rotation;
            headFollowCaptured = true;
        }
        if (headFollowCaptured)
            bones[12].rotation = headCorrection * headRelativeToAim;
        // Accumulated so the blend-out can replay the total correction.
        lastAimCorrection = upperBody * lastAimCorrection;
        lastArmCorrection = armCorrection * lastArmCorrection;
        applied[2] = bones[2].localRotation;
        applied[12] = bones[12].localRotation;
    }

    /// <summary>
    /// Turns both upper arms rigidly about their midpoint, moving position and rotation so the arm
    /// chains follow together.
    /// </summary>
    private void RotateArms(Quaternion rotation)
    {
        Vector3 pivot = (bones[4].position + bones[8].position) * .5f;
        for (int i=4;i<=8;i+=4)
        {
            Transform arm = bones[i];
            arm.SetPositionAndRotation(pivot + rotation * (arm.position - pivot), rotation * arm.rotation);
            applied[i] = arm.localRotation;
        }
    }
    /// <summary>
    /// Local ammo comes from the owner; remote ammo is looked up in ObjectDB by the published ammo
    /// hash. The arrow is hidden when not drawing or without a projectile prefab, and rebuilt when
    /// the prefab changes. It is placed with its rear bound on the nock, facing the lifted grip,
    /// with the string's cut axis as up.
    /// </summary>
    internal void UpdateArrow(BowStringVisual source, Vector3 nock, bool drawing)
    {
        if (!primaryString)
            primaryString = source;
        if (source != primaryString) return;
        ItemDrop.ItemData ammoItem = owner.GetAmmoItem();
        if (IsRemote)
        {
            GameObject remote = remoteAmmo != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(remoteAmmo) : null;
            ammoItem = remote ? remote.GetComponent<ItemDrop>()?.m_itemData : null;
        }
        GameObject projectile = ammoItem?.m_shared.m_attack?.m_attackProjectile;
        if (!drawing || !projectile) { if (arrow) arrow.SetActive(false); return; }
        if (projectile != arrowPrefab)
        {
            this.ClearArrow();
            this.BuildArrow(projectile, source.gameObject.layer);
        }
        if (!arrow) return;
        BowStringVisual.Cut cut = source.cut;
        // Without the lift the arrow starts at the nock and sags below the
        // arrow rest, so it looks as though it is being taken out of the bow.
        Vector3 from = source.transform.TransformPoint(cut.Grip) + Vector3.up * ArrowWorldLift - nock;
        if (from.sqrMagnitude < 1e-6f) return;
        Quaternion rotation = Quaternion.LookRotation(from, source.transform.TransformDirection(cut.Axis));
        arrow.transform.SetPositionAndRotation(nock - rotation * arrowBack, rotation);
        arrow.SetActive(true);
    }

    /// <summary>
    /// The holder starts inactive, so the instantiated copy is inactive in the hierarchy and its
    /// scripts don't run before every component that isn't a transform, renderer, particle, light,
    /// flicker or LOD is destroyed. The copy takes the string's layer. Lights at zero intensity
    /// take the prefab's flicker base intensity via reflection, or 1.5. Trail particles are turned
    /// off and the rest play on activation.
    /// </summary>
    private void BuildArrow(GameObject prefab, int layer)
    {
        arrowPrefab = prefab; arrow = new GameObject("BowDraw_Nocked_" + prefab.name); arrow.SetActive(false);
        List<Vector3> bounds = new List<Vector3>();
        GameObject copy = UnityEngine.Object.Instantiate(prefab, arrow.transform, false);
        copy.transform.localPosition = Vector3.zero; copy.transform.localRotation = Quaternion.identity; copy.transform.localScale = Vector3.one;
        foreach (Component component in copy.GetComponentsInChildren<Component>(true))
            if (component && !(component is Transform) && !(component is MeshFilter) && !(component is MeshRenderer) && !(component is SkinnedMeshRenderer) && !(component is ParticleSystem) && !(component is ParticleSystemRenderer) && !(component is Light) && !(component is LightFlicker) && !(component is LODGroup))
                UnityEngine.Object.DestroyImmediate(component);
        foreach (Transform transform in copy.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = layer;
        foreach (Light light in copy.GetComponentsInChildren<Light>(true))
        {
            LightFlicker flicker = light.GetComponent<LightFlicker>();
            if (light.intensity <= 0f)
            {
                Transform original = prefab.transform.Find(copy.transform == light.transform ? "" : GetVisualPath(light.transform, copy.transform));
                LightFlicker template = original ? original.GetComponent<LightFlicker>() : null;
                FieldInfo field = typeof(LightFlicker).GetField("m_baseIntensity", BindingFlags.Instance | BindingFlags.NonPublic);
                light.intensity = template && field != null ? (float)field.GetValue(template) : 1.5f;
            }
            light.renderMode = LightRenderMode.ForcePixel;
            if (flicker) flicker.m_ttl = 0f;
        }
        foreach (ParticleSystem system in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (system.name.IndexOf("trail", StringComparison.OrdinalIgnoreCase) >= 0) system.gameObject.SetActive(false);
            else { ParticleSystem.MainModule main = system.main; main.playOnAwake = true; main.stopAction = ParticleSystemStopAction.None; }
        }
        // Each of the 8 mesh bounds corners is set by the bits of i (i=5 gives +x, −y, +z) and
        // stored in holder space.
        foreach (MeshFilter filter in copy.GetComponentsInChildren<MeshFilter>(true))
            if (filter.sharedMesh) { Bounds b = filter.sharedMesh.bounds; Matrix4x4 m = arrow.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix; for (int i=0;i<8;i++) bounds.Add(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i&1)!=0?1:-1,(i&2)!=0?1:-1,(i&4)!=0?1:-1)))); }
        copy.SetActive(true);
        // With no meshes there is nothing to show, so the arrow is dropped.
        if (bounds.Count == 0) { this.ClearArrow(); return; }
        // The lowest z among the corners is the arrow's rear: bounds spanning z −0.9..0.1 give (0,
        // 0, −0.9).
        float back = float.PositiveInfinity; foreach (Vector3 point in bounds) back = Mathf.Min(back, point.z); arrowBack = new Vector3(0f,0f,back);
    }

    /// <summary>
    /// Builds a slash path from just below root down to node, such as "Model/Light", for
    /// Transform.Find on the prefab.
    /// </summary>
    private static string GetVisualPath(Transform node, Transform root) { string path=node.name; while (node.parent && node.parent != root) { node=node.parent; path=node.name + "/" + path; } return path; }
    private static void CopyVisual(Transform src, Transform dst, Transform root, int layer, List<Vector3> bounds)
    {
        dst.gameObject.layer = layer;
        MeshFilter f = src.GetComponent<MeshFilter>(); MeshRenderer r = src.GetComponent<MeshRenderer>();
        if (f && r && f.sharedMesh)
        {
            dst.gameObject.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh; MeshRenderer nr = dst.gameObject.AddComponent<MeshRenderer>(); nr.sharedMaterials = r.sharedMaterials; nr.shadowCastingMode = r.shadowCastingMode; nr.receiveShadows = r.receiveShadows;
            Bounds b = f.sharedMesh.bounds; Matrix4x4 m = root.worldToLocalMatrix * src.localToWorldMatrix;
            for (int i=0;i<8;i++) bounds.Add(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i&1)!=0?1:-1,(i&2)!=0?1:-1,(i&4)!=0?1:-1))));
        }
        foreach (Transform child in src) { Transform n = new GameObject(child.name).transform; n.SetParent(dst,false); n.localPosition=child.localPosition; n.localRotation=child.localRotation; n.localScale=child.localScale; CopyVisual(child,n,root,layer,bounds); n.gameObject.SetActive(child.gameObject.activeSelf); }
    }
    /// <summary>
    /// Clearing arrowPrefab forces UpdateArrow to rebuild on its next call.
    /// </summary>
    private void ClearArrow() { if (arrow) UnityEngine.Object.Destroy(arrow); arrow = null; arrowPrefab = null; }
    /// <summary>
    /// Publishes only if it was drawing, then restores the written pose and removes the arrow.
    /// </summary>
    internal void StopAnimation()
    {
        bool old = Drawing; Drawing = false; poseWeight = poseBlendProgress = breathWeight = 0f; if (old && owner) Publish(true); Restore();
        if (arrow)
            ClearArrow();
    }
    /// <summary>
    /// Tells other clients the draw ended and puts back everything written before the component
    /// goes idle.
    /// </summary>
    private void OnDisable() { ActiveDrivers.Remove(this); Drawing = false; if (owner) Publish(true); Restore(); this.ClearArrow(); }
    private void OnDestroy() { ActiveDrivers.Remove(this); Restore(); this.ClearArrow(); }
    /// <summary>
    /// Exposes the bone order for callers that index pose data by bone.
    /// </summary>
    internal static string[] BoneNames => Names;
    /// <summary>
    /// The order is relied on by index: 0 is the spine root, 1–2 take breathing and lean, 4 and 8
    /// are the upper arms, 10 is the nock hand, and 11–12 are neck and head. It must also match
    /// humanNames in Bind and the bone names in the pose files.
    /// </summary>
    private static readonly string[] Names = { "Spine", "Spine1", "Spine2", "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand", "RightShoulder", "RightArm", "RightForeArm", "RightHand", "Neck", "Head" };
}
