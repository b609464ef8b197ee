// Stand-in for Valheim's Smoke (assembly_valheim).
using UnityEngine;

public class Smoke : MonoBehaviour { }
