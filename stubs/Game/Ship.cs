// Stand-in for Valheim's Ship (assembly_valheim).
using UnityEngine;

public class Ship : MonoBehaviour { }
