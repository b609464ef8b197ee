// Stand-in for Valheim's ClutterSystem, the grass and vegetation renderer (assembly_valheim).
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public enum Quality { Off, Low, Med, High }
}
