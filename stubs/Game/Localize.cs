// Stand-in for Valheim's Localize component (assembly_valheim): localizes its text on Awake.
using TMPro;
using UnityEngine;

public class Localize : MonoBehaviour
{
    private void Awake() { TMP_Text text = GetComponent<TMP_Text>(); if (text != null) Localization.instance.Localize(text); }
}
