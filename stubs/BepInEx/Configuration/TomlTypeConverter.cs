// Working replacement of BepInEx's TomlTypeConverter: the text form of each setting type, in the invariant culture.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Turns setting values into single-line text and back, in the invariant culture, for bool,
    /// int, float, string, KeyboardShortcut and enums only, unlike BepInEx, whose converter also
    /// handles other number types, Unity vectors and colours, and converters added at run time.
    /// </summary>
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type) =>
            type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string)
            || type == typeof(KeyboardShortcut) || type.IsEnum;

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (valueType == typeof(int))
            {
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            }
            if (valueType == typeof(float))
            {
                return ((float)value).ToString(CultureInfo.InvariantCulture);
            }
            if (valueType == typeof(string))
            {
                return Escape((string)value ?? "");
            }
            if (valueType == typeof(KeyboardShortcut))
            {
                return ((KeyboardShortcut)value).Serialize();
            }
            if (valueType.IsEnum)
            {
                return value.ToString();
            }
            throw new InvalidOperationException($"Cannot convert from type {valueType}");
        }

        /// <summary>Reads a value of the type from its text; text that does not parse throws.</summary>
        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(bool))
            {
                return bool.Parse(value);
            }
            if (valueType == typeof(int))
            {
                return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (valueType == typeof(float))
            {
                return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (valueType == typeof(string))
            {
                return Unescape(value);
            }
            if (valueType == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(value);
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }
            throw new InvalidOperationException($"Cannot convert to type {valueType}");
        }

        /// <summary>Keeps a string on one line of the file.</summary>
        private static string Escape(string text) =>
            text.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t");

        private static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] != '\\' || i + 1 == text.Length)
                {
                    result.Append(text[i]);
                    continue;
                }
                var next = text[++i];
                result.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
            }
            return result.ToString();
        }
    }
}
