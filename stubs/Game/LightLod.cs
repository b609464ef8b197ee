// Stand-in for Valheim's LightLod (assembly_valheim): shadow distance settings of a light.
using UnityEngine;

public class LightLod : MonoBehaviour
{
    public bool m_shadowLod = true;
    public float m_shadowDistance = 20f;

    public void Awake() { }
}
