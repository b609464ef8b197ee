// Stand-in for Valheim's UIGamePad, the gamepad button hint of a UI element (assembly_valheim).
using UnityEngine;

public class UIGamePad : MonoBehaviour { }
