// Stand-in for Valheim's CircleProjector, the ring drawn around a ward (assembly_valheim).
using UnityEngine;

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}
