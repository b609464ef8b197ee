// Stand-in for Valheim's Hud (assembly_valheim): keeps its state, draws nothing.
using UnityEngine;

public class Hud : MonoBehaviour
{
    public class BuildHud { public bool SearchFieldFocused { get; set; } }

    public static Hud instance;
    public GameObject m_rootObject, m_pieceSelectionWindow, m_radialMenu;
    public RectTransform m_healthPanel, m_gpRoot;
    public BuildHud m_buildUi;
    private bool m_userHidden;
    private float m_eitrFlashTimer;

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
