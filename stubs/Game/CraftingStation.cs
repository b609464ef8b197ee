// Stand-in for Valheim's CraftingStation, a workbench or forge (assembly_valheim).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Extensions are re-gathered by distance at most once per 2 seconds of frame time;
/// HaveBuildStationInRange checks only name and build range.
/// </summary>
public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true, m_canRepair = true, m_upgrader;
    public Collider m_effectAreaCollider;
    static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    readonly List<StationExtension> m_attachedExtensions = new List<StationExtension>();
    float m_updateExtensionTimer;

    void Start() => m_allStations.Add(this);
    void OnDestroy() => m_allStations.Remove(this);

    void Update()
    {
        m_updateExtensionTimer += Time.deltaTime;
        GetExtensions();
    }

    List<StationExtension> GetExtensions()
    {
        if (m_updateExtensionTimer < 2f) return m_attachedExtensions;
        m_updateExtensionTimer = 0f;
        m_attachedExtensions.Clear();
        foreach (StationExtension extension in StationExtension.m_allExtensions)
            if (Vector3.Distance(extension.transform.position, transform.position) <= extension.m_maxStationDistance) m_attachedExtensions.Add(extension);
        return m_attachedExtensions;
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.Find(station => station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild);
}
