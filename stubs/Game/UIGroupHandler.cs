// Stand-in for Valheim's UIGroupHandler: a gamepad navigation group that one UI group at a time holds active (assembly_valheim).
using UnityEngine;

public class UIGroupHandler : MonoBehaviour
{
    public int m_groupPriority;
    public GameObject m_enableWhenActiveAndGamepad, m_defaultElement;
    public bool m_setDefaultOnKBM = true, m_resetActiveElementOnStateChange = true;
    bool m_active;

    public bool IsActive => m_active;

    public void SetActive(bool active)
    {
        m_active = active;
        if (m_enableWhenActiveAndGamepad) m_enableWhenActiveAndGamepad.SetActive(active && ZInput.IsGamepadActive());
    }
}
