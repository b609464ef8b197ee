// Stand-in for Valheim's Container, a chest whose inventory is kept in its ZDO (assembly_valheim).
using System;
using UnityEngine;

public class Container : MonoBehaviour
{
    /// <summary>
    /// Valheim's setting also has a Group value, which this stub lacks.
    /// </summary>
    public enum PrivacySetting { Private, Public }

    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public Vagon m_wagon;
    Inventory m_inventory;
    ZNetView m_nview;
    Piece m_piece;
    bool m_loading;
    string m_loadedData = "";

    void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
    bool CheckAccess(long playerID) => m_privacy == PrivacySetting.Public || m_piece && m_piece.GetCreator() == playerID;

    void OnContainerChanged() { if (!m_loading && m_nview && m_nview.IsValid() && m_nview.IsOwner()) Save(); }

    void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_loadedData = pkg.GetBase64();
        m_nview.GetZDO().Set("items", m_loadedData);
    }

    bool Load()
    {
        string items = m_nview.GetZDO().GetString("items", "");
        if (items.Length == 0 || items == m_loadedData) return false;
        m_loading = true; m_loadedData = items;
        m_inventory.Load(new ZPackage(Convert.FromBase64String(items)));
        m_loading = false;
        return true;
    }
}
