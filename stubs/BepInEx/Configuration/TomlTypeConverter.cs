// Stand-in for BepInEx's TomlTypeConverter (BepInEx.Configuration): the text form of each setting type in the .cfg file.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx.Configuration
{
  // Invariant culture; strings escaped with backslashes; Vector2 as {"x":1.0,"y":2.0}; Color as hex RRGGBBAA; enums by name.
  public static class TomlTypeConverter
  {
    const string Plain = "\\\"'\n\r\t\0\a\b\f\v", Coded = "\\\"'nrt0abfv";

    public static string ConvertToString(object value, Type valueType)
    {
      if (valueType == typeof(string)) return Escape((string)value);
      if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
      if (valueType == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
      if (valueType == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
      if (valueType.IsEnum) return value.ToString();
      if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
      if (valueType == typeof(Vector2)) { var v = (Vector2)value; return "{\"x\":" + Json(v.x) + ",\"y\":" + Json(v.y) + "}"; }
      if (valueType == typeof(Color)) { var c = (Color)value; return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a); }
      // Only these types convert here; BepInEx's converter also handles others, such as byte,
      // long, double, decimal, Vector3, Vector4 and Quaternion.
      throw new InvalidOperationException("Cannot convert from type " + valueType);
    }

    public static object ConvertToValue(string value, Type valueType)
    {
      if (valueType == typeof(string)) return Unescape(value);
      if (valueType == typeof(bool)) return bool.Parse(value);
      if (valueType == typeof(float)) return float.Parse(value, CultureInfo.InvariantCulture);
      if (valueType == typeof(int)) return int.Parse(value, CultureInfo.InvariantCulture);
      if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
      if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
      if (valueType == typeof(Vector2))
      {
        string json = value.Trim();
        if (!json.StartsWith("{") || !json.EndsWith("}")) throw new FormatException("Invalid JSON: " + value);
        return new Vector2(Field(json, "x"), Field(json, "y"));
      }
      if (valueType == typeof(Color))
      {
        string hex = value.Trim('#', ' ');
        // Only six or eight hex digits parse here; BepInEx hands the text to Unity's
        // ColorUtility.TryParseHtmlString, which also accepts short #RGB forms and color names.
        if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgba))
          throw new FormatException("Invalid color string, expected hex #RRGGBBAA");
        if (hex.Length == 6) rgba = rgba << 8 | 0xFF;
        return new Color((rgba >> 24) / 255f, (rgba >> 16 & 0xFF) / 255f, (rgba >> 8 & 0xFF) / 255f, (rgba & 0xFF) / 255f);
      }
      throw new InvalidOperationException("Cannot convert to type " + valueType);
    }

    static string Json(float f) { string s = f.ToString("R", CultureInfo.InvariantCulture); return s.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0 ? s + ".0" : s; }
    static float Field(string json, string name)
    {
      Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*([^,}\\s]+)");
      return m.Success ? float.Parse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture) : 0f;
    }
    static string Hex(float channel) => ((int)Math.Max(0, Math.Min(255, Math.Round(channel * 255f)))).ToString("X2");
    static string Escape(string text)
    {
      if (string.IsNullOrEmpty(text)) return "";
      var b = new StringBuilder();
      foreach (char c in text) { int i = Plain.IndexOf(c); if (i < 0) b.Append(c); else b.Append('\\').Append(Coded[i]); }
      return b.ToString();
    }
    static string Unescape(string text)
    {
      if (string.IsNullOrEmpty(text)) return text;
      var b = new StringBuilder();
      for (int i = 0, k; i < text.Length; i++)
        if (text[i] == '\\' && i + 1 < text.Length && (k = Coded.IndexOf(text[i + 1])) >= 0) { b.Append(Plain[k]); i++; } else b.Append(text[i]);
      return b.ToString();
    }
  }
}
