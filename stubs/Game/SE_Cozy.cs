// Stand-in for Valheim's SE_Cozy (assembly_valheim).
public class SE_Cozy : SE_Stats
{
    public float m_delay = 10f;
    public override void Setup(Character character) => base.Setup(character);
}
