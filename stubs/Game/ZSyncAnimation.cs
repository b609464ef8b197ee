// Stand-in for Valheim's ZSyncAnimation: animator triggers sent through the object's ZNetView (assembly_valheim).
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    ZNetView m_nview;
    Animator m_animator;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_animator = GetComponentInChildren<Animator>();
        m_nview.Register<string>("SetTrigger", RPC_SetTrigger);
    }

    public void SetTrigger(string name) => m_nview.InvokeRPC(ZNetView.Everybody, "SetTrigger", name);

    void RPC_SetTrigger(long sender, string name) { if (m_animator) m_animator.SetTrigger(name); }
}
