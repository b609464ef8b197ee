// Stand-in for Valheim's VisEquipment: attaches the models of a character's equipped items to its joints (assembly_valheim).
// AttachItem and AttachArmor are internal: src names them (nameof) and also finds them as non-public (Game.csproj grants BetterTweaks the internals).
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand, m_rightHand, m_helmet, m_backTool;
    public SkinnedMeshRenderer m_bodyModel;
    ZNetView m_nview;
    LODGroup m_lodGroup;
    int m_rightItem, m_leftItem, m_leftItemVariant, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_shoulderItemVariant, m_shoulderItemQuality, m_utilityItem;
    int m_currentRightItemHash, m_currentLeftItemHash, m_currentHelmetItemHash, m_currentChestItemHash, m_currentLegItemHash, m_currentShoulderItemHash, m_currentUtilityItemHash;
    GameObject m_rightItemInstance, m_leftItemInstance, m_helmetItemInstance;
    List<GameObject> m_chestItemInstances, m_legItemInstances, m_shoulderItemInstances, m_utilityItemInstances;

    void Awake() { m_nview = GetComponentInParent<ZNetView>(); m_lodGroup = GetComponentInChildren<LODGroup>(); }
    void Update() => CustomUpdate();

    public int GetModelIndex() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt("ModelIndex") : 0;
    public void SetRightItem(string name) => m_rightItem = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
    public void SetLeftItem(string name, int variant) { m_leftItem = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode(); m_leftItemVariant = variant; }
    public void SetHelmetItem(int hash) => m_helmetItem = hash;
    public void SetChestItem(int hash) => m_chestItem = hash;
    public void SetLegItem(int hash) => m_legItem = hash;
    public void SetShoulderItem(int hash, int variant, int quality) { m_shoulderItem = hash; m_shoulderItemVariant = variant; m_shoulderItemQuality = quality; }

    public void SetUtilityItem(string name) => m_utilityItem = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    public void CustomUpdate() => UpdateEquipmentVisuals();

    /// <summary>
    /// Equipped hashes are never read from or written to the ZDO here, so gear shows only where the
    /// setters are called locally, while the game syncs it to other peers through the ZDO.
    /// </summary>
    void UpdateEquipmentVisuals()
    {
        bool changed = SetItem(ref m_currentRightItemHash, m_rightItem, 0, m_rightHand, ref m_rightItemInstance)
            | SetItem(ref m_currentLeftItemHash, m_leftItem, m_leftItemVariant, m_leftHand, ref m_leftItemInstance)
            | SetItem(ref m_currentHelmetItemHash, m_helmetItem, 0, m_helmet, ref m_helmetItemInstance)
            | SetArmor(ref m_currentChestItemHash, m_chestItem, 0, 1, ref m_chestItemInstances)
            | SetArmor(ref m_currentLegItemHash, m_legItem, 0, 1, ref m_legItemInstances)
            | SetArmor(ref m_currentShoulderItemHash, m_shoulderItem, m_shoulderItemVariant, m_shoulderItemQuality, ref m_shoulderItemInstances)
            | SetArmor(ref m_currentUtilityItemHash, m_utilityItem, 0, 1, ref m_utilityItemInstances);
        if (changed) UpdateLodgroup();
    }

    bool SetItem(ref int current, int hash, int variant, Transform joint, ref GameObject instance)
    {
        if (current == hash) return false;
        if (instance) Destroy(instance);
        current = hash; instance = AttachItem(hash, variant, joint);
        return true;
    }

    bool SetArmor(ref int current, int hash, int variant, int quality, ref List<GameObject> instances)
    {
        if (current == hash) return false;
        if (instances != null) foreach (GameObject o in instances) Destroy(o);
        current = hash; instances = AttachArmor(hash, variant, quality);
        return true;
    }

    // Instantiates the item prefab's "attach" child (or "attach_back" for a back attach) under the joint.
    internal GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false, int quality = 1)
    {
        // variant, enableEquipEffects and quality are ignored here, while the game applies the
        // item's variant style and can turn off its equip effects.
        GameObject prefab = itemHash == 0 || !ObjectDB.instance || !joint ? null : ObjectDB.instance.GetItemPrefab(itemHash);
        Transform attach = prefab ? prefab.transform.Find(backAttach ? "attach_back" : "attach") : null;
        return attach ? Instantiate(attach.gameObject, joint) : null;
    }

    // Instantiates each "attach_skin" child of the item prefab on the body.
    internal List<GameObject> AttachArmor(int itemHash, int variant, int quality)
    {
        // variant and quality are ignored here and the skins keep their own bones, while the game
        // binds each skinned mesh to the body model's bones.
        GameObject prefab = itemHash == 0 || !ObjectDB.instance ? null : ObjectDB.instance.GetItemPrefab(itemHash);
        if (!prefab) return null;
        var instances = new List<GameObject>();
        for (int i = 0; i < prefab.transform.childCount; i++)
            if (prefab.transform.GetChild(i).name.StartsWith("attach_skin")) instances.Add(Instantiate(prefab.transform.GetChild(i).gameObject, transform));
        return instances;
    }

    // The stand-in LODGroup keeps no renderer levels to rebuild.
    void UpdateLodgroup() { }
}
