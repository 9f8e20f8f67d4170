// Stands in for BepInEx.Configuration.TomlTypeConverter: how setting values are written to and read from the .cfg file.
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static partial class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            // BepInEx also converts Unity's Color, Vector2, Vector3, Vector4 and Quaternion, and
            // it lets plug-ins register more types with AddConverter; this stub accepts only this
            // fixed list, so Bind rejects any other type.
            return type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut)
                || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
                || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte)
                || type == typeof(float) || type == typeof(double) || type == typeof(decimal);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException("Can't write a config value of type " + valueType);
            if (value == null) return "";
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException("Can't read a config value of type " + valueType);
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
        }

        public static string ConvertToString<T>(T value) { return ConvertToString(value, typeof(T)); }
        public static T ConvertToValue<T>(string value) { return (T)ConvertToValue(value, typeof(T)); }

        // Strings are kept on one line: backslashes, line breaks and tabs are written as escapes.
        static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '\\': sb.Append('\\'); break;
                    case '"': sb.Append('"'); break;
                    default: sb.Append('\\').Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
