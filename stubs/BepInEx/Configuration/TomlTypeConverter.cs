/*
 * Stand-in for the mod loader's TomlTypeConverter: turns setting values into the text written
 * after `Key = ` in a config file and back. Handles bool (`true`/`false`), the number types
 * (invariant culture), string (backslash, newline, carriage return and tab escaped as \\ \n \r \t),
 * enums (member names, `A, B` for flags; read case-insensitively), KeyboardShortcut
 * (`C + LeftShift`) and Color (hex RRGGBBAA). Text that does not convert throws FormatException
 * (or the parser's own exception).
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration;

public static class TomlTypeConverter
{
    private static readonly Type[] NumberTypes =
    {
        typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
        typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal)
    };

    /// <summary>
    /// In this stub only bool, string, enums, KeyboardShortcut, Color and the listed number types
    /// convert, so Bind of a Vector2, Vector3, Vector4 or Quaternion setting throws
    /// ArgumentException here, unlike the mod loader, which also converts those Unity types (as
    /// JSON).
    /// </summary>
    public static bool CanConvert(Type type) =>
        type == typeof(bool) || type == typeof(string) || type.IsEnum || type == typeof(KeyboardShortcut) ||
        type == typeof(Color) || Array.IndexOf(NumberTypes, type) >= 0;

    public static string ConvertToString(object value, Type valueType)
    {
        if (!CanConvert(valueType)) throw new ArgumentException($"Type {valueType.Name} is not supported by the config system.");
        if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
        if (valueType == typeof(string)) return Escape((string)value ?? string.Empty);
        if (valueType.IsEnum) return value.ToString();
        if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
        if (valueType == typeof(Color))
        {
            var c = (Color)value;
            return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
        }
        return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
    }

    public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

    public static object ConvertToValue(string value, Type valueType)
    {
        if (!CanConvert(valueType)) throw new ArgumentException($"Type {valueType.Name} is not supported by the config system.");
        if (value == null) throw new FormatException("No value.");
        if (valueType == typeof(bool)) return bool.Parse(value.Trim());
        if (valueType == typeof(string)) return Unescape(value);
        if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
        if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
        if (valueType == typeof(Color))
        {
            string hex = value.Trim().TrimStart('#');
            if (hex.Length != 6 && hex.Length != 8) throw new FormatException($"\"{value}\" is not a colour (RRGGBBAA).");
            float Channel(int i) => i < hex.Length ? int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber) / 255f : 1f;
            return new Color(Channel(0), Channel(2), Channel(4), Channel(6));
        }
        return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
    }

    private static string Hex(float channel) => ((int)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f)).ToString("X2");

    private static string Escape(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            switch (c)
            {
                case '\\': result.Append("\\\\"); break;
                case '\n': result.Append("\\n"); break;
                case '\r': result.Append("\\r"); break;
                case '\t': result.Append("\\t"); break;
                default: result.Append(c); break;
            }
        }
        return result.ToString();
    }

    private static string Unescape(string text)
    {
        var result = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c != '\\' || i + 1 == text.Length)
            {
                result.Append(c);
                continue;
            }
            char next = text[++i];
            result.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
        }
        return result.ToString();
    }
}
