// Stand-in for Valheim's BiomeSector, the biome of a world sector with its alternative biomes (assembly_valheim).
using System.Collections.Generic;

public class BiomeSector
{
    public class AltBiome
    {
        public string m_forceEnvironment = "";
        public List<EnvEntry> m_addEnvironments = new List<EnvEntry>();
        public List<string> m_blockEnvironments = new List<string>();
    }

    public Heightmap.Biome Biome { get; set; }
    public List<AltBiome> AltBiomes { get; } = new List<AltBiome>();
}
