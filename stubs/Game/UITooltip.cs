// Stand-in for Valheim's UITooltip: the topic and text a UI element shows on hover (assembly_valheim).
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    public string m_topic = "", m_text = "";
    public RectTransform m_anchor;

    public void Set(string topic, string text, RectTransform anchor = null) { m_topic = topic; m_text = text; m_anchor = anchor; }
}
