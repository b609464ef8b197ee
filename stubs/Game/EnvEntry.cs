// Stand-in for Valheim's EnvEntry, a weighted environment choice of a biome (assembly_valheim).
using System;

[Serializable]
public class EnvEntry
{
    public string m_environment = "";
    public float m_weight = 1f;
}
