// Stand-in for Valheim's TextsDialog, the list of texts the local player knows (assembly_valheim).
using System.Collections.Generic;
using UnityEngine;

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic, m_text;
        public TextInfo(string topic, string text) { m_topic = topic; m_text = text; }
    }

    readonly List<TextInfo> m_texts = new List<TextInfo>();

    public void UpdateTextsList()
    {
        m_texts.Clear();
        if (Player.m_localPlayer) foreach (KeyValuePair<string, string> text in Player.m_localPlayer.GetKnownTexts()) m_texts.Add(new TextInfo(text.Key, text.Value));
    }
}
