/*
 * Holds the global on/off state for the bow aim animation and computes the local player's shown
 * bow aim direction. Direction takes the camera-centre ray, and at most every 0.05 seconds of
 * unscaled time asks BowAimCorrection for the launch direction. It stores the difference between
 * the two as a camera-relative rotation and eases the shown rotation toward it on every call.
 * Shutdown stops drivers, restores string visuals, clears ModSfx and drops the cache; Enabled then
 * stays false until Initialize runs again.
 */
using System;
using BepInEx.Logging;
using BetterTweaks.Combat.Archery.Animation;
using BetterTweaks.Combat.Configuration;
using UnityEngine;
using ModSfx = BetterTweaks.Combat.Archery.Animation.Audio.ModSfx;

namespace BetterTweaks.Combat.Archery;

internal static class BowAimAnimation
{
	internal static ManualLogSource Log;
	private static bool active;
	internal const float Reach = 1, BreathingStrength = 1, BreathingPeriod = 4, MovementInfluence = 0.20f;
	internal const float MovementSwayGain = 3, MovingDrawIntensity = 3, HandSwayStrength = 1, DrawPoseBlendTime = 0.30f;
	internal const float MovingSpineBend = 1, TurnAnimationStrength = 0.30f;
	internal const bool ReleaseTwang = true, TensionAudio = true, HandTracking3D = true;
	private static Humanoid cachedOwner;
	private static ItemDrop.ItemData cachedWeapon;
	private static Transform origin;
	private static float nextPreview;
	private static bool hasCorrection;

	internal static bool Enabled => active && CombatConfig.DynamicVerticalBowAiming.Value;

	internal static void Initialize(ManualLogSource log) { Log = log; active = true; }

	internal static Vector3 Direction(Humanoid owner, Vector3 fallback)
	{
		// Any other character, a disabled setting, a non-bow weapon or a missing camera gets the
		// fallback, and the cache is left untouched.
		if (owner != Player.m_localPlayer || !CombatConfig.ImprovedProjectileAlignment.Value) return fallback;
		ItemDrop.ItemData weapon = owner.GetCurrentWeapon();
		if (!ArrowVelocity.IsBow(weapon)) return fallback;
		Camera camera = Utils.GetMainCamera();
		if (!camera) return fallback;
		Vector3 aim = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0)).direction;
		Quaternion cameraRotation = camera.transform.rotation;
		Quaternion inverseCamera = Quaternion.Inverse(cameraRotation);
		// The origin joint is resolved again when the owner or weapon changes or the cached
		// transform is destroyed. An empty joint name falls back to the character root, and the
		// correction is reset so the next one snaps into place.
		if (cachedOwner != owner || cachedWeapon != weapon || !origin)
		{
			cachedOwner = owner; cachedWeapon = weapon;
			string joint = weapon.m_shared.m_attack.m_attackOriginJoint;
			origin = string.IsNullOrEmpty(joint) ? owner.transform
			    : Utils.FindChild(owner.GetVisual().transform, joint);
			nextPreview = 0; hasCorrection = false;
		}
		if (!origin) return fallback;
		// Recomputes at most 20 times per unscaled second, and also right after a reset.
		if (!hasCorrection || Time.unscaledTime >= nextPreview)
		{
			nextPreview = Time.unscaledTime + 0.05f;
			Attack attack = weapon.m_shared.m_attack;
			ItemDrop.ItemData ammo = owner.GetAmmoItem();
			GameObject prefab = attack.m_attackProjectile;
			float min = attack.m_projectileVelMin, max = attack.m_projectileVel;
			AnimationCurve curve = attack.m_drawVelocityCurve;
			// Ammo with its own projectile adds its velocities to the bow's and replaces the
			// prefab and the draw curve.
			if (ammo?.m_shared.m_attack.m_attackProjectile)
			{
				Attack projectile = ammo.m_shared.m_attack;
				prefab = projectile.m_attackProjectile;
				min += projectile.m_projectileVelMin; max += projectile.m_projectileVel;
				curve = projectile.m_drawVelocityCurve;
			}
			float speed = ArrowVelocity.Scale(Mathf.Lerp(min, max, curve.Evaluate(owner.GetAttackDrawPercentage())));
			Transform human = owner.transform;
			Vector3 spawn = origin.position + human.up * attack.m_attackHeight
			    + human.forward * attack.m_attackRange + human.right * attack.m_attackOffset;
			// Passing false skips the arc trace, so this preview leaves LastTrajectoryBlocked
			// unchanged.
			Vector3 corrected = BowAimCorrection.Correct(owner, spawn, aim, speed, prefab, false);
			// Kept in camera space so the offset turns with the camera between recomputes.
			targetCorrection = inverseCamera * Quaternion.FromToRotation(aim, corrected) * cameraRotation;
			if (!hasCorrection) visualCorrection = targetCorrection;
			hasCorrection = true;
		}
		// Easing that does not depend on frame rate: at 60 fps the factor is 1 - e^-0.417, closing
		// about 34% of the remaining gap each frame.
		visualCorrection = Quaternion.Slerp(visualCorrection, targetCorrection,
		    1 - Mathf.Exp(-25 * Time.deltaTime));
		return cameraRotation * (visualCorrection * (inverseCamera * aim));
	}

	internal static void Shutdown()
	{
		active = false;
		foreach (BowDrawDriver driver in UnityEngine.Object.FindObjectsByType<BowDrawDriver>(FindObjectsSortMode.None))
			driver.StopAnimation();
		foreach (BowStringVisual visual in UnityEngine.Object.FindObjectsByType<BowStringVisual>(FindObjectsSortMode.None))
			visual.RestoreVanilla();
		ModSfx.Clear();
		cachedOwner = null; cachedWeapon = null; origin = null;
		hasCorrection = false;
	}

	private static Quaternion targetCorrection = Quaternion.identity;
	private static Quaternion visualCorrection = Quaternion.identity;
}
