// Stand-in for Unity UI (RectTransform, UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events) and TextMeshPro (TMPro): layout state, events and no drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
  public sealed class RectTransform : Transform
  {
    Vector2 amin = new Vector2(0.5f, 0.5f), amax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f), sd = new Vector2(100f, 100f);
    Vector2 ParentSize => p is RectTransform r ? r.rect.size : Vector2.zero;
    Vector2 Reference { get { var pr = p is RectTransform r ? r.rect : default; return new Vector2(pr.x, pr.y) + Vector2.Scale(pr.size, amin + Vector2.Scale(amax - amin, piv)); } }
    public Vector2 anchoredPosition { get => (Vector2)lp - Reference; set { var v = Reference + value; lp = new Vector3(v.x, v.y, lp.z); } }
    public Vector2 anchorMin { get => amin; set => Relayout(() => { var a = anchoredPosition; amin = value; anchoredPosition = a; }, amin != value); }
    public Vector2 anchorMax { get => amax; set => Relayout(() => { var a = anchoredPosition; amax = value; anchoredPosition = a; }, amax != value); }
    public Vector2 pivot { get => piv; set => Relayout(() => { var a = anchoredPosition; piv = value; anchoredPosition = a; }, piv != value); }
    public Vector2 sizeDelta { get => sd; set => Relayout(() => sd = value, sd != value); }
    // As in Unity, a rect that changes keeps the anchored positions of the rects under it, so they follow their anchors.
    void Relayout(Action change, bool changed)
    {
      if (!changed) return;
      var kept = GetComponentsInChildren<RectTransform>(true).Where(r => r != this).Select(r => (r, r.anchoredPosition)).ToArray();
      change();
      foreach (var (r, a) in kept) r.anchoredPosition = a;
    }
    public Vector2 offsetMin
    {
      get => anchoredPosition - Vector2.Scale(sd, piv);
      set { var d = value - offsetMin; sd -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - piv); }
    }
    public Vector2 offsetMax
    {
      get => anchoredPosition + Vector2.Scale(sd, Vector2.one - piv);
      set { var d = value - offsetMax; sd += d; anchoredPosition += Vector2.Scale(d, piv); }
    }
    public Rect rect { get { var s = sd + Vector2.Scale(ParentSize, amax - amin); return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y); } }
  }

  public static class RectTransformUtility
  {
    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
    {
      localPoint = default;
      if (cam == null) { localPoint = rect.InverseTransformPoint(screenPoint); return true; }
      var ray = cam.ScreenPointToRay(screenPoint); var n = rect.rotation * Vector3.back; float d = Vector3.Dot(ray.direction, n);
      if (Math.Abs(d) < 1e-6f) return false;
      float t = Vector3.Dot(rect.position - ray.origin, n) / d; if (t < 0f) return false;
      localPoint = rect.InverseTransformPoint(ray.GetPoint(t)); return true;
    }
    public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
    public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
  }
}

namespace UnityEngine.Events
{
  public delegate void UnityAction();
  public class UnityEvent
  {
    readonly List<UnityAction> calls = new List<UnityAction>();
    public void AddListener(UnityAction call) => calls.Add(call);
    public void Invoke() { foreach (var c in calls.ToArray()) c(); }
  }
}

namespace UnityEngine.EventSystems
{
  public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
  public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
  public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
  public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
  public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
  public interface IDragHandler { void OnDrag(PointerEventData eventData); }
  public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
  public interface IDropHandler { void OnDrop(PointerEventData eventData); }

  public abstract class UIBehaviour : MonoBehaviour { }
  // With the standalone input module's part: each frame the mouse that the host sets through StandIn is raycast against
  // the active UI graphics (the last drawn on top), and its buttons become pointer events as Unity sends them: down on
  // press, begin drag once it moves 10 pixels, drag, then up, click on the same handler, drop and end drag on release.
  public class EventSystem : UIBehaviour
  {
    public static EventSystem current { get; set; }
    public GameObject currentSelectedGameObject { get; private set; }
    public int pixelDragThreshold { get; set; } = 10;
    readonly PointerEventData[] pressed = new PointerEventData[3];
    /// <summary>
    /// Only stores the object; Unity also sends deselect and select events.
    /// </summary>
    public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    /// <summary>
    /// Only the first system to enable becomes current, and current goes null when it disables even
    /// if another is enabled; Unity falls back to the next enabled one.
    /// </summary>
    void OnEnable() { if (current == null) current = this; }
    void OnDisable() { if (current == this) current = null; }

