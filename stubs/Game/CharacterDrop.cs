// Stand-in for Valheim's CharacterDrop, a creature's loot table (assembly_valheim).
using UnityEngine;

public class CharacterDrop : MonoBehaviour { }
