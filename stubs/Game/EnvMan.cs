// Stand-in for Valheim's EnvMan, the weather manager (assembly_valheim).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Weather is only what SetForceEnvironment picks by name, toggling its particle objects; an
/// unknown name leaves no current environment.
/// </summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    EnvSetup m_currentEnv;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsWet() => instance && instance.m_currentEnv != null && instance.m_currentEnv.m_isWet;
    public static bool IsFreezing() => instance && instance.m_currentEnv != null && instance.m_currentEnv.m_isFreezing;

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector sector) => m_biomes.Find(b => b.m_biome == sector.Biome)?.m_environments;

    public void SetForceEnvironment(string env)
    {
        if (m_currentEnv != null) SetParticleArrayEnabled(m_currentEnv.m_psystems, false);
        m_currentEnv = m_environments.Find(e => e.m_name == env);
        if (m_currentEnv != null) SetParticleArrayEnabled(m_currentEnv.m_psystems, true);
    }

    public void SetParticleArrayEnabled(GameObject[] psystems, bool enabled)
    {
        foreach (GameObject system in psystems) system.SetActive(enabled);
    }
}
