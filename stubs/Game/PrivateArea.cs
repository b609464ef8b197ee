// Stand-in for Valheim's PrivateArea, the ward (assembly_valheim).
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public Character.Faction m_ownerFaction = Character.Faction.Players;
    public float m_radius = 10f;
    public CircleProjector m_areaMarker;
    /// <summary>
    /// Nothing fills this list, so IsPermitted is always false here, while the game reads the
    /// permitted players from the ward's ZDO.
    /// </summary>
    readonly List<long> m_permitted = new List<long>();
    ZNetView m_nview;
    Piece m_piece;
    float m_connectionUpdateTime;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_piece = GetComponent<Piece>();
        if (m_areaMarker) m_areaMarker.m_radius = m_radius;
        m_allAreas.Add(this);
    }
    void OnDestroy() => m_allAreas.Remove(this);
    bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", false);
    bool IsInside(Vector3 point, float radius) => Vector2.Distance(new Vector2(point.x, point.z), new Vector2(transform.position.x, transform.position.z)) < m_radius + radius;
    bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
}
