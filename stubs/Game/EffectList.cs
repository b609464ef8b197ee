// Stand-in for Valheim's EffectList, a set of effect prefabs spawned together (assembly_valheim).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData { public GameObject m_prefab; }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Ignores scale and variant, which Valheim's Create applies to the spawned effects.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawnerID = default)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
            if (effect != null && effect.m_prefab) created.Add(UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot, baseParent));
        return created.ToArray();
    }
}
