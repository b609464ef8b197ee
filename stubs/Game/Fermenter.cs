// Stand-in for Valheim's Fermenter (assembly_valheim).
using UnityEngine;

public class Fermenter : MonoBehaviour
{
    float m_startTime = -1f;

    double GetFermentationTime() => m_startTime < 0f ? -1.0 : Time.time - m_startTime;
}
