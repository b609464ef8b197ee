/*
 * Turns a repeating phase into a small sway offset, scaled by clamped weight and strength:
 * sideways once per cycle, vertical and forward twice per cycle.
 */
using System;

namespace BetterTweaks.Combat.Archery.Animation
{
	// Per-part local offset for an aimed weapon, driven by a repeating phase.
	internal static class BowHandSway
	{
		internal static void Sample(float phase, float weight, float strength, float side, float forward, out float x, out float y, out float z)
		{
			double angle = phase * Math.PI * 2.0;
			// Weight is clamped to 0..1 and strength to 0..2, so weight 0.5 with strength 3 gives
			// 1.
			float effective = Math.Max(0f, Math.Min(1f, weight)) * Math.Max(0f, Math.Min(2f, strength));
			x = (float)Math.Sin(angle) * 0.008f * (0.6f + 0.4f * Math.Abs(side)) * effective;
			y = (float)Math.Sin(angle * 2.0) * 0.02f * effective;
			z = (float)Math.Cos(angle * 2.0) * 0.003f * forward * effective;
		}
	}
}
