/*
 * Pure math for bow shots: a spread value from the draw amount, a draw time from skill, and a
 * solver for flight time at a given launch speed under gravity applied in fixed steps. GravityDrop
 * repeats the solver's drop formula.
 */
using System;

namespace BetterTweaks.Combat.Archery;

internal static class ArcheryMath
{
	/// <summary>
	/// Clamps draw to 0..1. Returns the smaller of two curves: weights stepping 12, 8, 4, 2, 0
	/// across the quarters of draw (smoothstepped within each quarter), and a square-root curve
	/// running from maximum to minimum. With minimum 2 and maximum 22, draw 0 gives 14, draw 0.5
	/// gives 6, and draw 1 gives 2.
	/// </summary>
	internal static float Spread(float draw, float minimum, float maximum)
	{
		draw = Math.Max(0, Math.Min(1, draw));
		float index = draw * 4;
		int quarter = Math.Min(3, (int) index);
		float startWeight =
		    quarter == 0 ? 12 :
		    quarter == 1 ? 8 :
		    quarter == 2 ? 4 : 2;
		float endWeight =
		    quarter == 0 ? 8 :
		    quarter == 1 ? 4 :
		    quarter == 2 ? 2 : 0;

		float fraction = index - quarter;
		fraction = fraction * fraction * (3 - 2 * fraction);
		float span = minimum + (startWeight + (endWeight - startWeight) * fraction) * Math.Max(0, maximum - minimum) / 20;
		return Math.Min(maximum + (minimum - maximum) * (float) Math.Sqrt(draw), span);
	}

	/// <summary>
	/// Skill 0 gives 80% of start and skill 1 gives end; for example, start 2.5, end 1 and skill
	/// 0.5 give 1.5.
	/// </summary>
	internal static float DrawDuration(float start, float end, float skill) =>
	    start * 0.8f + (end - start * 0.8f) * Math.Max(0, Math.Min(1, skill));

	internal static bool FlightTime(double horizontal, double height, double speed, double gravity,
	    double step, double lifetime, out double time)
	{
		double Required(double t)
		{
			double completed = Math.Floor(t / step);
			double remainder = t - completed * step;
			double drop = gravity * (step * step * completed * (completed + 1) / 2 +
			    remainder * step * (completed + 1));
			double vertical = (height + drop) / t;
			return horizontal * horizontal / (t * t) + vertical * vertical;
		}

		time = 0;
		if (speed <= 0 || lifetime <= 0 || horizontal < 0 || gravity < 0) return false;
		double total = Math.Sqrt(horizontal * horizontal + height * height);
		if (total < 0.00001) return false;
		if (gravity < 0.000001) { time = total / speed; return time <= lifetime; }
		double earliest = Math.Max(0.000001, total / speed * 0.25);
		double lower = earliest;
		double upper = lifetime;
		if (lower >= upper) return false;

		// A ternary search finds the time that needs the least launch speed. If even that time
		// needs more than speed, the target is out of reach. Otherwise a bisection toward earliest
		// finds the first reachable time, which is the flatter arc.
		for (int iteration = 0; iteration < 64; iteration++)
		{
			double lowerProbe = (2 * lower + upper) / 3;
			double upperProbe = (lower + 2 * upper) / 3;
			if (Required(lowerProbe) < Required(upperProbe)) upper = upperProbe;
			else lower = lowerProbe;
		}

		double minimum = (lower + upper) / 2;
		double speedSquared = speed * speed;
		if (Required(minimum) > speedSquared + 0.000001) return false;

		for (int iteration = 0; iteration < 50; iteration++)
		{
			double mid = (earliest + minimum) / 2;
			if (Required(mid) > speedSquared) earliest = mid;
			else minimum = mid;
		}
		time = minimum;
		return true;
	}

	internal static double GravityDrop(double time, double gravity, double step)
	{
		double completed = Math.Floor(time / step);
		return gravity * (step * step * completed * (completed + 1) / 2 + (time - completed * step) * step * (completed + 1));
	}
}
