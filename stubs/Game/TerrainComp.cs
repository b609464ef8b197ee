// Stand-in for Valheim's TerrainComp: a zone's ground height offsets, changed by terrain operations within the raise and lowering limits (assembly_valheim).
using System.Collections.Generic;
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
    static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    public int m_width = 64;
    // Per vertex, row by row from the -x/-z corner, 1 m apart: the offset from the base ground and the resulting height.
    public float[] m_levelDelta, m_heights;

    void Awake() { m_levelDelta = new float[(m_width + 1) * (m_width + 1)]; m_heights = new float[m_levelDelta.Length]; s_instances.Add(this); }
    void OnDestroy() => s_instances.Remove(this);

    public static TerrainComp FindTerrainCompiler(Vector3 pos) =>
        s_instances.Find(c => Mathf.Abs(pos.x - c.transform.position.x) <= c.m_width / 2f && Mathf.Abs(pos.z - c.transform.position.z) <= c.m_width / 2f);

    // The operation goes to the compiler's owner as a package; the stand-in applies it here.
    public void ApplyOperation(TerrainOp op)
    {
        var pkg = new ZPackage(); pkg.Write(op.transform.position); TerrainOp.Settings.Serialize(pkg, op.gameObject);
        pkg.SetPos(0); RPC_ApplyOperation(ZDOMan.GetSessionID(), pkg);
    }

    void RPC_ApplyOperation(long sender, ZPackage pkg)
    {
        Vector3 pos = pkg.ReadVector3();
        TerrainOp.Settings settings = TerrainOp.Settings.Deserialize(pkg);
        if (settings == null) return;
        if (settings.m_level) LevelTerrain(pos, settings.m_levelRadius);
        if (settings.m_raise) RaiseTerrain(pos, settings.m_raiseRadius, settings.m_raiseDelta);
        ApplyToHeightmap();
    }

    bool InRadius(int i, Vector3 pos, float radius)
    {
        float x = transform.position.x + i % (m_width + 1) - m_width / 2f - pos.x, z = transform.position.z + i / (m_width + 1) - m_width / 2f - pos.z;
        return x * x + z * z <= radius * radius;
    }

    void LevelTerrain(Vector3 worldPos, float radius)
    {
        for (int i = 0; i < m_levelDelta.Length; i++) if (InRadius(i, worldPos, radius)) m_levelDelta[i] = Mathf.Clamp(worldPos.y - transform.position.y, -8f, 8f);
    }

    void RaiseTerrain(Vector3 worldPos, float radius, float delta)
    {
        for (int i = 0; i < m_levelDelta.Length; i++) if (InRadius(i, worldPos, radius)) m_levelDelta[i] = Mathf.Clamp(m_levelDelta[i] + delta, -8f, 8f);
    }

    void ApplyToHeightmap()
    {
        for (int i = 0; i < m_heights.Length; i++) m_heights[i] = transform.position.y + Mathf.Clamp(m_levelDelta[i], -8f, 8f);
    }
}
