// Stand-in for Valheim's ParticleMist (assembly_valheim).
using UnityEngine;

public class ParticleMist : MonoBehaviour
{
    ParticleSystem m_ps;
    bool m_haveActiveMist;
    void Awake() => m_ps = GetComponent<ParticleSystem>();
    void Update() => m_haveActiveMist = m_ps && m_ps.particleCount > 0;
}
