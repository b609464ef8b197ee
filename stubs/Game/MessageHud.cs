// Stand-in for Valheim's MessageHud (assembly_valheim).
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}
