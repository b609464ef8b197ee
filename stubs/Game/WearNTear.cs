// Stand-in for Valheim's WearNTear, a building piece's health and its wear from weather (assembly_valheim).
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public bool m_noRoofWear = true;
    public float m_health = 100f, m_rainDamage = 1f;
    public EffectList m_destroyedEffect = new EffectList();

    void Update() => UpdateWear(Time.deltaTime);

    // A piece with weather wear and no roof above it loses health while it rains and takes the game's snow damage while freezing.
    public void UpdateWear(float dt)
    {
        bool exposed = m_noRoofWear && !Physics.Raycast(transform.position, Vector3.up, 100f);
        float damage = 0f;
        if (m_noRoofWear && exposed && EnvMan.IsWet()) damage += m_rainDamage * dt;
        if (exposed && EnvMan.IsFreezing() && Game.instance) damage += Game.instance.m_snowDamage * dt;
        if (damage <= 0f) return;
        m_health -= damage;
        if (m_health <= 0f) Destroy(null, false);
    }

    public void Destroy(HitData hitData, bool blockDrop)
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject); else Object.Destroy(gameObject);
    }
}
