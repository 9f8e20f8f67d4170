/*
 * Parses a JSON string into nested Dictionary<string, object>, List<object>, string, double, bool
 * and null values, using a recursive scanner that moves one shared index through the text. Parse
 * is the only way into the scanner. The typed accessors then read a key from a parsed object and
 * return a default, instead of failing, when the object, key or value type does not fit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalbeBex.Compat
{
    /// <summary>
    /// Just enough JSON for the data a mod hands over: objects, arrays, strings, numbers, booleans
    /// and null. Parse returns null on anything it cannot read. Numbers parse as double; accessors
    /// convert.
    /// </summary>
    public static class Json
    {
        public static object Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            int i = 0;
            try { return Value(s, ref i); }
            catch { return null; }
        }

        /// <summary>
        /// Returns null unless the value under key is itself an object.
        /// </summary>
        public static Dictionary<string, object> Obj(object o, string key)
            => o is Dictionary<string, object> d && d.TryGetValue(key, out var v) ? v as Dictionary<string, object> : null;

        /// <summary>
        /// A missing key or a non-array value gives a new empty list, so callers can loop or read
        /// Count without a null check.
        /// </summary>
        public static List<object> Arr(object o, string key)
            => (o is Dictionary<string, object> d && d.TryGetValue(key, out var v) && v is List<object> l)
               ? l : new List<object>();

        /// <summary>
        /// Non-null values are converted with the invariant culture, so the number 1.5 reads as
        /// "1.5"; a missing or null value gives an empty string.
        /// </summary>
        public static string Str(object o, string key)
            => o is Dictionary<string, object> d && d.TryGetValue(key, out var v) && v != null
               ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";

        /// <summary>
        /// Only a parsed double counts; a number stored as text, such as "3", gives the default.
        /// </summary>
        public static double Num(object o, string key, double def = 0)
            => o is Dictionary<string, object> d && d.TryGetValue(key, out var v) && v is double n ? n : def;

        public static bool Bool(object o, string key, bool def = false)
            => o is Dictionary<string, object> d && d.TryGetValue(key, out var v) && v is bool b ? b : def;

        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        /// <summary>
        /// Dispatches on the first non-space character: '{' for an object, '[' for an array, '"'
        /// for a string, then the literals true, false and null, and anything else as a number.
        /// </summary>
        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            char c = s[i];
            if (c == '{')
            {
                var o = new Dictionary<string, object>();
                i++; Ws(s, ref i);
                if (s[i] == '}') { i++; return o; }
                for (;;)
                {
                    Ws(s, ref i);
                    string k = Str(s, ref i);
                    Ws(s, ref i); i++;                 // :
                    o[k] = Value(s, ref i);
                    Ws(s, ref i);
                    // After each member a comma continues the loop; any other character is
                    // consumed as the closing brace.
                    if (s[i] == ',') { i++; continue; }
                    i++; return o;                     // }
                }
            }
            if (c == '[')
            {
                var a = new List<object>();
                i++; Ws(s, ref i);
                if (s[i] == ']') { i++; return a; }
                for (;;) { a.Add(Value(s, ref i)); Ws(s, ref i); if (s[i] == ',') { i++; continue; } i++; return a; }
            }
            if (c == '"')  return Str(s, ref i);
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0)  { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0)  { i += 4; return null; }
            // A number is the longest run of sign, digit, point and exponent characters, so
            // "-1.5e3" gives -1500; a run TryParse rejects yields 0.
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            double.TryParse(s.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture, out var num);
            return num;
        }

        /// <summary>
        /// Starts on the opening quote and leaves i just past the closing one, decoding escapes on
        /// the way. An unknown escape keeps its character, so "\q" becomes "q".
        /// </summary>
        static string Str(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;                                       // opening quote
            while (s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                        i += 4; break;
                    case '/': case '"': case '\\': sb.Append(e); break;
                    default:  sb.Append(e); break;
                }
            }
            i++;                                       // closing quote
            return sb.ToString();
        }
    }
}
