// Stand-in for Valheim's StationExtension (assembly_valheim).
using System.Collections.Generic;
using UnityEngine;

public class StationExtension : MonoBehaviour
{
    public static readonly List<StationExtension> m_allExtensions = new List<StationExtension>();
    public float m_maxStationDistance = 5f;
    void Awake() => m_allExtensions.Add(this);
    void OnDestroy() => m_allExtensions.Remove(this);
}
