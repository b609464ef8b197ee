/*
 * Lets the player drag the equipment slot panel and the ammo slot panel with the left mouse
 * button, if a setting allows it and an optional key is held. Each drag handler records where the
 * pointer started and where the panel was in OnBeginDrag. OnDrag moves the panel by how far the
 * pointer has moved, and OnEndDrag saves the final position as a local setting.
 * SlotPanelScrollRect checks the same equipment settings and the static SlotPanelDrag.Dragging
 * flag, so a panel drag does not also scroll the content.
 */
using BepInEx.Configuration;
using BetterTweaks.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterTweaks.Services;

internal sealed class SlotPanelScrollRect : ScrollRect
{
  public override void OnBeginDrag(PointerEventData data)
  {
    Settings settings = Plugin.Settings;
    KeyboardShortcut drag = settings.Get<KeyboardShortcut>("Equipment.Equipment Panel", "Equipment Panel Drag Key");
    // With no drag key bound, every drag moves the panel, so the scroll rect never starts its own
    // drag while dragging is enabled.
    if (settings.On("Equipment.Equipment Panel", "Equipment Panel Draggable") &&
      (drag.MainKey == KeyCode.None || drag.IsPressed()))
      return;

    base.OnBeginDrag(data);
  }

  public override void OnDrag(PointerEventData data)
  {
    if (SlotPanelDrag.Dragging)
      return;

    base.OnDrag(data);
  }
}

internal sealed class AmmoSlotPanelDrag : MonoBehaviour,
  IBeginDragHandler, IDragHandler, IEndDragHandler
{
  /// <summary>
  /// Static, so every instance shares it; it is set only after a drag starts successfully, and
  /// OnDrag and OnEndDrag check it.
  /// </summary>
  internal static bool Dragging;

  private Vector2 start;
  private Vector2 origin;

  private RectTransform Rect => (RectTransform)transform;

  /// <summary>
  /// Converts the pointer into the parent's local space, so the offset from start does not depend
  /// on the panel's own movement.
  /// </summary>
  private bool Point(PointerEventData data, out Vector2 point) =>
    RectTransformUtility.ScreenPointToLocalPointInRectangle(
      (RectTransform)transform.parent, data.position, data.pressEventCamera, out point);

  public void OnBeginDrag(PointerEventData data)
  {
    if (data.button != PointerEventData.InputButton.Left ||
      !Plugin.Settings.On("Interface", "Drag Ammo Slot Panel"))
      return;

    KeyboardShortcut drag = Plugin.Settings.Get<KeyboardShortcut>("Interface", "Ammo Slot Panel Drag Key");
    if (drag.MainKey != KeyCode.None && !drag.IsPressed())
      return;
    if (!Point(data, out start))
      return;

    origin = Rect.anchoredPosition;
    Dragging = true;
  }

  public void OnDrag(PointerEventData data)
  {
    if (!Dragging || !Point(data, out Vector2 point))
      return;

    // Example: origin (100, 50), start (10, 10) and pointer (30, 5) give (120, 45).
    Rect.anchoredPosition = origin + point - start;
  }

  public void OnEndDrag(PointerEventData data)
  {
    if (!Dragging)
      return;

    Dragging = false;
    Plugin.Settings.SetLocal("Interface", "Ammo Slot Panel Position",
      Rect.anchoredPosition);
  }

  private void OnDisable() => Dragging = false;
}

internal sealed class SlotPanelDrag : MonoBehaviour,
  IBeginDragHandler, IDragHandler, IEndDragHandler
{
  internal static bool Dragging;

  private Vector2 start;
  private Vector2 origin;

  public void OnBeginDrag(PointerEventData data)
  {
    Settings settings = Plugin.Settings;
    if (data.button != PointerEventData.InputButton.Left ||
      !settings.On("Equipment.Equipment Panel", "Equipment Panel Draggable"))
      return;

    KeyboardShortcut drag = settings.Get<KeyboardShortcut>("Equipment.Equipment Panel", "Equipment Panel Drag Key");
    if (drag.MainKey != KeyCode.None && !drag.IsPressed())
      return;

    if (!Point(data, out start))
      return;

    origin = SlotPanel.Position;
    Dragging = true;
  }

  private static bool Point(PointerEventData data, out Vector2 position) =>
    RectTransformUtility.ScreenPointToLocalPointInRectangle(
      SlotPanel.LayoutParent, data.position, data.pressEventCamera, out position);

  public void OnDrag(PointerEventData data)
  {
    if (!Dragging || !Point(data, out Vector2 point))
      return;

    Vector2 delta = origin + point - start;
    // The y component is negated here and negated again before saving in OnEndDrag.
    SlotPanel.SetPosition(new Vector2(delta.x, -delta.y));
  }

  public void OnEndDrag(PointerEventData data)
  {
    if (!Dragging)
      return;

    Dragging = false;
    Vector2 value = SlotPanel.Position;
    Plugin.Settings.SetLocal("Equipment.Equipment Panel", "Equipment Panel Position", new Vector2(value.x, -value.y));
  }

  /// <summary>
  /// Clears the shared flag if the panel is disabled mid-drag, because OnEndDrag may then never run
  /// and the scroll rect would keep ignoring drags.
  /// </summary>
  private void OnDisable() => Dragging = false;
}
