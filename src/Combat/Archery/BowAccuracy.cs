/*
 * When Improved Bow Accuracy is on, replaces the vanilla spread with ArcheryMath.Spread over the
 * charge. It uses the attack's m_projectileAccuracy and m_projectileAccuracyMin, each raised by
 * the ammo's values when the ammo has its own projectile.
 */
using BetterTweaks.Combat.Configuration;
using UnityEngine;

namespace BetterTweaks.Combat.Archery;

internal static class BowAccuracy
{
	internal static float Calculate(float vanilla, float charge, Attack attack, ItemDrop.ItemData ammo)
	{
		if (!CombatConfig.ImprovedBowAccuracy.Value) return vanilla;
		float maximum = attack.m_projectileAccuracy;
		float minimum = attack.m_projectileAccuracyMin;
		if (ammo?.m_shared.m_attack.m_attackProjectile)
		{
			maximum += ammo.m_shared.m_attack.m_projectileAccuracy;
			minimum += ammo.m_shared.m_attack.m_projectileAccuracyMin;
		}
		return ArcheryMath.Spread(charge, maximum, minimum);
	}
}
