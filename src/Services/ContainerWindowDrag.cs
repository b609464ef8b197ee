/*
 * Lets the player move the container window by left-dragging its empty background, and reset its
 * saved position with a right-click. A drag may need a configured key to be held. OnBeginDrag
 * checks the button, target, key and setting, then records the pointer's local start point and the
 * window's anchored position. OnDrag moves the window by how far the pointer has travelled from
 * that start, and OnEndDrag saves the final position in local settings. The Dragging flag links
 * these calls, so OnDrag and OnEndDrag do nothing unless a drag was accepted.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BetterTweaks.Services;

internal sealed class ContainerWindowDrag : MonoBehaviour,
    IBeginDragHandler,
    IDragHandler,
    IEndDragHandler,
    IPointerClickHandler
{
    internal bool Dragging;
    private Vector2 start;
    private Vector2 origin;

    /// <summary>
    /// True when no drag key is bound (MainKey is None) or the bound shortcut is pressed, so an
    /// unbound key means dragging needs no modifier.
    /// </summary>
    private static bool Modifier()
    {
        KeyboardShortcut shortcut =
            Plugin.Settings.Get<KeyboardShortcut>("Equipment.Container Window", "Container Drag Key");

        return
            shortcut.MainKey is KeyCode.None
            || shortcut.IsPressed();
    }

    /// <summary>
    /// Accepts a press only when it hit nothing, or hit an object with no InventoryGrid and no UI
    /// Selectable among its parents. Drags that start on item slots, buttons or other controls are
    /// left to those controls.
    /// </summary>
    private static bool Background(PointerEventData data) =>
        data.pointerPressRaycast.gameObject == null
        || (data.pointerPressRaycast.gameObject.GetComponentInParent
            <InventoryGrid>() == null
            && data.pointerPressRaycast.gameObject.GetComponentInParent
            <UnityEngine.UI.Selectable>() == null);

    /// <summary>
    /// Maps the pointer's screen position into the local space of the window root's parent, the
    /// same space anchoredPosition uses. It returns false when the point cannot be mapped, and
    /// callers then skip.
    /// </summary>
    private static bool Point(
        PointerEventData data,
        out Vector2 point) =>
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            (RectTransform)ContainerWindow.Root.parent,
            data.position,
            data.pressEventCamera,
            out point);

    public void OnBeginDrag(PointerEventData data)
    {
        // Any failed check leaves Dragging false, so the later OnDrag and OnEndDrag calls of this
        // gesture are ignored.
        if (data.button is not PointerEventData.InputButton.Left
            || !Background(data)
            || !Modifier()
            || !Plugin.Settings.On(
                "Equipment.Container Window",
                "Container Draggable")
            || !Point(data, out start))
            return;

        origin = ContainerWindow.Root.anchoredPosition;
        Dragging = true;
    }

    public void OnDrag(PointerEventData data)
    {
        // The new position is the original anchored position plus the pointer's travel. With
        // origin (100, 50), start (10, 10) and current point (30, -5), the window goes to (120,
        // 35).
        if (Dragging
            && Point(data, out Vector2 point))
            ContainerWindow.SetPosition(
                origin + point - start);
    }

    public void OnEndDrag(PointerEventData data)
    {
        if (!Dragging)
            return;

        Dragging = false;
        // Only the end position is saved, not each intermediate step.
        Plugin.Settings.SetLocal(
            "Equipment.Container Window",
            "Container Position",
            ContainerWindow.Root.anchoredPosition);
    }

    public void OnPointerClick(PointerEventData data)
    {
        // Only writes the setting back to zero; no SetPosition call is made here.
        if (data.button is PointerEventData.InputButton.Right
            && Background(data)
            && Modifier())
            Plugin.Settings.SetLocal(
                "Equipment.Container Window",
                "Container Position",
                Vector2.zero);
    }

    /// <summary>
    /// Clears the flag so a drag cut off by disabling does not leave a stale Dragging state for the
    /// next OnDrag.
    /// </summary>
    private void OnDisable() => Dragging = false;
}
