// Stand-in for Valheim's Attack, one weapon attack of a humanoid (assembly_valheim): stamina, melee sweep, area hit, projectiles.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area }

    public class HitPoint { public GameObject go; public Vector3 point, dir; public Collider collider; }

    public AttackType m_attackType;
    public string m_attackAnimation = "", m_attackOriginJoint = "", m_drawAnimationState = "";
    public int m_attackRandomAnimations, m_attackChainLevels, m_projectiles = 1;
    public float m_attackStamina = 20f, m_attackHeight = 1f, m_attackRange = 1.5f, m_attackOffset, m_attackAngle = 90f, m_attackRayWidth, m_forceMultiplier = 1f, m_reloadTime = 2f, m_attackHealth;
    public bool m_lowerDamagePerHit = true, m_bowDraw, m_pickaxeSpecial, m_requiresReload;
    public float m_projectileVel = 10f, m_projectileVelMin = 2f, m_projectileAccuracy = 10f, m_projectileAccuracyMin = 20f;
    public AnimationCurve m_drawVelocityCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    public GameObject m_attackProjectile;
    public EffectList m_hitEffect = new EffectList(), m_startEffect = new EffectList(), m_triggerEffect = new EffectList(), m_trailStartEffect = new EffectList();
    static readonly RaycastHit[] s_hits = new RaycastHit[128];
    Humanoid m_character;
    CharacterAnimEvent m_animEvent;
    Animator m_animator;
    ItemDrop.ItemData m_weapon, m_ammoItem;
    float m_attackDrawPercentage, m_time;
    bool m_staminaUsed, m_triggered, m_done;

    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;
    public bool IsDone() => m_done;
    public void Stop() { m_done = true; if (m_animator) m_animator.Play("", 0f); }
    public bool CanStartChainAttack() => m_attackChainLevels > 1 && m_animEvent && m_animEvent.CanChain();
    /// <summary>
    /// A fixed cost here; Valheim lowers an attack's stamina cost as the wielder's skill in the
    /// weapon rises.
    /// </summary>
    float GetAttackStamina() => m_attackStamina;

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (!character.HaveStamina(GetAttackStamina())) return false;
        m_character = character; m_weapon = weapon;
        m_animEvent = character.GetComponentInChildren<CharacterAnimEvent>(); m_animator = character.GetComponentInChildren<Animator>();
        if (m_animEvent) m_animEvent.ResetChain();
        // The ammo is only looked up here; Valheim's attack also takes one ammo item from the
        // inventory and does not start without one.
        if (m_bowDraw || m_requiresReload) m_ammoItem = character.GetAmmoItem();
        m_attackDrawPercentage = character.GetAttackDrawPercentage();
        m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        if (m_attackAnimation.Length > 0 && character.GetZAnim()) character.GetZAnim().SetTrigger(m_attackAnimation);
        return true;
    }

    public void Update(float dt)
    {
        if (m_done) return;
        m_time += dt;
        // The model plays the attack's state, tagged "attack", through its second; then it is back in its default state.
        if (m_animator) m_animator.Play(m_time >= 1f ? "" : "attack", m_time);
        if (!m_staminaUsed) { m_staminaUsed = true; m_character.UseStamina(GetAttackStamina()); m_character.UseHealth(m_attackHealth); }
        // Without animations, the attack's events come at fixed times of its one second: the hit at 0.5, the
        // model's trail-off at 0.6 and its chain window at 0.7.
        if (!m_triggered && m_time >= 0.5f) { m_triggered = true; m_character.OnAttackTrigger(); }
        if (m_animEvent && m_time >= 0.6f && m_time - dt < 0.6f) m_animEvent.TrailOff();
        if (m_animEvent && m_time >= 0.7f && m_time - dt < 0.7f) m_animEvent.Chain();
        m_done = m_time >= 1f;
    }

    public void OnTrailStart() => m_trailStartEffect.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);

    public void OnAttackTrigger()
    {
        switch (m_attackType)
        {
            case AttackType.Projectile: FireProjectileBurst(); break;
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.None: DoNonAttack(); break;
            default: DoMeleeAttack(); break;
        }
    }

    void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = m_attackOriginJoint.Length == 0 ? m_character.transform : Utils.FindChild(m_character.GetVisual().transform, m_attackOriginJoint);
        attackDir = m_character.transform.forward;
    }

    void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform root = m_character.transform;
        Transform origin = m_attackOriginJoint.Length == 0 ? root : Utils.FindChild(m_character.GetVisual().transform, m_attackOriginJoint);
        spawnPoint = origin.position + root.up * m_attackHeight + root.forward * m_attackRange + root.right * m_attackOffset;
        aimDir = m_character.GetAimDir(spawnPoint);
    }

    /// <summary>
    /// Damage is the item's shared base damage here; Valheim starts from the weapon's GetDamage,
    /// which scales with item quality, and multiplies it by a random skill factor.
    /// </summary>
    HitData NewHit(Vector3 point, Collider collider) => new HitData { m_damage = m_weapon.m_shared.m_damages, m_point = point, m_hitCollider = collider, m_attacker = m_character.GetZDOID() };

    public void DoMeleeAttack()
    {
        GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir);
        Transform root = m_character.transform;
        Vector3 local = root.InverseTransformDirection(attackDir);
        Vector3 origin = originJoint.position + Vector3.up * m_attackHeight;
        List<HitPoint> hits = new List<HitPoint>();
        HashSet<GameObject> seen = new HashSet<GameObject> { m_character.gameObject };
        for (float angle = -m_attackAngle / 2f; angle <= m_attackAngle / 2f; angle += 5f)
        {
            Vector3 dir = root.TransformDirection(Quaternion.AngleAxis(angle, Vector3.up) * local);
            int count = Physics.SphereCastNonAlloc(origin, m_attackRayWidth, dir, s_hits, m_attackRange, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                GameObject go = Projectile.FindHitObject(s_hits[i].collider);
                if (seen.Add(go)) hits.Add(new HitPoint { go = go, point = s_hits[i].point, dir = dir, collider = s_hits[i].collider });
            }
        }
        foreach (HitPoint hitPoint in hits)
        {
            IDestructible target = hitPoint.go.GetComponent<IDestructible>();
            if (target == null) continue;
            DestructibleType type = target.GetDestructibleType();
            HitData hit = NewHit(hitPoint.point, hitPoint.collider);
            if (m_lowerDamagePerHit && hits.Count > 1) hit.m_damage.Modify(1f / hits.Count);
            hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
            if (type != DestructibleType.Character) hit.m_pushForce = 0f;
            // Only Character targets take damage in this stub; Valheim's melee hit damages any
            // IDestructible it finds, such as trees, rocks and build pieces.
            m_hitEffect.Create(hitPoint.point, Quaternion.LookRotation(hitPoint.dir, Vector3.up));
            (target as Character)?.Damage(hit);
        }
    }

    public void DoAreaAttack()
    {
        Transform root = m_character.transform;
        Vector3 center = root.position + Vector3.up * m_attackHeight + root.forward * m_attackRange + root.right * m_attackOffset;
        m_triggerEffect.Create(center, Quaternion.LookRotation(root.forward, Vector3.up));
        HashSet<Character> seen = new HashSet<Character> { m_character };
        foreach (Collider collider in Physics.OverlapSphere(center, m_attackRayWidth, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            Character target = Projectile.FindHitObject(collider).GetComponent<Character>();
            if (!target || !seen.Add(target)) continue;
            HitData hit = NewHit(collider.ClosestPoint(center), collider);
            hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
            m_hitEffect.Create(hit.m_point, Quaternion.LookRotation(hit.m_point - center, Vector3.up));
            target.Damage(hit);
        }
    }

    void DoNonAttack() => m_triggerEffect.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);

    public void FireProjectileBurst()
    {
        float velocity = m_projectileVel;
        float accuracy = m_projectileAccuracy;
        GameObject prefab = m_attackProjectile;
        float velocityMin = m_projectileVelMin, accuracyMin = m_projectileAccuracyMin;
        AnimationCurve curve = m_drawVelocityCurve;
        Attack ammo = m_ammoItem?.m_shared.m_attack;
        if (ammo != null && ammo.m_attackProjectile)
        {
            prefab = ammo.m_attackProjectile; curve = ammo.m_drawVelocityCurve;
            velocity += ammo.m_projectileVel; velocityMin += ammo.m_projectileVelMin;
            accuracy += ammo.m_projectileAccuracy; accuracyMin += ammo.m_projectileAccuracyMin;
        }
        if (m_bowDraw)
        {
            velocity = Mathf.Lerp(velocityMin, velocity, curve.Evaluate(m_attackDrawPercentage));
            accuracy = Mathf.Lerp(accuracyMin, accuracy, m_attackDrawPercentage);
        }
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        m_triggerEffect.Create(spawnPoint, Quaternion.LookRotation(aimDir));
        HitData hit = NewHit(spawnPoint, null);
        hit.m_ranged = true;
        // All projectiles leave at once here; Valheim can also spread them over several bursts
        // spaced in time.
        for (int i = 0; i < m_projectiles && prefab; i++)
        {
            Vector3 dir = Quaternion.LookRotation(aimDir) * Quaternion.Euler(UnityEngine.Random.Range(-accuracy, accuracy), UnityEngine.Random.Range(-accuracy, accuracy), 0f) * Vector3.forward;
            GameObject projectile = UnityEngine.Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(dir));
            if (projectile.GetComponent<Projectile>() is Projectile arrow) arrow.Setup(m_character, dir * velocity, -1f, hit, m_weapon, m_ammoItem);
            if (projectile.GetComponent<SpawnAbility>() is SpawnAbility ability) ability.Setup(m_character, dir * velocity, -1f, hit, m_weapon, m_ammoItem);
        }
    }
}
