// Stand-in for Valheim's UIDragHandler: drag events of a UI element passed to callbacks (assembly_valheim).
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class UIDragHandler : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
{
    public Action<UIDragHandler> m_onBeginDrag, m_onEndDrag, m_onReleasedOn;

    public void OnBeginDrag(PointerEventData eventData) => m_onBeginDrag?.Invoke(this);
    // Unity begins a drag only on an object that takes drag events.
    public void OnDrag(PointerEventData eventData) { }
    public void OnEndDrag(PointerEventData eventData) => m_onEndDrag?.Invoke(this);
    public void OnDrop(PointerEventData eventData) => m_onReleasedOn?.Invoke(this);
}
