// Stand-in for Valheim's Fireplace, a fire or torch piece (assembly_valheim).
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject, m_enabledObjectLow, m_enabledObjectHigh;
    public bool m_infiniteFuel;

    public void Awake() { }
}
