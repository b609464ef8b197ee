// Stand-in for Valheim's TextInput, the text entry dialog (assembly_valheim).
using UnityEngine;

public class TextInput : MonoBehaviour
{
    static TextInput instance;
    public GameObject m_panel;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_panel && instance.m_panel.activeSelf;
}
