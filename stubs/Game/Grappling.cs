// Stand-in for the game's projectile, grappling point and grappling blocker: the projectile
// really flies and hits boxes, and its point spawns and activates on the owner as the game's
// hook would. Methods that the plug-in patches are kept out of inlining.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public GameObject m_spawnOnHit;
    public float m_ttl = 4f, m_gravity, m_drag, m_rayRadius;
    bool m_didHit;
    Character m_owner;
    Vector3 m_vel;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity;
    }

    /// <summary>Gravity and drag, then a sweep of the step (a sphere of m_rayRadius) that skips
    /// the owner; a hit ends the flight, and so does the end of m_ttl.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        m_vel -= m_vel * Mathf.Min(1f, m_drag * dt);
        var step = m_vel * dt;
        var hits = Physics.SphereCastAll(transform.position, m_rayRadius, step.normalized, step.magnitude, -1, QueryTriggerInteraction.Ignore)
            .Where(h => h.collider.GetComponentInParent<Character>() != m_owner).OrderBy(h => h.distance).ToArray();
        if (hits.Length > 0)
        {
            var hit = hits[0];
            transform.position += step.normalized * hit.distance;
            m_didHit = true;
            OnHit(hit.collider, hit.point, false, hit.normal);
            return;
        }
        transform.position += step;
        m_ttl -= dt;
        if (m_ttl <= 0f) ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        SpawnOnHit(collider.gameObject, collider);
        ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SpawnOnHit(GameObject go, Collider collider)
    {
        if (!m_spawnOnHit) return;
        var spawned = Instantiate(m_spawnOnHit, transform.position, Quaternion.identity);
        var point = spawned.GetComponent<GrapplingPoint>();
        if (point) point.Activate(m_owner);
    }
}

public class GrapplingPoint : MonoBehaviour
{
    public enum GrapplingMethod { grapple }
    public static GrapplingPoint m_localGrappler;
    public GrapplingMethod Method;
    public float m_maxLength = 30f, m_FOVTarget;
    public bool m_secondary, m_rotateCharacter = true;
    public Vector3 m_attachOffsetProjectile, m_attachOffsetHand;
    public Transform m_attachPoint;
    Character m_character;
    SE_Stats m_se;
    GameObject m_instanceSound;

    /// <summary>Binds the point to the character: grappler of the local player, a status effect on
    /// the character, and a sound object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate(Character character)
    {
        m_character = character;
        if (character == Player.m_localPlayer) m_localGrappler = this;
        m_se = new SE_Stats { name = "SE_Grappling" };
        character.GetSEMan().m_statusEffects.Add(m_se);
        m_instanceSound = new GameObject("sfx_grapple");
        m_instanceSound.transform.SetParent(transform);
    }

    public bool CanAttach(GameObject go) => go.GetComponentInParent<Character>() == null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(bool destroy)
    {
        if (m_localGrappler == this) m_localGrappler = null;
        if (m_character && m_se) m_character.GetSEMan().RemoveStatusEffect(m_se.NameHash(), true);
        ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>The native pull: draws the character toward the point at 20 m/s.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        var body = m_character ? m_character.GetComponent<Rigidbody>() : null;
        var toPoint = transform.position - (m_character ? m_character.transform.position : transform.position);
        if (body && toPoint.magnitude > 1f) body.linearVelocity = toPoint.normalized * 20f;
    }
}

public class GrapplingBlocker : MonoBehaviour { }
