using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CysaNo
{
  internal static class GrappleAim
  {
    internal static Ray ReticleRay(Player player) {
      Camera mainCamera = Utils.GetMainCamera();
      // Without a main camera, aim from the character's eye along its look direction.
      return mainCamera != null ? mainCamera.ViewportPointToRay(GrappleAim.ReticleViewport(mainCamera)) : new Ray(((Character) player).GetEyePoint(), ((Character) player).GetLookDir());
    }

    internal static Vector3 ReticleViewport(Camera camera) {
      Image image = Hud.instance != null ? Hud.instance.m_crosshair : (Image) null;
      if (image != null && ((UnityEngine.Component) image).gameObject.activeInHierarchy) {
        Canvas canvas = ((Graphic) image).canvas != null ? ((Graphic) image).canvas.rootCanvas : (Canvas) null;
        Vector3 point = ((Transform) ((Graphic) image).rectTransform).TransformPoint(((UnityEngine.RectTransform) ((Graphic) image).rectTransform).rect.center);
        float width;
        float height;
        Vector2 screenPoint;
        // A world-space or camera canvas is projected through its camera into that camera's
        // viewport rect. A crosshair behind that camera falls back to screen center.
        if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) {
          Camera cam = canvas.worldCamera != null ? canvas.worldCamera : camera;
          Vector3 viewport = cam.WorldToViewportPoint(point);
          if ((double) viewport.z <= 0.0)
            return new Vector3(0.5f, 0.5f, 0.0f);
          Rect rect = cam.rect;
          screenPoint = new Vector2(rect.x + viewport.x * rect.width, rect.y + viewport.y * rect.height);
          width = height = 1f;
        } else {
          // On an overlay canvas the point is in pixels, so it is normalized by the screen size.
          screenPoint = RectTransformUtility.WorldToScreenPoint((Camera) null, point);
          width = (float) Screen.width;
          height = (float) Screen.height;
        }
        float x;
        float y;
        Rect rect1 = camera.rect;
        if (ReticleProjection.TryViewport(screenPoint.x, screenPoint.y, width, height, rect1.x, rect1.y, rect1.width, rect1.height, out x, out y))
          return new Vector3(x, y, 0.0f);
      }
      // A hidden crosshair or a failed conversion aims at viewport center.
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
      Ray reticleRay = GrappleAim.ReticleRay(player);
      // Lengthen the ray by the camera-to-origin gap so hits can lie about range from the launch
      // origin.
      float num1 = range + Vector3.Distance(reticleRay.origin, origin);
      RaycastHit? nullable1 = new RaycastHit?();
      // RaycastAll returns hits unordered. Take the nearest hit that is not on the player's own
      // colliders.
      foreach (RaycastHit raycastHit in ((IEnumerable<RaycastHit>) Physics.RaycastAll(reticleRay, num1, mask, QueryTriggerInteraction.Ignore)).OrderBy<RaycastHit, float>((Func<RaycastHit, float>) (h => h.distance))) {
        if (raycastHit.collider.GetComponentInParent<Player>() != player) {
          nullable1 = new RaycastHit?(raycastHit);
          break;
        }
      }
      Vector3 vector3_1 = nullable1.HasValue ? nullable1.Value.point : reticleRay.GetPoint(num1);
      Vector3 vector3_2 = vector3_1 - origin;
      // A straight-line velocity is set before any early return, so the out value always holds a
      // direction.
      velocity = vector3_2.normalized * speed;
      distance = Vector3.Distance(((UnityEngine.Component) player).transform.position, vector3_1);
      if (!nullable1.HasValue) {
        // With no hit, aim at the point on the ray 0.75 × range from origin. num2 is where origin
        // projects onto the ray. E.g. range 40 with origin on the ray gives a point 30 ahead. If
        // origin lies farther off the ray than that, the projection point itself is used.
        float num2 = Vector3.Dot(origin - reticleRay.origin, reticleRay.direction);
        double num3 = (double) (reticleRay.GetPoint(num2) - origin).sqrMagnitude;
        float num4 = range * 0.75f;
        vector3_1 = reticleRay.GetPoint(num2 + Mathf.Sqrt(Mathf.Max(0.0f, (float) ((double) num4 * (double) num4 - num3))));
        vector3_2 = vector3_1 - origin;
      }
      // Solve ignores drag, so a dragged projectile is refused. The rope limit only applies to a
      // real hit.
      if ((double) projectile.m_drag != 0.0 || (double) vector3_2.magnitude > (double) range + 1.0 / 1000.0 || (double) distance > (double) ropeRange && nullable1.HasValue)
        return false;
      float vx;
      float vy;
      float vz;
      if (!Ballistics.Solve(vector3_2.x, vector3_2.y, vector3_2.z, speed, projectile.m_gravity, Time.fixedDeltaTime, lifetime, out vx, out vy, out vz))
        return false;
      velocity = new Vector3(vx, vy, vz);
      // With no surface, the solved velocity is kept, but there is nothing to attach to.
      if (!nullable1.HasValue)
        return false;
      Vector3 position = origin;
      Vector3 vector3_3 = velocity;
      float fixedDeltaTime = Time.fixedDeltaTime;
      // This uses the same update order as Drop: velocity first, then position, so the replay
      // follows the solved arc.
      for (float num5 = 0.0f; (double) num5 < (double) lifetime; num5 += fixedDeltaTime) {
        vector3_3 += Vector3.down * (projectile.m_gravity * fixedDeltaTime);
        Vector3 vector3_4 = position + vector3_3 * fixedDeltaTime;
        Vector3 vector3_5 = vector3_4 - position;
        // Cast from half a step back so a surface just behind the last position is not skipped.
        // The raycast's 1.5 length reaches the new position.
        Vector3 vector3_6 = position - vector3_5 * 0.5f;
        foreach (RaycastHit raycastHit in ((IEnumerable<RaycastHit>) ((double) projectile.m_rayRadius > 0.0 ? Physics.SphereCastAll(vector3_6, projectile.m_rayRadius, vector3_5.normalized, vector3_5.magnitude, mask, QueryTriggerInteraction.Ignore) : Physics.RaycastAll(vector3_6, vector3_5.normalized, vector3_5.magnitude * 1.5f, mask, QueryTriggerInteraction.Ignore))).OrderBy<RaycastHit, float>((Func<RaycastHit, float>) (h => h.distance))) {
          // The first non-player hit decides the result. It must be the aimed collider within 0.3
          // units of the aim point, not a character or blocker, and attachable.
          if (raycastHit.collider.GetComponentInParent<Player>() != player)
            return raycastHit.collider == nullable1.Value.collider && (double) Vector3.Distance(raycastHit.point, vector3_1) < 0.30000001192092896 && !(raycastHit.collider.GetComponentInParent<Character>() != null) && !(raycastHit.collider.GetComponentInParent<GrapplingBlocker>() != null) && projectile.m_spawnOnHit.GetComponent<GrapplingPoint>().CanAttach(raycastHit.collider.gameObject);
        }
        // Stop once the hook is farther than range from origin.
        if ((double) Vector3.Distance(origin, vector3_4) > (double) range)
          break;
        position = vector3_4;
      }
      return false;
    }
  }
}
