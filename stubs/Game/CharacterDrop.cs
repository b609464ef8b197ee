// Stand-in for Valheim's CharacterDrop, a creature's loot table (assembly_valheim).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; }

    public List<Drop> m_drops = new List<Drop>();

    /// <summary>
    /// Every entry always drops; Valheim rolls each drop's chance.
    /// </summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList() =>
        m_drops.Select(d => new KeyValuePair<GameObject, int>(d.m_prefab, UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1))).ToList();
}
