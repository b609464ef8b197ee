// Stand-in for Valheim's GraphicsSettingsState (assembly_valheim).
public struct GraphicsSettingsState
{
    public ClutterSystem.Quality m_vegetation;
    public int m_ssao;
    public bool m_distantShadows, m_tesselation;
}
