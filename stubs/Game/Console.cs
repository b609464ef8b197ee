// Stand-in for Valheim's Console, the F5 command console (assembly_valheim).
using UnityEngine;

public class Console : Terminal
{
    public static Console instance;
    public GameObject m_chatWindow;

    protected override void Awake() { base.Awake(); instance = this; }
    public static bool IsVisible() => instance && instance.m_chatWindow && instance.m_chatWindow.activeSelf;
}
