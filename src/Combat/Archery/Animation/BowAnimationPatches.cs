/*
 * Harmony hooks connect vanilla attack, cloth, animation, projectile and equipment calls to the
 * per-character BowDrawDriver and to BowStringVisual. A successful bow StartAttack marks a shot as
 * pending on the driver. The projectile later reports back in one of two ways: through the Setup
 * postfix on the owning client, or through the Awake postfix on other clients, using the shooter
 * and cycle stored in its ZDO. A prefix and finalizer pair around CustomLateUpdate clears
 * m_femaleHack and then puts it back. VerifyInstalled confirms that the hooks were actually
 * applied.
 */
using System;
using System.Linq;
using BetterTweaks.Combat.Archery;
using BetterTweaks.Combat.Archery.Animation.Audio;
using BetterTweaks.Combat.Configuration;
using HarmonyLib;
using MagicaCloth2;
using UnityEngine;

namespace BetterTweaks.Combat.Archery.Animation;

[HarmonyPatch]
internal static class BowAnimationPatches
{
	/// <summary>
	/// Counts, across every patched method, the prefixes, postfixes and finalizers that are
	/// registered under owner and whose patch method is declared in this class. Any count but 7
	/// throws, so adding or removing a hook here means changing the 7 in the check and in both
	/// messages.
	/// </summary>
	internal static void VerifyInstalled(string owner)
	{
		int count = HarmonyLib.Harmony.GetAllPatchedMethods().Sum(method =>
		{
			HarmonyLib.Patches info = HarmonyLib.Harmony.GetPatchInfo(method);
			return info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers)
			    .Count(patch => patch.owner == owner && patch.PatchMethod.DeclaringType == typeof(BowAnimationPatches));
		});
		if (count != 7)
			throw new InvalidOperationException($"BetterTweaks.Combat: expected 7 bow animation hooks, found {count}.");
		BowAimAnimation.Log.LogInfo("Verified all 7 bow animation hooks installed.");
	}

	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
	[HarmonyPostfix]
	private static void AttackStarted(Humanoid __instance, bool __result)
	{
		// A false result means the attack did not start, so no shot is marked pending.
		if (!BowAimAnimation.Enabled || !__result) return;
		ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
		if (weapon?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
			__instance.GetComponent<BowDrawDriver>()?.PendingShot();
	}

	[HarmonyPatch(typeof(ClothManager), nameof(ClothManager.ClothUpdate))]
	[HarmonyPrefix]
	private static void BeforeCapeSimulation()
	{
		if (BowAimAnimation.Enabled) BowDrawDriver.BeforeClothSimulation();
	}

	// Temporarily neutralize the shoulder hack only for a character whose shoulder pose is driven.
	[HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomLateUpdate))]
	[HarmonyPrefix]
	private static void BeforeNativeShoulderOffset(CharacterAnimEvent __instance, out bool __state)
	{
		// __state carries the original flag to the finalizer, which writes it back whether or not
		// it was cleared here.
		__state = __instance.m_femaleHack;
		BowDrawDriver driver = __instance.GetComponentInParent<BowDrawDriver>();
		if (BowAimAnimation.Enabled && driver && driver.OwnsShoulderPose)
			__instance.m_femaleHack = false;
	}

	[HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomLateUpdate))]
	[HarmonyFinalizer]
	private static void RestoreNativeShoulderFlag(CharacterAnimEvent __instance, bool __state)
	{
		// Harmony runs finalizers even when the original method throws, so the flag is restored in
		// that case too.
		__instance.m_femaleHack = __state;
	}

	// The projectile does not exist at StartAttack; all its vanilla spawn/Setup work is complete here.
	[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
	[HarmonyPostfix]
	private static void ProjectileReady(Projectile __instance, Character owner, ItemDrop.ItemData item)
	{
		// Skips a null or destroyed owner, and non-bow items reach no driver.
		if (owner && item?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
			owner.GetComponent<BowDrawDriver>()?.ProjectileSpawned(__instance);
	}

	// The authoritative Setup is confined to the owner. This instantiate-time fallback handles only ZDOs
	// explicitly tagged by that owner and never falls back to the observer's current draw cycle.
	[HarmonyPatch(typeof(Projectile), nameof(Projectile.Awake))]
	[HarmonyPostfix]
	private static void RemoteProjectileReady(Projectile __instance)
	{
		ZNetView view = __instance.GetComponent<ZNetView>();
		// Skips invalid views, the owning client, and the case where no ZNetScene exists to
		// resolve the shooter.
		if (!view || !view.IsValid() || view.IsOwner() || !ZNetScene.instance) return;
		ZDO zdo = view.GetZDO();
		ZDOID shooter = zdo.GetZDOID("bettertweaks_bowdraw_shooter");
		if (shooter == ZDOID.None) return;
		GameObject character = ZNetScene.instance.FindInstance(shooter);
		if (character)
			character.GetComponent<BowDrawDriver>()?.RemoteProjectileSpawned(
				zdo.GetInt("bettertweaks_bowdraw_cycle", -1));
	}

	[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachItem))]
	[HarmonyPostfix]
	private static void AttachItem(VisEquipment __instance, int itemHash, Transform joint, GameObject __result)
	{
		// Only objects attached to the left-hand joint get a string visual, and a null AttachItem
		// result is skipped.
		if (__result != null && joint == __instance.m_leftHand)
			BowStringVisual.Install(__instance, itemHash, __result);
	}
}
