// Stand-in for Valheim's StatusEffect (assembly_valheim).
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_category = "";
    public Sprite m_icon, m_cooldownIcon;
    public float m_ttl, m_cooldown;
    protected Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public virtual void Setup(Character character) => m_character = character;
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
}
