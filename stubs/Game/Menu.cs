// Stand-in for Valheim's Menu (assembly_valheim).
using UnityEngine;

public class Menu : MonoBehaviour
{
    static Menu instance;
    public GameObject m_root;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_root && instance.m_root.activeSelf;
}
