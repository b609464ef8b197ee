// Stand-in for Valheim's Projectile (assembly_valheim).
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public float m_drag, m_gravity, m_ttl = 4f, m_rayRadius;
    public Skills.SkillType m_skill;
    public EffectList m_hitEffects = new EffectList();
    Character m_owner;
    ZNetView m_nview;
    Vector3 m_vel;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// hitNoise, hitData and ammo are ignored here, while the game keeps the hit data to deal
    /// damage on impact.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    { m_owner = owner; m_vel = velocity; if (item != null) m_skill = item.m_shared.m_skillType; }

    // Flies once set up, without collisions: gravity adds to the velocity before each move.
    void FixedUpdate()
    {
        if (m_owner == null) return;
        m_vel += Vector3.down * (m_gravity * Time.fixedDeltaTime);
        transform.position += m_vel * Time.fixedDeltaTime;
    }

    void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        Destroy(gameObject);
    }

    public static GameObject FindHitObject(Collider collider)
    {
        Component target = collider.GetComponentInParent<IDestructible>() as Component;
        return target ? target.gameObject : collider.gameObject;
    }
}
