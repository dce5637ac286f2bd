using System.Linq;
using UnityEngine;

namespace CysaNo;

static class ScreenGrappleAim
{
	// The ray through the crosshair UI element's center. Without a camera the player's
	// eye ray is used; without a visible crosshair the viewport center.
	internal static Ray ReticleRay(Player player)
	{
		var camera = Utils.GetMainCamera();
		if (!camera)
		{
			return new Ray(player.GetEyePoint(), player.GetLookDir());
		}

		var crosshair = Hud.instance ? Hud.instance.m_crosshair : null;
		if (crosshair && crosshair.gameObject.activeInHierarchy)
		{
			var canvas = crosshair.canvas;
			// Overlay canvases convert to screen space with a null camera; other modes need the
			// canvas camera.
			var worldCamera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
			var worldCenter = crosshair.rectTransform.TransformPoint(crosshair.rectTransform.rect.center);
			var screenCenter = RectTransformUtility.WorldToScreenPoint(worldCamera, worldCenter);
			return camera.ScreenPointToRay(screenCenter);
		}

		return camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
	}

	// Read-only raycasts: finds the nearest non-player hit along the reticle ray, solves the
	// launch velocity for it and replays the flight to check the projectile lands there.
	internal static bool Plan(
		Player player, Vector3 origin, Projectile projectile, float speed, float lifetime,
		float range, float ropeRange, int mask, out Vector3 velocity, out float distance)
	{
		var ray = ReticleRay(player);
		// Range counts from the launch origin, so the ray budget adds the camera-to-origin gap.
		var maxDistance = range + Vector3.Distance(ray.origin, origin);
		RaycastHit? occluderHit = null;
		foreach (var hit in Physics.RaycastAll(ray, maxDistance, mask, QueryTriggerInteraction.Ignore)
				.OrderBy(h => h.distance))
		{
			// Skips colliders belonging to the aiming player so the hook never targets its owner.
			if (hit.collider.GetComponentInParent<Player>() != player)
			{
				occluderHit = hit;
				break;
			}
		}
		var target = occluderHit.HasValue ? occluderHit.Value.point : ray.GetPoint(maxDistance);
		var toTarget = target - origin;
		velocity = toTarget.normalized * speed;
		// Rope length is measured from the player's feet, not the launch origin.
		distance = Vector3.Distance(player.transform.position, target);
		if (occluderHit == null)
		{
			// No hit: aim at the point on the ray at 75% of the range from the origin.
			var alongRay = Vector3.Dot(origin - ray.origin, ray.direction);
			var closestPoint = ray.GetPoint(alongRay);
			var lateralDistanceSqr = (closestPoint - origin).sqrMagnitude;
			var rangeSqr = range * 0.75f * (range * 0.75f);
			// Picks the point on the ray whose distance from the origin equals 75% of range;
			// clamping to zero falls back to the closest ray point when the ray passes farther
			// away.
			target = ray.GetPoint(alongRay + Mathf.Sqrt(Mathf.Max(0f, rangeSqr - lateralDistanceSqr)));
			toTarget = target - origin;
		}
		// The solver assumes a drag-free arc, so any drag rejects the plan.
		if (projectile.m_drag != 0f || toTarget.magnitude > range + 0.001f
			|| distance > ropeRange && occluderHit.HasValue)
		{
			return false;
		}
		if (!Ballistics.Solve(
				toTarget.x, toTarget.y, toTarget.z, speed, projectile.m_gravity,
				Time.fixedDeltaTime, lifetime, out var vx, out var vy, out var vz))
		{
			return false;
		}
		velocity = new Vector3(vx, vy, vz);
		// Without a hit only a velocity toward empty space is returned, and the plan reports
		// false.
		if (occluderHit == null)
		{
			return false;
		}
		// Replay the flight step by step; the first non-player hit must be the target
		// collider near the target point and an attachable surface.
		var spherePosition = origin;
		var sphereVelocity = velocity;
		var dt = Time.fixedDeltaTime;
		for (var elapsed = 0f; elapsed < lifetime; elapsed += dt)
		{
			sphereVelocity += Vector3.down * (projectile.m_gravity * dt);
			var nextPosition = spherePosition + sphereVelocity * dt;
			var sweep = nextPosition - spherePosition;
			// Casting from half a step back covers surfaces touching the current position.
			var castOrigin = spherePosition - sweep * 0.5f;
			var castHits = projectile.m_rayRadius > 0f
				? Physics.SphereCastAll(
					castOrigin, projectile.m_rayRadius, sweep.normalized, sweep.magnitude,
					mask, QueryTriggerInteraction.Ignore)
				: Physics.RaycastAll(
					castOrigin, sweep.normalized, sweep.magnitude * 1.5f,
					mask, QueryTriggerInteraction.Ignore);
			foreach (var hit in castHits.OrderBy(h => h.distance))
			{
				if (hit.collider.GetComponentInParent<Player>() != player)
				{
					return
						hit.collider == occluderHit.Value.collider
						&& Vector3.Distance(hit.point, target) < 0.3f
						&& !hit.collider.GetComponentInParent<Character>()
						&& !hit.collider.GetComponentInParent<GrapplingBlocker>()
						&& projectile.m_spawnOnHit.GetComponent<GrapplingPoint>().CanAttach(hit.collider.gameObject);
				}
			}
			// Stops once the simulated flight leaves range, as nothing beyond can count.
			if (Vector3.Distance(origin, nextPosition) > range)
			{
				break;
			}
			spherePosition = nextPosition;
		}
		return false;
	}
}
