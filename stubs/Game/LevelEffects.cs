// Stand-in for Valheim's LevelEffects (assembly_valheim).
using UnityEngine;

public class LevelEffects : MonoBehaviour
{
    public float m_hue, m_saturation, m_value;

    public void GetColorChanges(out float hue, out float saturation, out float value) { hue = m_hue; saturation = m_saturation; value = m_value; }
}
