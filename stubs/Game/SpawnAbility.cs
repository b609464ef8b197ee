// Stand-in for Valheim's SpawnAbility, a projectile that spawns creatures (assembly_valheim).
using System.Collections;
using UnityEngine;

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public float m_preSpawnDelay = 2f;
    public EffectList m_preSpawnEffects = new EffectList(), m_spawnEffects = new EffectList();

    /// <summary>
    /// All arguments are ignored here, while the game keeps the owner and weapon for the spawned
    /// creatures.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        => StartCoroutine(Spawn());

    IEnumerator Spawn()
    {
        m_preSpawnEffects.Create(transform.position, transform.rotation);
        yield return new WaitForSeconds(m_preSpawnDelay);
        foreach (GameObject prefab in m_spawnPrefab)
        {
            Instantiate(prefab, transform.position, transform.rotation);
            m_spawnEffects.Create(transform.position, transform.rotation);
            yield return null;
        }
        Destroy(gameObject);
    }
}
