// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout) and JsonUtility: the GUI draws nothing; a test presses buttons and types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
  public sealed class GUILayoutOption { }
  public static class GUI
  {
    public static void Box(Rect position, string text) { }
  }
  // What a user does in a window: Press(label) clicks the next button drawn with that label, Type(text) enters text into the
  // next text field drawn; without them buttons stay up and fields keep their text. Drawn keeps the labels drawn.
  public static class GUILayout
  {
    static readonly HashSet<string> presses = new HashSet<string>();
    static string typed;
    public static readonly List<string> Drawn = new List<string>();
    public static void Press(string label) => presses.Add(label);
    public static void Type(string text) => typed = text;
    internal static void Reset() { presses.Clear(); typed = null; Drawn.Clear(); }
    public static void Label(string text, params GUILayoutOption[] options) => Drawn.Add(text);
    public static bool Button(string text, params GUILayoutOption[] options) => presses.Remove(text);
    public static string TextField(string text, params GUILayoutOption[] options) { string entered = typed ?? text; typed = null; return entered; }
    public static void BeginHorizontal(params GUILayoutOption[] options) { }
    public static void EndHorizontal() { }
    /// <summary>
    /// The option is an empty object, and every layout call ignores its options; Unity uses them to
    /// size the element.
    /// </summary>
    public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
  }

  public static class JsonUtility
  {
    static FieldInfo[] Fields(Type t) => t.GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => !f.IsNotSerialized && !f.IsInitOnly).ToArray();
    public static string ToJson(object obj) { var sb = new StringBuilder(); if (obj != null) Write(sb, obj); return sb.ToString(); }
    static void Write(StringBuilder sb, object v)
    {
      switch (v)
      {
        case null: sb.Append("null"); break;
        case string s: sb.Append('"'); foreach (var c in s) sb.Append(c == '"' ? "\\\"" : c == '\\' ? "\\\\" : c < ' ' ? "\\u" + ((int)c).ToString("x4") : c.ToString()); sb.Append('"'); break;
        case bool b: sb.Append(b ? "true" : "false"); break;
        case Enum e: sb.Append(Convert.ToInt64(e)); break;
        case float f: sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); break;
        case IConvertible n when v.GetType().IsPrimitive: sb.Append(n.ToString(CultureInfo.InvariantCulture)); break;
        // Lists and arrays fall into this case and are written as objects of their public fields;
        // Unity's JsonUtility writes array and list fields as JSON arrays.
        default:
          sb.Append('{'); bool first = true;
          foreach (var f in Fields(v.GetType())) { if (!first) sb.Append(','); first = false; Write(sb, f.Name); sb.Append(':'); Write(sb, f.GetValue(v)); }
          sb.Append('}'); break;
      }
    }
    public static T FromJson<T>(string json) { int i = 0; return (T)Read(json, ref i, typeof(T)); }
    /// <summary>
    /// This reader does not parse JSON arrays; Unity's FromJson fills array and list fields from
    /// them.
    /// </summary>
    static object Read(string s, ref int i, Type t)
    {
      while (char.IsWhiteSpace(s[i])) i++;
      if (s[i] == '{')
      {
        var o = Activator.CreateInstance(t, true); i++;
        var fields = Fields(t).ToDictionary(f => f.Name);
        while (true)
        {
          while (char.IsWhiteSpace(s[i]) || s[i] == ',') i++;
          if (s[i] == '}') { i++; return o; }
          var key = (string)Read(s, ref i, typeof(string));
          while (char.IsWhiteSpace(s[i]) || s[i] == ':') i++;
          if (fields.TryGetValue(key, out var f)) f.SetValue(o, Read(s, ref i, f.FieldType)); else Read(s, ref i, typeof(object));
        }
      }
      if (s[i] == '"')
      {
        var sb = new StringBuilder(); i++;
        while (s[i] != '"')
        {
          char c = s[i++];
          if (c == '\\') { c = s[i++]; if (c == 'u') { c = (char)Convert.ToInt32(s.Substring(i, 4), 16); i += 4; } }
          sb.Append(c);
        }
        i++; return sb.ToString();
      }
      int start = i; while (i < s.Length && ",} \t\r\n".IndexOf(s[i]) < 0) i++;
      var token = s.Substring(start, i - start);
      if (token == "null") return null;
      if (token == "true" || token == "false") return token == "true";
      if (t.IsEnum) return Enum.ToObject(t, long.Parse(token, CultureInfo.InvariantCulture));
      return Convert.ChangeType(double.Parse(token, CultureInfo.InvariantCulture), t == typeof(object) ? typeof(double) : t, CultureInfo.InvariantCulture);
    }
  }
}
