// Stand-in for Valheim's StoreGui (assembly_valheim).
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    static StoreGui instance;
    public GameObject m_rootPanel;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_rootPanel && instance.m_rootPanel.activeSelf;
}
