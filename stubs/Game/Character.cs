// Stand-in for Valheim's Character, the base of every creature and player (assembly_valheim): health in its ZDO, stagger, damage and death.
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, ForestMonsters }

    public float m_health = 100f, m_speed = 2f, m_runSpeed = 4f;
    public Transform m_eye;
    public EffectList m_deathEffects = new EffectList();
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected Rigidbody m_body;
    protected GameObject m_visual;
    protected SEMan m_seman;
    protected Vector3 m_moveDir, m_lookDir = Vector3.forward;
    protected bool m_run, m_running, m_groundContact = true, m_swimming;
    protected Collider m_lastGroundCollider;
    protected int m_level = 1;
    Vector3 m_pushForce;
    float m_staggerDamage, m_staggerTimer;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_zanim = GetComponent<ZSyncAnimation>(); m_body = GetComponent<Rigidbody>();
        m_animator = GetComponentInChildren<Animator>();
        Transform visual = transform.Find("Visual");
        m_visual = visual ? visual.gameObject : gameObject;
        m_seman = new SEMan(this, m_nview);
    }

    protected virtual void FixedUpdate()
    {
        m_running = CheckRun(m_moveDir, Time.fixedDeltaTime);
        m_pushForce = Vector3.Lerp(m_pushForce, Vector3.zero, 5f * Time.fixedDeltaTime);
        UpdateStagger(Time.fixedDeltaTime);
    }

    public bool IsPlayer() => this is Player;
    ZDO Zdo => m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
    public bool IsOwner() => Zdo != null && m_nview.IsOwner();
    public ZDOID GetZDOID() => Zdo?.m_uid ?? ZDOID.None;
    public DestructibleType GetDestructibleType() => DestructibleType.Character;
    public SEMan GetSEMan() => m_seman;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public GameObject GetVisual() => m_visual;
    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : Vector3.zero;
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position;
    public Vector3 GetLookDir() => m_lookDir;
    public int GetLevel() => m_level;
    public float GetSlideAngle() => 50f;
    public bool IsOnGround() => m_groundContact;
    public bool IsSwimming() => m_swimming;
    public bool IsRunning() => m_running;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public bool IsKnockedBack() => m_pushForce.magnitude > 0.5f;
    public Ship GetStandingOnShip() => m_groundContact && m_lastGroundCollider ? m_lastGroundCollider.GetComponentInParent<Ship>() : null;
    public bool IsDead() => GetHealth() <= 0f;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public virtual bool InMinorAction() => false;
    public virtual bool IsAttached() => false;
    public virtual bool InPlaceMode() => false;
    public virtual bool IsEncumbered() => false;
    public virtual bool IsTeleporting() => false;
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool interrupt = false) { }
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    protected virtual bool CheckRun(Vector3 moveDir, float dt) => m_run && moveDir.magnitude > 0.1f;

    public float GetMaxHealth() => Zdo?.GetFloat(ZDOVars.s_maxHealth, m_health) ?? m_health;
    public float GetHealth() => Zdo?.GetFloat(ZDOVars.s_health, GetMaxHealth()) ?? GetMaxHealth();
    public void SetHealth(float health) => Zdo?.Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    /// <summary>
    /// showText is ignored in this stub; Valheim's Heal shows the healed amount as floating text
    /// when it is true.
    /// </summary>
    public void Heal(float hp, bool showText = true) { if (hp > 0f && !IsDead()) SetHealth(GetHealth() + hp); }
    public void UseHealth(float hp) { if (hp > 0f) SetHealth(GetHealth() - hp); }

    /// <summary>
    /// Here the hit is applied at once on the calling machine with sender 0, unlike Valheim, whose
    /// Damage sends the hit through the ZNetView as an RPC to the character's owner.
    /// </summary>
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        bool blocked = this is Humanoid humanoid && humanoid.BlockAttack(hit, hit.GetAttacker());
        if (IsStaggering()) hit.ApplyModifier(2f);
        Vector3 direction = (transform.position - hit.m_point).normalized;
        if (!blocked) { m_pushForce += direction * hit.m_pushForce; AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, direction, hit); }
        SetHealth(GetHealth() - hit.GetTotalDamage());
        OnDamaged(hit);
        if (IsDead()) OnDeath();
    }

    protected virtual void OnDamaged(HitData hit) { }
    /// <summary>
    /// This only spawns the death effects, unlike Valheim, whose OnDeath also removes the character
    /// from the network scene.
    /// </summary>
    protected virtual void OnDeath() => m_deathEffects.Create(transform.position, transform.rotation, transform);

    float GetStaggerTreshold() => GetMaxHealth() * 0.4f;

    bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage < GetStaggerTreshold()) return false;
        Stagger(forceDirection);
        return true;
    }

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerDamage = 0f; m_staggerTimer = 1f;
        if (m_zanim) m_zanim.SetTrigger("stagger");
    }

    void UpdateStagger(float dt)
    {
        m_staggerTimer -= dt;
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetStaggerTreshold() * dt / 5f);
    }
}
