// Stand-in for Valheim's BiomeEnvSetup, the environments a biome can have (assembly_valheim).
using System;
using System.Collections.Generic;

[Serializable]
public class BiomeEnvSetup
{
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}
