// Stand-in for Valheim's EnvSetup, one weather environment (assembly_valheim).
using System;
using UnityEngine;

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet, m_isFreezing;
    public GameObject[] m_psystems = new GameObject[0];
}
