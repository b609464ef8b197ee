/*
 * Activates RecyclingPanel when something is dropped on this UI object, or on pointer release
 * while ZInput reports touch as active.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BetterTweaks.Services;

internal sealed class RecyclingDropTarget : MonoBehaviour, IDropHandler, IPointerUpHandler
{
  public void OnDrop(PointerEventData data)
  {
    RecyclingPanel.Activate();
  }

  public void OnPointerUp(PointerEventData data)
  {
    if (ZInput.IsTouchActive())
    {
      RecyclingPanel.Activate();
    }
  }
}
