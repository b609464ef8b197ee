// Stand-in for Valheim's Localization (assembly_valheim): no language files, so $tokens stay as they are.
using System.Collections.Generic;
using TMPro;

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<TMP_Text, string> textMeshStrings = new Dictionary<TMP_Text, string>();

    public string Localize(string text) => text;
    public void Localize(TMP_Text text) { textMeshStrings[text] = text.text; text.text = Localize(text.text); }
}
