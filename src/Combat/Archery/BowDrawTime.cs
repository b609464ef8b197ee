/*
 * When Improved Draw Time is on and a player holds a drawn bow, the draw time comes from
 * ArcheryMath.DrawDuration. Everyone else gets the plain Lerp from start to end.
 */
using BetterTweaks.Combat.Configuration;
using UnityEngine;

namespace BetterTweaks.Combat.Archery;

internal static class BowDrawTime
{
	internal static float Duration(float start, float end, float skill, Humanoid human)
	{
		if (!(CombatConfig.ImprovedDrawTime.Value && human is Player player
		     && ArrowVelocity.IsBow(player.GetCurrentWeapon())))
			return Mathf.Lerp(start, end, skill);
		return ArcheryMath.DrawDuration(start, end, skill);
	}
}
