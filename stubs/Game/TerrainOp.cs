// Stand-in for Valheim's TerrainOp, a hoe/cultivator piece that changes the ground once placed (assembly_valheim).
using System;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_level, m_raise, m_smooth, m_paintCleared;
        public float m_levelRadius = 2f, m_raiseRadius = 2f, m_raiseDelta, m_smoothRadius = 2f, m_paintRadius = 2f;

        public float GetRadius() => Mathf.Max(Mathf.Max(m_level ? m_levelRadius : 0f, m_raise ? m_raiseRadius : 0f), Mathf.Max(m_smooth ? m_smoothRadius : 0f, m_paintCleared ? m_paintRadius : 0f));

        // Operations travel as the hash of their piece's prefab name; the receiver takes the settings from ObjectDB.
        public static void Serialize(ZPackage pkg, GameObject prefab) => pkg.Write(Utils.GetPrefabName(prefab).GetStableHashCode());
        public static Settings Deserialize(ZPackage pkg) => ObjectDB.instance && ObjectDB.instance.m_terrainOpsByHash.TryGetValue(pkg.ReadInt(), out TerrainOp op) ? op.m_settings : null;
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();

    public void OnPlaced()
    {
        m_onPlacedEffect.Create(transform.position, Quaternion.identity);
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp) comp.ApplyOperation(this);
    }
}
