// Stand-in for Valheim's UIInputHandler: pointer events of a UI element passed to callbacks (assembly_valheim).
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class UIInputHandler : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IPointerEnterHandler
{
    public Action<UIInputHandler> m_onLeftDown, m_onLeftUp, m_onLeftClick, m_onRightDown, m_onPointerEnter;

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftDown?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_onRightDown?.Invoke(this);
    }
    /// <summary>
    /// Right-button releases and clicks raise nothing here, and pointer exit is not handled, unlike
    /// the game's handler.
    /// </summary>
    public void OnPointerUp(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) m_onLeftUp?.Invoke(this); }
    public void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) m_onLeftClick?.Invoke(this); }
    public void OnPointerEnter(PointerEventData eventData) => m_onPointerEnter?.Invoke(this);
}
