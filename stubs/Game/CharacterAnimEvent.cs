// Stand-in for Valheim's CharacterAnimEvent, the animation-event receiver on a character's model (assembly_valheim).
using UnityEngine;

/// <summary>
/// Only the shoulder offset by model index and the chain flag work here; CustomFixedUpdate and
/// TrailOff have empty bodies.
/// </summary>
public class CharacterAnimEvent : MonoBehaviour
{
    public bool m_femaleHack;
    public float m_femaleOffset, m_maleOffset;
    public Transform m_leftShoulder, m_rightShoulder;
    Character m_character;
    VisEquipment m_visEquipment;
    bool m_chain;

    void Awake() { m_character = GetComponentInParent<Character>(); m_visEquipment = GetComponentInParent<VisEquipment>(); }
    void FixedUpdate() => CustomFixedUpdate();
    void LateUpdate() => CustomLateUpdate();

    public void CustomFixedUpdate() { }

    public void CustomLateUpdate()
    {
        if (!m_femaleHack || !m_visEquipment) return;
        float offset = m_visEquipment.GetModelIndex() == 1 ? m_femaleOffset : m_maleOffset;
        if (m_leftShoulder) m_leftShoulder.localPosition = new Vector3(-offset, m_leftShoulder.localPosition.y, m_leftShoulder.localPosition.z);
        if (m_rightShoulder) m_rightShoulder.localPosition = new Vector3(offset, m_rightShoulder.localPosition.y, m_rightShoulder.localPosition.z);
    }

    public void Chain() => m_chain = true;
    public void TrailOff() { }
    public bool CanChain() => m_chain;
    public void ResetChain() => m_chain = false;
}
