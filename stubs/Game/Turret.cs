// Stand-in for Valheim's Turret: the owner picks the nearest character in range as target and shoots at it (assembly_valheim).
using UnityEngine;

public class Turret : MonoBehaviour
{
    public bool m_targetPlayers = true;
    public float m_viewDistance = 10f, m_updateTargetIntervalFar = 1f, m_attackCooldown = 1f;
    public GameObject m_projectile;
    Character m_target;
    float m_updateTargetTimer, m_attackTimer;
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_nview.Register<ZDOID>("RPC_SetTarget", RPC_SetTarget); }

    void Update()
    {
        if (!m_nview.IsValid()) return;
        if (m_nview.IsOwner()) UpdateTarget(Time.deltaTime);
        if (m_target && (m_attackTimer -= Time.deltaTime) <= 0f) { m_attackTimer = m_attackCooldown; ShootProjectile(); }
    }

    public void UpdateTarget(float dt)
    {
        if ((m_updateTargetTimer -= dt) > 0f) return;
        m_updateTargetTimer = m_updateTargetIntervalFar;
        Character best = null;
        foreach (Character c in FindObjectsByType<Character>(FindObjectsSortMode.None))
            if ((m_targetPlayers || !c.IsPlayer()) && !c.IsDead() && Vector3.Distance(c.transform.position, transform.position) <= m_viewDistance &&
                (!best || Vector3.Distance(c.transform.position, transform.position) < Vector3.Distance(best.transform.position, transform.position))) best = c;
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetTarget", best ? best.GetZDOID() : ZDOID.None);
    }

    void RPC_SetTarget(long sender, ZDOID character)
    {
        GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(character) : null;
        m_target = go ? go.GetComponent<Character>() : null;
    }

    public void ShootProjectile()
    {
        // No ammo is used and the projectile gets no Setup here, while the game loads ammo into
        // the turret and sets up each shot with its damage.
        if (m_projectile && m_target) Instantiate(m_projectile, transform.position, Quaternion.LookRotation(m_target.transform.position - transform.position));
    }
}
