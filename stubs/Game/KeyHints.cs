// Stand-in for Valheim's KeyHints (assembly_valheim): shows or hides the hint rows.
using TMPro;
using UnityEngine;

public class KeyHints : MonoBehaviour
{
    public GameObject m_buildHints, m_secondaryAttackKB, m_secondaryAttackGP;
    public TMP_Text m_buildAlternativePlacingKey;

    private void Update() => UpdateHints();

    /// <summary>
    /// This stub sets only the build and secondary-attack rows, while Valheim's KeyHints also
    /// drives combat and other hint rows.
    /// </summary>
    private void UpdateHints()
    {
        Player player = Player.m_localPlayer;
        bool build = player != null && player.InPlaceMode();
        ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
        bool secondary = !build && weapon != null && !string.IsNullOrEmpty(weapon.m_shared.m_secondaryAttack.m_attackAnimation);
        if (m_buildHints != null) m_buildHints.SetActive(build);
        if (m_secondaryAttackKB != null) m_secondaryAttackKB.SetActive(secondary && !ZInput.IsGamepadActive());
        if (m_secondaryAttackGP != null) m_secondaryAttackGP.SetActive(secondary && ZInput.IsGamepadActive());
    }
}
