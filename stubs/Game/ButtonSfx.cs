// Stand-in for Valheim's ButtonSfx, the sounds of a UI button (assembly_valheim).
using UnityEngine;

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab, m_sfxPrefabVibrationOnly, m_selectSfxPrefab, m_selectSfxPrefabVibrationOnly, m_enterSfxPrefab, m_enterSfxPrefabVibrationOnly;
}
