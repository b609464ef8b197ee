// Stand-in for Valheim's PlayerCustomizaton (assembly_valheim).
using UnityEngine;

public class PlayerCustomizaton : MonoBehaviour
{
    static PlayerCustomizaton instance;
    public GameObject m_barberGui;
    void Awake() => instance = this;
    public static bool IsBarberGuiVisible() => instance && instance.m_barberGui && instance.m_barberGui.activeSelf;
}
