/*
 * Turns the crosshair target into a launch direction meant to bring a drag-free gravity projectile
 * onto whatever the camera-centre ray hits. Correct raycasts along the view, solves the flight
 * time with ArcheryMath.FlightTime and rebuilds the launch velocity from it. With checkObstacles
 * set, it also traces the arc and records in LastTrajectoryBlocked whether anything is in the way.
 * Cast serves both queries and ignores triggers and the shooter's own colliders.
 */
using UnityEngine;

namespace BetterTweaks.Combat.Archery;

internal static class BowAimCorrection
{
	internal static bool LastTrajectoryBlocked { get; private set; }

	internal static Vector3 Correct(
		Humanoid owner, Vector3 spawn, Vector3 fallback, float speed, GameObject prefab, bool checkObstacles = true)
	{
		if (!BetterTweaks.Combat.Configuration.CombatConfig.ImprovedProjectileAlignment.Value
		    || owner != Player.m_localPlayer
		    || speed <= 0 || !prefab)
			return fallback;

		Camera camera = Utils.GetMainCamera();
		Projectile projectile = prefab.GetComponent<Projectile>();
		// Projectiles with drag or negative gravity fall outside the solver's model, so the
		// fallback is kept.
		if (!camera || !projectile || projectile.m_drag != 0 || projectile.m_gravity < 0)
			return fallback;

		// The layer mask is built on first use and cached in the static field.
		if (mask == 0)
			mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
			    "piece_nonsolid", "terrain", "character", "character_net", "character_ghost",
			    "hitbox", "character_noenv", "vehicle");
		// A ttl of zero or less counts as 30 seconds, and the view ray is capped at 1000 m.
		float lifetime = projectile.m_ttl > 0 ? projectile.m_ttl : 30;
		float range = Mathf.Min(1000, speed * lifetime);
		Ray viewRay = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0));
		// When the view ray hits nothing, the plain view direction is returned, not the fallback.
		if (!Cast(owner, viewRay.origin, viewRay.direction, range, 0, out RaycastHit aimed))
			return viewRay.direction;

		Vector3 toAimed = aimed.point - spawn;
		// Aim points behind the spawn along the view, or within 0.1 m of it, keep the fallback.
		if (Vector3.Dot(toAimed, viewRay.direction) <= 0 || toAimed.sqrMagnitude < 0.01f)
			return fallback;
		double horizontal = new Vector2(toAimed.x, toAimed.z).magnitude;
		// When no reachable flight time exists, the projectile is pointed straight at the target.
		if (!ArcheryMath.FlightTime(horizontal, toAimed.y, speed, projectile.m_gravity,
		    Time.fixedDeltaTime, lifetime, out double time))
			return toAimed.normalized;

		// Launch velocity is the average velocity toward the point plus an upward drop/time, so
		// the stepped arc meets the point at time. Only its direction is returned.
		Vector3 initialVelocity = toAimed / (float) time;
		initialVelocity.y += (float) (ArcheryMath.GravityDrop(time, projectile.m_gravity, Time.fixedDeltaTime) / time);
		Vector3 launch = initialVelocity.normalized;
		if (checkObstacles)
			LastTrajectoryBlocked = TraceBlocked(owner, spawn, initialVelocity, projectile, (float) time);
		return launch;
	}

	private static bool TraceBlocked(
		Humanoid owner, Vector3 position, Vector3 velocity, Projectile projectile, float time)
	{
		float step = Time.fixedDeltaTime;
		// Samples the arc at least one physics step apart and about 256 times at most, with the
		// last sample clamped to time. For example, a 1 s flight with a 0.02 s step uses 0.02 s
		// segments.
		float interval = Mathf.Max(step, time / 256);
		Vector3 start = position;
		for (float end = interval; end < time + interval; end += interval)
		{
			float elapsed = Mathf.Min(end, time);
			Vector3 next = start + velocity * elapsed
			    + Vector3.down * (float) ArcheryMath.GravityDrop(elapsed, projectile.m_gravity, step);
			Vector3 delta = next - position;
			if (Cast(owner, position, delta.normalized, delta.magnitude, projectile.m_rayRadius, out _))
				return true;
			position = next;
		}
		return false;
	}

	private static bool Cast(
		Humanoid owner, Vector3 origin, Vector3 direction, float distance, float radius, out RaycastHit nearest)
	{
		int count = radius > 0
		    ? Physics.SphereCastNonAlloc(origin, radius, direction, Hits, distance, mask, QueryTriggerInteraction.Ignore)
		    : Physics.RaycastNonAlloc(origin, direction, Hits, distance, mask, QueryTriggerInteraction.Ignore);
		RaycastHit[] results = Hits;
		// A full buffer may have dropped hits, so the query is repeated with the allocating
		// variant.
		if (count == Hits.Length)
		{
			results = radius > 0
			    ? Physics.SphereCastAll(origin, radius, direction, distance, mask, QueryTriggerInteraction.Ignore)
			    : Physics.RaycastAll(origin, direction, distance, mask, QueryTriggerInteraction.Ignore);
			count = results.Length;
		}

		nearest = default;
		float nearestDistance = float.PositiveInfinity;
		for (int i = 0; i < count; i++)
		{
			RaycastHit hit = results[i];
			// Skips colliders under the owner's transform or belonging to the owner's Character,
			// and keeps the nearest remaining hit.
			if (hit.collider
			    && !hit.collider.transform.IsChildOf(owner.transform)
			    && hit.collider.GetComponentInParent<Character>() != owner
			    && hit.distance < nearestDistance)
			{
				nearestDistance = hit.distance;
				nearest = hit;
			}
		}
		return nearestDistance < float.PositiveInfinity;
	}

	private static int mask;
	private static readonly RaycastHit[] Hits = new RaycastHit[128];
}
