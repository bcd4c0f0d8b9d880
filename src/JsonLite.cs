/*
 * A small JSON writer and reader for the local API. Serialize turns the services' answers
 * (dictionaries, lists, arrays, strings, bools, numbers and null) into compact JSON with numbers
 * in invariant culture. ParseFlatObject reads a request body holding one flat JSON object into
 * string values; an empty or unreadable body gives an empty dictionary, so each route's defaults
 * apply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZentaTo
{
    public static class JsonLite
    {
        /// <summary>
        /// Builds the whole text in one StringBuilder that the recursive WriteValue appends to, so
        /// nested dictionaries and lists come out as one compact string with no whitespace.
        /// </summary>
        public static string Serialize(object obj)
        {
            var sb = new StringBuilder();
            WriteValue(sb, obj);
            return sb.ToString();
        }

        /// <summary>
        /// The order of checks matters: string, bool and char must come before the primitive and
        /// IEnumerable branches, and IDictionary before IEnumerable. Otherwise a string would be
        /// written as an array of chars, true as bare True, and a dictionary as an array of
        /// DictionaryEntry values.
        /// </summary>
        private static void WriteValue(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            if (v is string) { WriteString(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            if (v is char) { WriteString(sb, v.ToString()); return; }
            // A float is widened to double before the "R" format, so it may print with more digits
            // than it was written with.
            if (v is double || v is float)
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // NaN and infinity have no JSON form.
                sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "0" : d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            // The && binds first, so this reads (IConvertible and primitive) or decimal: integers
            // and decimals go out bare in invariant culture, e.g. 1.5m gives 1.5 even where the
            // comma is the decimal separator.
            if (v is IConvertible && v.GetType().IsPrimitive || v is decimal)
            {
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
                return;
            }
            IDictionary dict = v as IDictionary;
            if (dict != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Keys of any type are turned into quoted strings, so an int key 3 becomes
                    // "3".
                    WriteString(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    WriteValue(sb, e.Value);
                }
                sb.Append('}');
                return;
            }
            IEnumerable list = v as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteValue(sb, item);
                }
                sb.Append(']');
                return;
            }
            // Anything that is neither a JSON value nor a collection is written as its quoted
            // ToString text.
            WriteString(sb, Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// The index i moves through the text by ref via SkipSpace and ReadString. A malformed
        /// shape returns a new empty dictionary, so keys read before the fault are dropped. A
        /// duplicate key keeps its last value: {"a":1,"a":2} gives a = "2".
        /// </summary>
        public static Dictionary<string, string> ParseFlatObject(string json)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(json)) return result;
            try
            {
                int i = 0;
                SkipSpace(json, ref i);
                // Only an object is accepted; a top-level array or bare value gives an empty
                // result.
                if (json[i] != '{') return result;
                i++;
                SkipSpace(json, ref i);
                if (json[i] == '}') return result;
                while (true)
                {
                    SkipSpace(json, ref i);
                    string key = ReadString(json, ref i);
                    SkipSpace(json, ref i);
                    // Running past the end of a truncated body throws IndexOutOfRangeException,
                    // which the catch turns into an empty result, as it does here for a missing
                    // colon.
                    if (json[i] != ':') return new Dictionary<string, string>();
                    i++;
                    SkipSpace(json, ref i);
                    string value;
                    if (json[i] == '"') value = ReadString(json, ref i);
                    else
                    {
                        // Numbers, true, false and null are kept as their text.
                        int start = i;
                        while (i < json.Length && json[i] != ',' && json[i] != '}' && !char.IsWhiteSpace(json[i])) i++;
                        value = json.Substring(start, i - start);
                        // Nested values are rejected: {"a":[1,2]} scans up to the comma, giving
                        // "[1", which starts with '[' and empties the result.
                        if (value.Length == 0 || value[0] == '{' || value[0] == '[') return new Dictionary<string, string>();
                    }
                    result[key] = value;
                    SkipSpace(json, ref i);
                    // A trailing comma, as in {"a":1,}, loops back to ReadString, which meets '}'
                    // and throws FormatException, so the result is empty.
                    if (json[i] == ',') { i++; continue; }
                    if (json[i] == '}') return result;
                    return new Dictionary<string, string>();
                }
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// May leave i equal to the length; the caller's next s[i] then throws and the parse fails
        /// as a whole.
        /// </summary>
        private static void SkipSpace(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        /// <summary>
        /// Expects i on the opening quote and leaves it just past the closing quote.
        /// </summary>
        private static string ReadString(string s, ref int i)
        {
            if (s[i] != '"') throw new FormatException("Expected a string");
            i++;
            var sb = new StringBuilder();
            while (true)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    // Four hex digits give one UTF-16 unit; digits that are too few or not hex
                    // throw and fail the whole parse.
                    case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    // Escapes such as \" \\ and \/ keep the character after the backslash.
                    default: sb.Append(e); break;
                }
            }
        }
    }
}
