// Stand-in for Valheim's Smelter (assembly_valheim).
using UnityEngine;

public class Smelter : MonoBehaviour
{
    float m_lastTime = -1f;

    /// <summary>
    /// Only local frame time is counted here, while the game keeps the last time in the ZDO, so
    /// time spent unloaded still counts.
    /// </summary>
    double GetDeltaTime()
    {
        float now = Time.time, last = m_lastTime < 0f ? now : m_lastTime;
        m_lastTime = now;
        return now - last;
    }
}
