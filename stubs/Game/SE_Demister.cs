// Stand-in for Valheim's SE_Demister (assembly_valheim).
using UnityEngine;

public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
}
