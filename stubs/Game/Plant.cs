// Stand-in for Valheim's Plant (assembly_valheim).
using UnityEngine;

public class Plant : MonoBehaviour
{
    public float m_growRadius = 0.5f;
}
