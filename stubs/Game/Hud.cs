// Stand-in for Valheim's Hud (assembly_valheim): keeps its state, draws nothing.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps the Hud's state but draws nothing. Unlike the game's Hud, which refreshes its health,
/// stamina and status displays as play goes on, Update here only counts the eitr flash down and
/// shows or hides the root by the user's hide flag.
/// </summary>
public class Hud : MonoBehaviour
{
    public class BuildHud { public bool SearchFieldFocused { get; set; } }

    public static Hud instance;
    public GameObject m_rootObject, m_pieceSelectionWindow, m_radialMenu;
    public RectTransform m_healthPanel, m_gpRoot;
    public BuildHud m_buildUi;
    private bool m_userHidden;
    private float m_eitrFlashTimer;

    // The game's scene holds the Hud on its canvas. Create builds the part that is read: the root with the health panel, the
    // gamepad key hints and the hotkey bar, whose element prefab (an asset outside the scene) has the icon, labels, marks and durability bar of one slot.
    public static Hud Create()
    {
        var o = new GameObject("hud", typeof(RectTransform)); o.SetActive(false);
        var hud = o.AddComponent<Hud>(); var root = Node<RectTransform>("root", o.transform, Vector2.zero, new Vector2(1920, 1080));
        hud.m_rootObject = root.gameObject;
        hud.m_healthPanel = Node<RectTransform>("HealthPanel", root, new Vector2(20, 20), new Vector2(120, 120));
        hud.m_gpRoot = Node<RectTransform>("KeyHints", root, new Vector2(160, 20), new Vector2(80, 120));
        var bar = Node<HotkeyBar>("HotKeyBar", root, new Vector2(20, 1000), new Vector2(600, 70));
        var element = Node<Button>("ElementPrefab", null, Vector2.zero, new Vector2(64, 64), typeof(Image)).gameObject;
        Node<Image>("icon", element.transform, Vector2.zero, new Vector2(64, 64)); Node<GuiBar>("durability", element.transform, Vector2.zero, new Vector2(64, 6));
        foreach (string label in new[] { "binding", "amount" }) Node<TextMeshProUGUI>(label, element.transform, Vector2.zero, new Vector2(64, 20));
        foreach (string mark in new[] { "equiped", "queued", "selected" }) Node<Image>(mark, element.transform, Vector2.zero, new Vector2(64, 64));
        bar.m_elementPrefab = element;
        o.SetActive(true);
        return hud;
    }

    static T Node<T>(string name, Transform parent, Vector2 position, Vector2 size, params Type[] more) where T : Component
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false); rect.pivot = rect.anchorMin = rect.anchorMax = Vector2.zero; rect.anchoredPosition = position; rect.sizeDelta = size;
        foreach (Type type in more) rect.gameObject.AddComponent(type);
        return rect.GetComponent<T>() ?? rect.gameObject.AddComponent<T>();
    }

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update()
    {
        m_eitrFlashTimer = Mathf.Max(0f, m_eitrFlashTimer - Time.deltaTime);
        if (m_rootObject != null) m_rootObject.SetActive(!m_userHidden);
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow != null && instance.m_pieceSelectionWindow.activeSelf;
    public static bool InRadial() => instance != null && instance.m_radialMenu != null && instance.m_radialMenu.activeSelf;
    public void EitrBarEmptyFlash() => m_eitrFlashTimer = 0.5f;
}