    /// <summary>
    /// Every enabled EventSystem runs this, not only current as in Unity.
    /// </summary>
    void Update()
    {
      Vector2 at = Input.mousePosition; GameObject over = null; int top = int.MinValue;
      foreach (var root in Object.live.Values.OfType<GameObject>().Where(g => g.tr.p is null).ToArray()) Raycast(root.tr, at, ref over, ref top);
      for (int b = 0; b < pressed.Length; b++)
      {
        var data = pressed[b];
        if (Input.GetMouseButtonDown(b))
        {
          data = pressed[b] = new PointerEventData(this) { button = (PointerEventData.InputButton)b, position = at, pressPosition = at, pointerPressRaycast = new RaycastResult { gameObject = over } };
          data.pointerPress = Execute<IPointerDownHandler>(Handler<IPointerDownHandler>(over), h => h.OnPointerDown(data)) ?? Handler<IPointerClickHandler>(over);
          data.pointerDrag = Handler<IDragHandler>(over);
        }
        if (data == null) continue;
        bool moved = data.position != at; data.position = at;
        if (data.pointerDrag != null && !data.dragging && (at - data.pressPosition).sqrMagnitude >= pixelDragThreshold * pixelDragThreshold)
        { data.dragging = true; Execute<IBeginDragHandler>(data.pointerDrag, h => h.OnBeginDrag(data)); moved = true; }
        if (data.dragging && moved) Execute<IDragHandler>(data.pointerDrag, h => h.OnDrag(data));
        if (!Input.GetMouseButtonUp(b)) continue;
        Execute<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data));
        // A drag always cancels the click here; Unity cancels it only when the drag target differs
        // from the pressed object.
        if (!data.dragging && data.pointerPress != null && data.pointerPress == Handler<IPointerClickHandler>(over)) Execute<IPointerClickHandler>(data.pointerPress, h => h.OnPointerClick(data));
        if (data.dragging) { Execute<IDropHandler>(Handler<IDropHandler>(over), h => h.OnDrop(data)); Execute<IEndDragHandler>(data.pointerDrag, h => h.OnEndDrag(data)); }
        pressed[b] = null;
      }
    }
    // A canvas with override sorting draws its graphics in its own order, above those of lower orders.
    static void Raycast(Transform t, Vector2 at, ref GameObject over, ref int top, int order = 0)
    {
      if (!t.go.activeInHierarchy) return;
      if (t.go.comps.FirstOrDefault(c => c is Canvas) is Canvas canvas && canvas.overrideSorting) order = canvas.sortingOrder;
      // Hit tests always use no camera, as for an overlay canvas, whatever the render mode, and
      // need no GraphicRaycaster, which Unity requires on the canvas.
      if (t is RectTransform r && order >= top && t.go.comps.Any(c => c is UI.Graphic g && g.raycastTarget && g.enabled) && RectTransformUtility.RectangleContainsScreenPoint(r, at)) { over = t.go; top = order; }
      foreach (var k in t.kids.ToArray()) Raycast(k, at, ref over, ref top, order);
    }
    static bool Receives<T>(Component c) => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled);
    static GameObject Handler<T>(GameObject over)
    {
      for (var t = over != null ? over.transform : null; t is object; t = t.p) if (t.go.comps.Any(Receives<T>)) return t.go;
      return null;
    }
    static GameObject Execute<T>(GameObject target, Action<T> send)
    {
      if (target != null) foreach (var c in target.comps.Where(Receives<T>).ToArray()) send((T)(object)c);
      return target;
    }
  }
  public struct RaycastResult { public GameObject gameObject { get; set; } }
  public class PointerEventData
  {
    public enum InputButton { Left, Right, Middle }
    public PointerEventData(EventSystem eventSystem) { }
    public InputButton button { get; set; }
    public Vector2 position { get; set; }
    public Vector2 pressPosition { get; set; }
    public Camera pressEventCamera { get; set; }
    public RaycastResult pointerPressRaycast { get; set; }
    public GameObject pointerPress { get; set; }
    public GameObject pointerDrag { get; set; }
    public bool dragging { get; set; }
  }
  public class EventTrigger : MonoBehaviour { }
}

