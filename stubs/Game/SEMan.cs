// Stand-in for Valheim's SEMan, a character's status effect manager (assembly_valheim).
using System.Collections.Generic;

public class SEMan
{
    readonly Character m_character;
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect existing = m_statusEffects.Find(se => se.NameHash() == statusEffect.NameHash());
        // resetTime is ignored here, while the game restarts the existing effect's time.
        if (existing != null) return existing;
        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        return clone;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(m_statusEffects.Find(se => se.NameHash() == nameHash), quiet);
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && m_statusEffects.Remove(se);

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(se => se.NameHash() == nameHash);
    public bool HaveStatusEffectCategory(string cat) => cat.Length > 0 && m_statusEffects.Exists(se => se.m_category == cat);

    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        foreach (StatusEffect se in m_statusEffects) if (se.m_icon || se.m_cooldownIcon) effects.Add(se);
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit);
    }

    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        // No status effect is asked here, while the game lets each one change the stamina use
        // before this clamp.
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }
}
