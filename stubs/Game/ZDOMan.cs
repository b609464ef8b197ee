// Stand-in for Valheim's ZDOMan: this session's network objects by id and by zone sector (assembly_valheim). No ZDO sync between peers.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    const int SectorWidth = 512;
    public static ZDOMan instance;
    readonly long m_sessionID;
    uint m_nextUid = 1;
    internal readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorWidth * SectorWidth];

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public static long GetSessionID() => instance?.m_sessionID ?? 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash); zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo; AddToSector(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        RemoveFromSector(zdo); zdo.m_valid = false;
    }

    // Sends the ZDO to one peer at once in the game; the stand-in keeps ZDOs in their own session.
    public void ForceSendZDO(long peerID, ZDOID id) { }

    int SectorIndex(ZDO zdo)
    {
        Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
        int x = zone.x + SectorWidth / 2, y = zone.y + SectorWidth / 2;
        return x < 0 || y < 0 || x >= SectorWidth || y >= SectorWidth ? -1 : y * SectorWidth + x;
    }
    internal void AddToSector(ZDO zdo) { int i = SectorIndex(zdo); if (i >= 0) (m_objectsBySector[i] ??= new List<ZDO>()).Add(zdo); }
    internal void RemoveFromSector(ZDO zdo) { int i = SectorIndex(zdo); if (i >= 0) m_objectsBySector[i]?.Remove(zdo); }
}
