// Stand-in for Valheim's Vagon, the cart (assembly_valheim).
using UnityEngine;

public class Vagon : MonoBehaviour
{
    ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>();
    public bool InUse() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;
}
