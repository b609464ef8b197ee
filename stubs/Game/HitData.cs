// Stand-in for Valheim's HitData and HitData.DamageTypes (assembly_valheim).
using UnityEngine;

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => this;
        public float GetTotalStaggerDamage() => m_damage + m_blunt + m_slash + m_pierce + m_lightning;
        public float GetTotalBlockableDamage() => GetTotalStaggerDamage() + m_fire + m_frost + m_poison + m_spirit;
        public void Modify(float multiplier)
        { m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier; }
        /// <summary>
        /// Plain subtraction reaching zero when armor equals the total; Valheim's armor only
        /// subtracts below half the damage, then shrinks it gradually, never to zero.
        /// </summary>
        public void ApplyArmor(float armor)
        { float total = GetTotalBlockableDamage(); if (total > 0) Modify((total - Mathf.Min(total, armor)) / total); }
    }

    public DamageTypes m_damage;
    public float m_pushForce, m_staggerMultiplier = 1f;
    public bool m_ranged;
    public Vector3 m_point;
    public Collider m_hitCollider;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalBlockableDamage();
    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockableDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public Character GetAttacker() { GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null; return go ? go.GetComponent<Character>() : null; }
}
