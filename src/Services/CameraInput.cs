/*
 * Runs a detached build camera: while the local player is in place mode, a toggle key frees the
 * game camera to fly within a set distance while the character stands still. Tick handles
 * entering, leaving and movement from mouse, gamepad and keys, storing position, yaw and pitch in
 * static fields that the UpdateCamera prefix writes to the camera transform. Other Harmony patches
 * freeze the character's controls and look, lift the placement distance limit while measuring
 * reach from the camera, and can move the workbench range check to the ghost or targeted piece.
 * Sailing separately raises the camera over a controlled ship.
 */
using System;
using BepInEx.Configuration;
using BetterTweaks.Cosmetics;
using BetterTweaks.Patching;
using HarmonyLib;
using UnityEngine;
namespace BetterTweaks.Services
{
    internal static class CameraInput
    {
        private static bool active;
        /// <summary>
        /// Player the camera was entered for; Applies and CanStay reject any other player.
        /// </summary>
        private static Player owner;
        /// <summary>
        /// Free camera position in world space, moved by Tick and clamped by ClampPosition.
        /// </summary>
        private static Vector3 position;
        /// <summary>
        /// Pitch stays within -89 to 89 degrees and yaw within 0 to 360; health is the last value
        /// seen, used to notice being hit.
        /// </summary>
        private static float yaw, pitch, health;
        /// <summary>
        /// Smoothed upward offset of the sailing camera, eased toward a per-ship target each frame.
        /// </summary>
        private static float sailOffset;
        /// <summary>
        /// When set, the point HaveBuildStationInRange checks instead of its own argument.
        /// </summary>
        private static Vector3? stationPoint;
        /// <summary>
        /// Camera whose near clip plane was overridden; nearClip holds its original value for
        /// RestoreClip.
        /// </summary>
        private static Camera drivenCamera;
        private static float nearClip;
        private static bool Enabled { get => Plugin.Settings.On("BuildCamera.General", "Enabled"); }
        internal static bool Active { get => active; }
        private static bool Applies(Player player) { return active && player != null && player == owner && player == Player.m_localPlayer; }
        /// <summary>
        /// Free fly, death, teleporting, being attached, a cutscene or leaving place mode each end
        /// the camera.
        /// </summary>
        private static bool CanStay(Player player)
        { return Enabled && player != null && player == owner && GameCamera.instance != null && !GameCamera.InFreeFly() && !player.IsDead() && !player.IsTeleporting() && !player.IsAttached() && !player.InCutscene() && player.InPlaceMode(); }
        /// <summary>
        /// True on the frame the Toggle shortcut goes down while input is allowed and the local
        /// player is in place mode.
        /// </summary>
        internal static bool HasBuildToggle()
        { return Enabled && InventorySlots.InputAllowed && Player.m_localPlayer.InPlaceMode() && Plugin.Settings.Get<KeyboardShortcut>("BuildCamera.1 - Keys", "Toggle").IsDown(); }
        internal static void Install(PatchRegistry p)
        {
            p.Add(typeof(GameCamera), "GetCameraPosition", new[] { typeof(float), typeof(Vector3).MakeByRefType(), typeof(Quaternion).MakeByRefType() }, typeof(CameraInput), postfix: "Sailing");
            p.Add(typeof(GameCamera), "UpdateCamera", new[] { typeof(float) }, typeof(CameraInput), "Camera");
            p.Add(typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) }, typeof(CameraInput), "Placement", null, "RestorePlacement");
            // PieceRayTest gets the widened distance from Placement and then the camera-based
            // limit from the Reach postfix.
            p.Add(typeof(Player), "PieceRayTest", new[] { typeof(Vector3).MakeByRefType(), typeof(Vector3).MakeByRefType(), typeof(Piece).MakeByRefType(), typeof(Heightmap).MakeByRefType(), typeof(Collider).MakeByRefType(), typeof(bool) }, typeof(CameraInput), "Placement", "Reach", "RestorePlacement");
            p.Add(typeof(PlayerController), "FixedUpdate", System.Type.EmptyTypes, typeof(CameraInput), "Controls");
            p.Add(typeof(PlayerController), "LateUpdate", System.Type.EmptyTypes, typeof(CameraInput), "Look");
            p.Add(typeof(GameCamera), "UpdateListner", System.Type.EmptyTypes, typeof(CameraInput), "Listener");
            p.Add(typeof(Player), "UpdateWearNTearHover", System.Type.EmptyTypes, typeof(CameraInput), "Hover", null, "RestorePlacement");
            foreach (string method in new[] { "RemovePiece", "CopyPiece" })
                p.Add(typeof(Player), method, System.Type.EmptyTypes, typeof(CameraInput), "Removal", null, "RestorePlacement");
            p.Add(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) }, typeof(CameraInput), "BuildStation", null, "RestoreStation");
            p.Add(typeof(Player), "CheckCanRemovePiece", new[] { typeof(Piece) }, typeof(CameraInput), "RemoveStation", null, "RestoreStation");
            p.Add(typeof(CraftingStation), "HaveBuildStationInRange", new[] { typeof(string), typeof(Vector3) }, typeof(CameraInput), "Station");
            p.Add(typeof(Player), "OnDamaged", new[] { typeof(HitData) }, typeof(CameraInput), "Damaged");
        }
        /// <summary>
        /// Order matters: leave if conditions fail, handle the toggle, then check damage and clamp
        /// before reading input, so a frame with blocked input still keeps the camera within range.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (active && !CanStay(player)) Exit();
            if (HasBuildToggle())
            {
                if (active) Exit();
                else if (GameCamera.instance != null)
                {
                    // owner is set before CanStay because CanStay compares the player with it; on
                    // failure it is cleared again.
                    owner = player;
                    if (!CanStay(player)) { owner = null; return; }
                    active = true; position = GameCamera.instance.transform.position;
                    // Euler x comes back in 0 to 360; values above 180 become negative pitch, so
                    // 350 gives -10.
                    Vector3 e = GameCamera.instance.transform.eulerAngles; yaw = e.y; pitch = e.x > 180 ? e.x - 360 : e.x;
                    health = player.GetHealth();
                }
            }
            if (!active) return;
            // Any drop in health since the last frame counts as being hit.
            if (Plugin.Settings.On("BuildCamera.3 - Limits", "ExitWhenHit") && player.GetHealth() < health) { Exit(); return; }
            health = player.GetHealth();
            ClampPosition(player);
            // Look and movement stop while input is blocked or the build menu's search field has
            // focus.
            if (!InventorySlots.InputAllowed || Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused) return;
            Vector2 mouse = ZInput.GetMouseDelta() * PlayerController.m_mouseSens * Plugin.Settings.Percent("BuildCamera.2 - Movement", "MouseSensitivity");
            if (PlayerController.m_invertMouse) mouse.y = -mouse.y;
            if (ZInput.IsGamepadActive() && !ZInput.GetButton("JoyRotate"))
            {
                // The right stick turns at 110 degrees per second at full tilt, scaled by gamepad
                // sensitivity, except while JoyRotate is held.
                mouse.x += ZInput.GetJoyRightStickX() * 110 * Time.unscaledDeltaTime * PlayerController.m_gamepadSens * (PlayerController.m_invertCameraX ? -1 : 1);
                mouse.y -= ZInput.GetJoyRightStickY() * 110 * Time.unscaledDeltaTime * PlayerController.m_gamepadSens * (PlayerController.m_invertCameraY ? -1 : 1);
            }
            // Yaw wraps, so 370 becomes 10; pitch stops short of straight up or down.
            yaw = Mathf.Repeat(yaw + mouse.x, 360); pitch = Mathf.Clamp(pitch - mouse.y, -89, 89);
            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0);
            Vector3 forward = rotation * Vector3.forward;
            // HorizontalMovement drops pitch from forward, so forward and back keep the same
            // height.
            if (Plugin.Settings.On("BuildCamera.2 - Movement", "HorizontalMovement")) forward = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            Vector3 move = forward * ((ZInput.GetButton("Forward") ? 1 : 0) - (ZInput.GetButton("Backward") ? 1 : 0));
            move += rotation * Vector3.right * ((ZInput.GetButton("Right") ? 1 : 0) - (ZInput.GetButton("Left") ? 1 : 0));
            move += Vector3.up * ((ZInput.GetButton("Jump") ? 1 : 0) - (ZInput.GetButton("Crouch") ? 1 : 0));
            if (ZInput.IsGamepadActive()) { Vector2 joy = ZInput.GetJoyLeftStick(); move += forward * joy.y + rotation * Vector3.right * joy.x; }
            float speed = Plugin.Settings.Get<float>("BuildCamera.2 - Movement", "Speed") * (ZInput.GetButton("Run") ? Plugin.Settings.Percent("BuildCamera.2 - Movement", "RunMultiplier") : 1);
            // ClampMagnitude stops diagonals moving faster: forward plus right has length 1.41,
            // trimmed to 1, so speed 10 moves 10 units per second.
            position += Vector3.ClampMagnitude(move, 1) * speed * Time.unscaledDeltaTime;
            ClampPosition(player);
        }
        /// <summary>
        /// Keeps the camera within MaxDistance of the player's eye, or body without one, and
        /// optionally 0.2 above terrain found by a 200-unit downward ray cast from 100 above the
        /// camera.
        /// </summary>
        private static void ClampPosition(Player p)
        {
            Vector3 anchor = p.m_eye != null ? p.m_eye.position : p.transform.position;
            position = anchor + Vector3.ClampMagnitude(position - anchor, Plugin.Settings.Get<float>("BuildCamera.3 - Limits", "MaxDistance"));
            if (Plugin.Settings.On("BuildCamera.3 - Limits", "StayAboveGround") && Physics.Raycast(position + Vector3.up * 100, Vector3.down, out RaycastHit hit, 200, LayerMask.GetMask("terrain")))
                position.y = Mathf.Max(position.y, hit.point.y + 0.2f);
        }
        /// <summary>
        /// Returning false replaces UpdateCamera while active; if the player can no longer stay, it
        /// exits and lets the original run that frame.
        /// </summary>
        private static bool Camera(GameCamera __instance)
        {
            if (!active) return true;
            if (!CanStay(Player.m_localPlayer)) { Exit(); return true; }
            __instance.transform.SetPositionAndRotation(position, Quaternion.Euler(pitch, yaw, 0));
            Camera camera = __instance.GetComponent<Camera>();
            if (camera != null)
            {
                // The first frame on a camera saves its near clip plane; switching cameras
                // restores the previous one first.
                if (drivenCamera != camera) { RestoreClip(); drivenCamera = camera; nearClip = camera.nearClipPlane; }
                camera.nearClipPlane = __instance.m_nearClipPlaneMin;
            }
            return false;
        }
        /// <summary>
        /// Skips the controller's FixedUpdate but counts its takeInputDelay down by hand so the
        /// delay still expires, and sends empty controls with autorun off so the character stands
        /// still.
        /// </summary>
        private static bool Controls(PlayerController __instance)
        {
            Player player = __instance.GetComponent<Player>();
            if (!Applies(player)) return true;
            float delay = (float)AccessTools.Field(typeof(PlayerController), "takeInputDelay").GetValue(null);
            AccessTools.Field(typeof(PlayerController), "takeInputDelay").SetValue(null, Mathf.Max(0, delay - Time.deltaTime));
            Fields.Set(player, "m_autoRun", false);
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return false;
        }
        private static bool Look(PlayerController __instance)
        {
            Player player = __instance.GetComponent<Player>();
            if (!Applies(player)) return true;
            player.SetMouseLook(Vector2.zero);
            return false;
        }
        /// <summary>
        /// While active, pins the audio listener to the camera and skips the original listener
        /// update.
        /// </summary>
        private static bool Listener(GameCamera __instance)
        {
            if (!active) return true;
            AudioListener listener = Fields.Get<AudioListener>(__instance, "m_listner");
            if (listener != null) listener.transform.localPosition = Vector3.zero;
            return false;
        }
        /// <summary>
        /// Target raise per ship prefab is Raft 2, Karve 3, VikingShip 4, VikingShip_Ashlands 5,
        /// anything else 0; the offset eases toward it by dt times 2, so at dt 0.1 it closes a
        /// fifth of the gap per frame. It resets to zero while the build camera is active or the
        /// setting is off.
        /// </summary>
        private static void Sailing(float dt, ref Vector3 pos)
        {
            if (active || !Plugin.Settings.On("Interface", "Raise Sailing Camera")) { sailOffset = 0; return; }
            Ship ship = Player.m_localPlayer?.GetControlledShip();
            float raise = 0;
            if (ship != null)
            {
                string name = ship.gameObject.name.Replace("(Clone)", "");
                raise = name == "Raft" ? 2 : name == "Karve" ? 3 : name == "VikingShip" ? 4 : name == "VikingShip_Ashlands" ? 5 : 0;
            }
            sailOffset = Mathf.Lerp(sailOffset, raise, Mathf.Clamp01(dt * 2));
            pos.y += sailOffset;
        }
        /// <summary>
        /// Raises the distance to 1000 so the game's own limit does not block placing from a
        /// distant camera; Reach applies the configured limit instead.
        /// </summary>
        private static void Placement(Player __instance, out float __state)
        {
            __state = __instance.m_maxPlaceDistance;
            if (Applies(__instance)) __instance.m_maxPlaceDistance = 1000;
        }
        /// <summary>
        /// Restores only while the value is still 1000, the marker written by these prefixes.
        /// </summary>
        private static Exception RestorePlacement(Player __instance, float __state, Exception __exception)
        { if (__instance.m_maxPlaceDistance == 1000) __instance.m_maxPlaceDistance = __state; return __exception; }
        /// <summary>
        /// Reach is measured from the camera plus the ghost piece's extra distance: reach 8 with
        /// extra 2 rejects a hit 11 units away.
        /// </summary>
        private static void Reach(Player __instance, ref bool __result, Vector3 point)
        {
            if (!Applies(__instance) || !__result) return;
            GameObject ghost = Fields.Get<GameObject>(__instance, "m_placementGhost");
            float extra = ghost == null ? 0 : ghost.GetComponent<Piece>()?.m_extraPlacementDistance ?? 0;
            if (Vector3.Distance(position, point) > Plugin.Settings.Get<float>("BuildCamera.3 - Limits", "PlacementReach") + extra) __result = false;
        }
        /// <summary>
        /// Casts along the camera's forward, limited to PlacementReach, with the player's removal
        /// ray mask.
        /// </summary>
        private static bool RemovalReach(Player player)
        {
            return GameCamera.instance != null && Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward,
                out RaycastHit hit, Plugin.Settings.Get<float>("BuildCamera.3 - Limits", "PlacementReach"), Fields.Get<int>(player, "m_removeRayMask"))
                && hit.distance <= Plugin.Settings.Get<float>("BuildCamera.3 - Limits", "PlacementReach");
        }
        /// <summary>
        /// The state is saved before Applies so RestorePlacement always has the old value. Out of
        /// reach, the hovered piece is cleared and the original skipped; within reach it runs with
        /// the widened distance.
        /// </summary>
        private static bool Hover(Player __instance, out float __state)
        {
            __state = __instance.m_maxPlaceDistance;
            if (!Applies(__instance)) return true;
            if (!RemovalReach(__instance)) { Fields.Set(__instance, "m_hoveringPiece", null); return false; }
            __instance.m_maxPlaceDistance = 1000;
            return true;
        }
        /// <summary>
        /// Out of reach the removal or copy is skipped and reports false.
        /// </summary>
        private static bool Removal(Player __instance, ref bool __result, out float __state)
        {
            __state = __instance.m_maxPlaceDistance;
            if (!Applies(__instance)) return true;
            if (!RemovalReach(__instance)) { __result = false; return false; }
            __instance.m_maxPlaceDistance = 1000;
            return true;
        }
        /// <summary>
        /// The previous stationPoint goes to RestoreStation; only CanBuild checks are redirected to
        /// the ghost's position.
        /// </summary>
        private static void BuildStation(Player __instance, Player.RequirementMode mode, out Vector3? __state)
        {
            __state = stationPoint; stationPoint = null;
            if (!Applies(__instance) || mode != Player.RequirementMode.CanBuild || !Plugin.Settings.On("BuildCamera.3 - Limits", "WorkbenchNearPiece")) return;
            GameObject ghost = Fields.Get<GameObject>(__instance, "m_placementGhost");
            if (ghost != null) stationPoint = ghost.transform.position;
        }
        private static void RemoveStation(Player __instance, Piece piece, out Vector3? __state)
        {
            __state = stationPoint; stationPoint = null;
            if (Applies(__instance) && piece != null && Plugin.Settings.On("BuildCamera.3 - Limits", "WorkbenchNearPiece")) stationPoint = piece.transform.position;
        }
        private static void Station(ref Vector3 point) { if (stationPoint.HasValue) point = stationPoint.Value; }
        /// <summary>
        /// Puts back whatever was set before, so nested checks unwind in order.
        /// </summary>
        private static Exception RestoreStation(Vector3? __state, Exception __exception) { stationPoint = __state; return __exception; }
        private static void RestoreClip() { if (drivenCamera != null) drivenCamera.nearClipPlane = nearClip; drivenCamera = null; }
        private static void Damaged(Player __instance) { if (Applies(__instance) && Plugin.Settings.On("BuildCamera.3 - Limits", "ExitWhenHit")) Exit(); }
        /// <summary>
        /// Also clears the station redirect and restores the near clip plane.
        /// </summary>
        internal static void Exit()
        {
            RestoreClip();
            active = false;
            owner = null;
            stationPoint = null;
        }
    }
}
