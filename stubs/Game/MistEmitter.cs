// Stand-in for Valheim's MistEmitter (assembly_valheim).
using UnityEngine;

public class MistEmitter : MonoBehaviour
{
    public ParticleSystem m_psystem;
    void Update() { if (m_psystem) m_psystem.Emit(1); }
}
