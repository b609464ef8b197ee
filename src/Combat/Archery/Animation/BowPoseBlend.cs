using System;

namespace BetterTweaks.Combat.Archery.Animation
{
	// Advance a local-pose blend at a finite rate for a variable frame interval. Enter takes the given duration;
	// exit has a short fixed duration.
	internal static class BowPoseBlend
	{
		internal static float Advance(float progress, bool drawing, float deltaTime, float enterSeconds)
		{
			// Exit always takes 0.12 s, so a 0.06 s frame drops progress by 0.5. Enter is floored
			// at 0.05 s.
			float step = Math.Max(0f, deltaTime) / (drawing ? Math.Max(0.05f, enterSeconds) : 0.12f);
			return drawing ? Math.Min(1f, progress + step) : Math.Max(0f, progress - step);
		}

		// Smooth ease, zero velocity at both ends, on the already-advanced progress.
		internal static float Weight(float progress)
		{
			return progress * progress * (3f - 2f * progress);
		}
	}
}
