// Stand-in for Valheim's Ragdoll, a dead creature's body that drops its loot (assembly_valheim).
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 4f;
    public bool m_dropItems = true;
    public EffectList m_removeEffect = new EffectList();
    ZNetView m_nview;
    float m_time;

    void Awake() => m_nview = GetComponent<ZNetView>();
    void Start() => m_time = 0f;

    /// <summary>
    /// Velocity, the colour values and level are ignored here, while the game pushes the body's
    /// rigidbodies with the velocity and tints its mesh.
    /// </summary>
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop, int level, bool spawnLoot)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_dropItems && spawnLoot && characterDrop) SaveLootList(characterDrop);
        else m_nview.GetZDO().Set(ZDOVars.s_drops, 0, false);
    }

    // The body keeps the creature's loot in its ZDO until SpawnLoot drops it.
    void SaveLootList(CharacterDrop characterDrop)
    {
        ZDO zdo = m_nview.GetZDO();
        var drops = characterDrop.GenerateDropList();
        zdo.Set(ZDOVars.s_drops, drops.Count, false);
        for (int i = 0; i < drops.Count; i++) { zdo.Set("drop_hash" + i, drops[i].Key.name.GetStableHashCode()); zdo.Set("drop_amount" + i, drops[i].Value); }
    }

    void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_time += Time.fixedDeltaTime;
        if (m_time > m_ttl) DestroyNow();
    }

    void DestroyNow()
    {
        SpawnLoot(transform.position);
        m_removeEffect.Create(transform.position, Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
    }

    void SpawnLoot(Vector3 center)
    {
        ZDO zdo = m_nview.GetZDO();
        int drops = zdo.GetInt(ZDOVars.s_drops, 0);
        for (int i = 0; i < drops; i++)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(zdo.GetInt("drop_hash" + i, 0));
            int amount = zdo.GetInt("drop_amount" + i, 1);
            if (prefab) ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, amount, center + Vector3.up * 0.5f, Quaternion.identity);
        }
        zdo.Set(ZDOVars.s_drops, 0, false);
    }
}
