/*
 * Tests whether a weapon is a bow with a drawn attack, and multiplies a projectile speed by the
 * configured Arrow Velocity Multiplier.
 */
using BetterTweaks.Combat.Configuration;

namespace BetterTweaks.Combat.Archery;

internal static class ArrowVelocity
{
	internal static bool IsBow(ItemDrop.ItemData weapon) =>
	    weapon != null
	    && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
	    && weapon.m_shared.m_attack.m_bowDraw;

	internal static float Scale(float velocity) =>
	    velocity * CombatConfig.ArrowVelocityMultiplier.Value;
}
