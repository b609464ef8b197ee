// Stand-in for Valheim's SE_Rested (assembly_valheim).
public class SE_Rested : SE_Stats
{
    public float m_TTLPerComfortLevel = 60f;
    public override void Setup(Character character) => base.Setup(character);
}
