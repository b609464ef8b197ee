// Stand-in for Valheim's GuiBar (assembly_valheim): keeps its value and colour, draws nothing.
using UnityEngine;

public class GuiBar : MonoBehaviour
{
    private float m_value;
    private Color m_color = Color.white;

    public void SetValue(float value) => m_value = Mathf.Clamp01(value);
    public void SetColor(Color color) => m_color = color;
    public void ResetColor() => m_color = Color.white;
}