namespace UnityEngine.UI
{
  using UnityEngine.Events;
  public class Graphic : UIBehaviour
  {
    public virtual Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => (RectTransform)transform;
  }
  public class MaskableGraphic : Graphic { }
  public class Image : MaskableGraphic
  {
    Sprite over;
    public Sprite sprite { get; set; }
    public Sprite overrideSprite { get => over ?? sprite; set => over = value; }
  }
  public struct Navigation
  {
    public enum Mode { None = 0, Automatic = 3 }
    public Mode mode { get; set; }
  }
  public struct ColorBlock { public Color normalColor { get; set; } }
  public class Selectable : UIBehaviour
  {
    public enum Transition { None, ColorTint }
    public bool interactable { get; set; } = true;
    public Transition transition { get; set; } = Transition.ColorTint;
    public Graphic targetGraphic { get; set; }
    public ColorBlock colors { get; set; } = new ColorBlock { normalColor = Color.white };
    public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
    public void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
  }
  public class Button : Selectable, IPointerClickHandler
  {
    public class ButtonClickedEvent : UnityEvent { }
    public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    internal override void Cloned() => onClick = new ButtonClickedEvent();
    public void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left && interactable && isActiveAndEnabled) onClick.Invoke(); }
  }
  public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
  {
    public enum MovementType { Unrestricted, Elastic, Clamped }
    Vector2 pointerStart, contentStart; bool dragging;
    public RectTransform content { get; set; }
    public RectTransform viewport { get; set; }
    public bool horizontal { get; set; } = true;
    public bool vertical { get; set; } = true;
    public MovementType movementType { get; set; } = MovementType.Elastic;
    public float scrollSensitivity { get; set; } = 1f;
    public bool inertia { get; set; } = true;
    RectTransform View => viewport != null ? viewport : (RectTransform)transform;
    public virtual void OnBeginDrag(PointerEventData eventData)
    {
      if (eventData.button != PointerEventData.InputButton.Left || content == null) return;
      // dragging is set only when the point maps onto the view plane, where Unity starts the drag
      // regardless.
      dragging = RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, eventData.pressEventCamera, out pointerStart);
      contentStart = content.anchoredPosition;
    }
    public virtual void OnDrag(PointerEventData eventData)
    {
      if (!dragging || eventData.button != PointerEventData.InputButton.Left || !RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, eventData.pressEventCamera, out var local)) return;
      Vector2 position = contentStart + (local - pointerStart), old = content.anchoredPosition;
      if (!horizontal) position.x = old.x;
      if (!vertical) position.y = old.y;
      // Elastic and Unrestricted both move the content freely here, with none of the rubber-band
      // resistance, snap-back or inertia of Unity's ScrollRect; scrollSensitivity has no effect,
      // since no scroll events are handled.
      if (movementType == MovementType.Clamped)
      {
        Rect view = View.rect, c = content.rect; Vector2 at = (Vector2)content.localPosition + (position - old), min = at + c.min, max = at + c.max;
        if (c.width > view.width) position.x -= Mathf.Max(0f, min.x - view.xMin) + Mathf.Min(0f, max.x - view.xMax); else position.x = old.x;
        if (c.height > view.height) position.y -= Mathf.Min(0f, max.y - view.yMax) + Mathf.Max(0f, min.y - view.yMin); else position.y = old.y;
      }
      content.anchoredPosition = position;
    }
    public virtual void OnEndDrag(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) dragging = false; }
  }
  public class RectMask2D : UIBehaviour { }
  public class GraphicRaycaster : UIBehaviour { }
}

namespace TMPro
{
  using UnityEngine;
  using UnityEngine.UI;
  public enum TextAlignmentOptions { TopLeft = 257, Center = 514, MidlineLeft = 8705 }
  public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
  public class TMP_Text : MaskableGraphic
  {
    public string text { get; set; } = "";
    public float fontSize { get; set; } = 36f;
    public float fontSizeMin { get; set; } = 18f;
    public float fontSizeMax { get; set; } = 72f;
    public bool enableAutoSizing { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    /// <summary>
    /// An estimate with no font metrics: the width is the longest line's character count times half
    /// the font size, the height is the line count times the font size, and the box is centred on
    /// the rect whatever the alignment, so "ab\nc" at size 36 gives 36 by 72; TextMeshPro measures
    /// the laid-out glyphs.
    /// </summary>
    public Bounds textBounds
    {
      get
      {
        if (string.IsNullOrEmpty(text)) return default;
        var lines = text.Split('\n'); int longest = 0; foreach (var l in lines) longest = Math.Max(longest, l.Length);
        var r = rectTransform.rect;
        return new Bounds(new Vector3(r.x + r.width / 2f, r.y + r.height / 2f, 0f), new Vector3(longest * fontSize * 0.5f, lines.Length * fontSize, 0f));
      }
    }
  }
  public class TextMeshProUGUI : TMP_Text { }
}
