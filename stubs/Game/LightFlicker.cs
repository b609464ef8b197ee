// Stand-in for Valheim's LightFlicker (assembly_valheim): holds a light at its base intensity and fades it over m_ttl.
using UnityEngine;

public class LightFlicker : MonoBehaviour
{
    public float m_ttl;
    private float m_baseIntensity = 1f, m_time;
    private Light m_light;

    private void Awake() { m_light = GetComponent<Light>(); if (m_light != null) m_baseIntensity = m_light.intensity; }

    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_light != null) m_light.intensity = m_baseIntensity * (m_ttl > 0f ? Mathf.Clamp01(1f - m_time / m_ttl) : 1f);
    }
}
