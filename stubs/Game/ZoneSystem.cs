// Stand-in for Valheim's ZoneSystem: 64 m zones, the loaded zones' time to live, and the world's global keys (assembly_valheim).
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public const float m_zoneSize = 64f;
    public static ZoneSystem instance;
    public float m_zoneTTL = 4f;
    // Loaded zones and the time each has had no instance in it; the server loads the local player's zone.
    public readonly Dictionary<Vector2s, float> m_zones = new Dictionary<Vector2s, float>();
    readonly HashSet<string> m_globalKeys = new HashSet<string>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || !ZNetScene.instance) return;
        if (Player.m_localPlayer) m_zones.TryAdd(GetZone(Player.m_localPlayer.transform.position), 0f);
        UpdateTTL(Time.deltaTime);
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + m_zoneSize / 2f) / m_zoneSize), Mathf.FloorToInt((point.z + m_zoneSize / 2f) / m_zoneSize));

    // A zone with an instance in it is kept; one left empty longer than m_zoneTTL unloads.
    public void UpdateTTL(float dt)
    {
        foreach (Vector2s zone in new List<Vector2s>(m_zones.Keys))
        {
            float ttl = ZNetScene.instance.HaveInstanceInSector(zone) ? 0f : m_zones[zone] + dt;
            if (ttl > m_zoneTTL) m_zones.Remove(zone); else m_zones[zone] = ttl;
        }
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
}
