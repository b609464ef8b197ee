// Stand-in for Valheim's Demister, the mist-clearing field of a wisp (assembly_valheim).
using UnityEngine;

public class Demister : MonoBehaviour
{
    public void Awake() { }
}
