// Stand-in for Valheim's SE_Stats (assembly_valheim).
public class SE_Stats : StatusEffect
{
    public float m_addMaxCarryWeight;
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;
}
