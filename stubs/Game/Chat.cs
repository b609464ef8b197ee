// Stand-in for Valheim's Chat window (assembly_valheim).
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;
    public GameObject m_input;

    protected override void Awake() { base.Awake(); instance = this; }
    public bool HasFocus() => m_input && m_input.activeSelf;
}
