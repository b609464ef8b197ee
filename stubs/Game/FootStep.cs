// Stand-in for Valheim's FootStep, which spawns a character's step effects (assembly_valheim).
using System;
using UnityEngine;

/// <summary>
/// SetEffectCreator has an empty body here.
/// </summary>
public class FootStep : MonoBehaviour
{
    [Serializable]
    public class StepEffect { public GameObject[] m_effectPrefabs = new GameObject[0]; }

    Character m_character;

    void Awake() => m_character = GetComponent<Character>();

    void DoEffect(StepEffect effect, Vector3 point)
    {
        foreach (GameObject prefab in effect.m_effectPrefabs)
            if (prefab) SetEffectCreator(Instantiate(prefab, point, transform.rotation));
    }

    void SetEffectCreator(GameObject effect) { }
}
