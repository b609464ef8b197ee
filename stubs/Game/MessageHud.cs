// Stand-in for Valheim's MessageHud (assembly_valheim): keeps the last centre message instead of drawing it.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public string m_centerMessage = "";

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showIconOnly = false) { if (type == MessageType.Center) m_centerMessage = text; }
}
