/*
 * Aims a grappling projectile through the on-screen crosshair and predicts whether it will latch.
 * ReticleViewport maps the crosshair center to viewport coordinates, and ReticleRay casts through
 * that point. Plan picks a target on that ray and solves a stepped-gravity arc with
 * Ballistics.Solve. It then replays the arc with physics casts to check that the first surface
 * struck is the aimed, attachable one. Plan fills velocity even when it returns false.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CysaNo
{
  internal static class GrappleAim
  {
    internal static Ray ReticleRay(Player player) {
      Camera mainCamera = Utils.GetMainCamera();
      return mainCamera != null ? mainCamera.ViewportPointToRay(ReticleViewport(mainCamera)) : new Ray(player.GetEyePoint(), player.GetLookDir());
    }

    internal static Vector3 ReticleViewport(Camera camera) {
      Image crosshair = Hud.instance != null ? Hud.instance.m_crosshair : null;
      if (crosshair != null && crosshair.gameObject.activeInHierarchy) {
        Canvas canvas = crosshair.canvas != null ? crosshair.canvas.rootCanvas : null;
        Vector3 point = crosshair.rectTransform.TransformPoint(crosshair.rectTransform.rect.center);
        float width;
        float height;
        Vector2 screenPoint;
        // World- and camera-space canvases are projected through their own camera, or the given
        // one, into normalized coordinates, so width and height are 1. Overlay canvases give
        // pixels instead.
        if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) {
          Camera cam = canvas.worldCamera != null ? canvas.worldCamera : camera;
          Vector3 viewport = cam.WorldToViewportPoint(point);
          if (viewport.z <= 0f)
            return new Vector3(0.5f, 0.5f, 0.0f);
          Rect rect = cam.rect;
          // The viewport is relative to cam.rect, so offsetting and scaling by that rect gives the
          // position on the whole screen.
          screenPoint = new Vector2(rect.x + viewport.x * rect.width, rect.y + viewport.y * rect.height);
          width = height = 1f;
        } else {
          screenPoint = RectTransformUtility.WorldToScreenPoint(null, point);
          width = Screen.width;
          height = Screen.height;
        }
        Rect cameraRect = camera.rect;
        if (ReticleProjection.TryViewport(screenPoint.x, screenPoint.y, width, height, cameraRect.x, cameraRect.y, cameraRect.width, cameraRect.height, out float x, out float y))
          return new Vector3(x, y, 0.0f);
      }
      // Screen center is used when the crosshair is missing or inactive, or when it cannot be
      // mapped.
      return new Vector3(0.5f, 0.5f, 0.0f);
    }

    internal static bool Plan(
      Player player,
      Vector3 origin,
      Projectile projectile,
      float speed,
      float lifetime,
      float range,
      float ropeRange,
      int mask,
      out Vector3 velocity,
      out float distance) {
      Ray reticleRay = ReticleRay(player);
      // Adds the distance from the camera to the launch origin, so points up to range from the
      // origin stay within the ray.
      float rayLength = range + Vector3.Distance(reticleRay.origin, origin);
      RaycastHit? aimedHit = null;
      // The nearest hit outside the player's own hierarchy wins. Hits are sorted because
      // RaycastAll returns them in no set order.
      foreach (RaycastHit hit in Physics.RaycastAll(reticleRay, rayLength, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance)) {
        if (hit.collider.GetComponentInParent<Player>() != player) {
          aimedHit = hit;
          break;
        }
      }
      Vector3 target = aimedHit.HasValue ? aimedHit.Value.point : reticleRay.GetPoint(rayLength);
      Vector3 toTarget = target - origin;
      velocity = toTarget.normalized * speed;
      distance = Vector3.Distance(player.transform.position, target);
      if (!aimedHit.HasValue) {
        // No hit: aim at the point on the ray 0.75 × range from origin. alongRay is where origin
        // projects onto the ray. E.g. range 40 with origin on the ray gives a point 30 ahead. If
        // origin lies farther off the ray than that, the projection point itself is used.
        float alongRay = Vector3.Dot(origin - reticleRay.origin, reticleRay.direction);
        double offRaySqr = (reticleRay.GetPoint(alongRay) - origin).sqrMagnitude;
        float reach = range * 0.75f;
        target = reticleRay.GetPoint(alongRay + Mathf.Sqrt(Mathf.Max(0f, (float) ((double) reach * reach - offRaySqr))));
        toTarget = target - origin;
      }
      // ropeRange rejects only aimed hits; a fallback point is never discarded for it.
      if (projectile.m_drag != 0f || toTarget.magnitude > range + 0.001 || distance > ropeRange && aimedHit.HasValue)
        return false;
      // Passing fixedDeltaTime as the step makes the solved arc match the replay below.
      if (!Ballistics.Solve(toTarget.x, toTarget.y, toTarget.z, speed, projectile.m_gravity, Time.fixedDeltaTime, lifetime, out float vx, out float vy, out float vz))
        return false;
      velocity = new Vector3(vx, vy, vz);
      // Without a hit, velocity still holds the arc toward the fallback point, but there is
      // nothing to attach to, so the result is false.
      if (!aimedHit.HasValue)
        return false;
      Vector3 position = origin;
      Vector3 hookVelocity = velocity;
      float fixedDeltaTime = Time.fixedDeltaTime;
      // Replays the arc the way the solver models it, with gravity changing velocity before each
      // move.
      for (float elapsed = 0f; elapsed < lifetime; elapsed += fixedDeltaTime) {
        hookVelocity += Vector3.down * (projectile.m_gravity * fixedDeltaTime);
        Vector3 next = position + hookVelocity * fixedDeltaTime;
        Vector3 sweep = next - position;
        // Each cast starts half a step behind position. The plain ray runs 1.5 sweeps, so it ends
        // at next.
        Vector3 castOrigin = position - sweep * 0.5f;
        foreach (RaycastHit hit in (projectile.m_rayRadius > 0f ? Physics.SphereCastAll(castOrigin, projectile.m_rayRadius, sweep.normalized, sweep.magnitude, mask, QueryTriggerInteraction.Ignore) : Physics.RaycastAll(castOrigin, sweep.normalized, sweep.magnitude * 1.5f, mask, QueryTriggerInteraction.Ignore)).OrderBy(h => h.distance)) {
          // The first non-player hit decides. Success needs the aimed collider within 0.3 of the
          // target, no Character or GrapplingBlocker above it, and the hook's GrapplingPoint
          // accepting it.
          if (hit.collider.GetComponentInParent<Player>() != player)
            return hit.collider == aimedHit.Value.collider && Vector3.Distance(hit.point, target) < 0.3f && hit.collider.GetComponentInParent<Character>() == null && hit.collider.GetComponentInParent<GrapplingBlocker>() == null && projectile.m_spawnOnHit.GetComponent<GrapplingPoint>().CanAttach(hit.collider.gameObject);
        }
        if (Vector3.Distance(origin, next) > range)
          break;
        position = next;
      }
      return false;
    }
  }
}
