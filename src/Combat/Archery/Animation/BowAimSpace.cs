/*
 * Turns bow aim angles into a world forward vector, with pitch negated so positive pitch aims up.
 * It also rotates the fixed reference hips rotation and the scaled spine offset by yaw to place
 * and turn the animation root.
 */
using UnityEngine;

namespace BetterTweaks.Combat.Archery.Animation;

internal static class BowAimSpace
{
	internal static readonly Quaternion ReferenceHips = new(-0.0036906302f, 0.6900783f, -0.013638094f, 0.72359675f);
	internal static readonly Vector3 ReferenceSpine = new(-0.03182505f, 0.91944337f, -0.049251705f);

	internal static Vector3 Direction(float yaw, float pitch)
	{
		return Quaternion.Euler(-pitch, yaw, 0) * Vector3.forward;
	}

	internal static Quaternion RootRotation(float yaw, Quaternion sampledSpine)
	{
		return Quaternion.Euler(0, yaw, 0) * ReferenceHips * sampledSpine;
	}

	internal static Vector3 RootPosition(Vector3 characterPosition, Vector3 scale, float yaw) =>
		characterPosition + Quaternion.Euler(0, yaw, 0) * Vector3.Scale(ReferenceSpine, scale);
}
