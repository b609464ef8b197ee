// Stand-in for Valheim's Minimap: explored fog of war and pins (assembly_valheim).
using System.Collections;
using System.Collections.Generic;
using Splatform;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    /// <summary>
    /// Only the Icon values exist in this stub, while Valheim's PinType has more members, such as
    /// Death and Bed.
    /// </summary>
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked, m_doubleSize;
        public long m_ownerID;
        public Sprite m_icon;
        public PlatformUserID m_author;
    }

    public static Minimap instance;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f, m_exploreRadius = 100f;
    public GameObject m_largeRoot, m_sharedMapHint;
    BitArray m_explored, m_exploredOthers;
    Texture2D m_fogTexture;
    bool m_hasGenerated, m_pinUpdateRequired;
    PinData m_namePin;
    readonly List<PinData> m_pins = new List<PinData>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void Start()
    {
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false);
        for (int y = 0; y < m_textureSize; y++) for (int x = 0; x < m_textureSize; x++) m_fogTexture.SetPixel(x, y, Color.white);
        m_hasGenerated = true;
    }

    void Update() { if (m_hasGenerated && Player.m_localPlayer) UpdateExplore(Time.deltaTime, Player.m_localPlayer); }

    public static bool IsOpen() => instance && instance.m_largeRoot && instance.m_largeRoot.activeSelf;

    void UpdateExplore(float dt, Player player)
    {
        Vector3 p = player.transform.position;
        int cx = Mathf.FloorToInt(p.x / m_pixelSize + m_textureSize / 2), cy = Mathf.FloorToInt(p.z / m_pixelSize + m_textureSize / 2);
        int r = Mathf.CeilToInt(m_exploreRadius / m_pixelSize);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) Explore(x, y);
    }

    bool Explore(int x, int y)
    {
        if (m_explored[y * m_textureSize + x]) return false;
        m_explored[y * m_textureSize + x] = true;
        Color fog = m_fogTexture.GetPixel(x, y); fog.r = 0f; m_fogTexture.SetPixel(x, y, fog);
        return true;
    }

    public bool AddSharedMapData(byte[] dataArray)
    {
        // This stub reads only the explored bits, while Valheim's shared map data also begins with
        // a version number and carries shared pins.
        ZPackage pkg = new ZPackage(dataArray);
        int count = pkg.ReadInt();
        bool changed = false;
        for (int i = 0; i < count && i < m_exploredOthers.Length; i++)
            if (pkg.ReadBool() && !m_exploredOthers[i]) { m_exploredOthers[i] = true; changed = true; }
        if (changed) m_fogTexture.Apply();
        return changed;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, PlatformUserID author)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin) { if (m_pins.Remove(pin)) m_pinUpdateRequired = true; }
}
