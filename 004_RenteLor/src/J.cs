using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RenteLor
{
    /// <summary>
    /// 极简 JSON：对象 = Dictionary&lt;string,object&gt;，数组 = List&lt;object&gt;，
    /// 其余为 string / double / bool / null。Parse 遇到非法输入返回 null。
    /// </summary>
    public static class J
    {
        /// <summary>
        /// Invariant culture keeps "1.5" parsing and printing with a dot whatever the machine's
        /// locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static object Parse(string s)
        {
            if (s == null) return null;
            try
            {
                int i = 0;
                object v = Value(s, ref i);
                Ws(s, ref i);
                // Any non-space text after the value fails the parse: "{}x" gives null, while "{}
                // " gives an empty object.
                return i == s.Length ? v : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Return null when the value is not exactly that type, so callers can chain
        /// J.Obj(J.Parse(...)) and test once.
        /// </summary>
        public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }
        public static List<object> Arr(object o) { return o as List<object>; }

        public static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            // A null dictionary or key gives null rather than throwing; a key holding JSON null
            // also gives null, which looks the same as a missing key.
            return d != null && key != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static string S(Dictionary<string, object> d, string key, string def)
        {
            object v = Get(d, key);
            // Objects and arrays give the default; numbers and booleans become text, so a parsed 3
            // gives "3" and true gives "True".
            if (v == null || v is Dictionary<string, object> || v is List<object>) return def;
            return v as string ?? Convert.ToString(v, Inv);
        }

        public static double N(Dictionary<string, object> d, string key, double def)
        {
            object v = Get(d, key);
            if (v is double) return (double)v;
            if (v is bool || v == null) return def;
            double r;
            // Numeric strings are accepted, so "2.5" gives 2.5, and "abc" gives the default.
            if (v is string) return double.TryParse((string)v, NumberStyles.Float, Inv, out r) ? r : def;
            try { return Convert.ToDouble(v, Inv); } catch { return def; }
        }

        public static int I(Dictionary<string, object> d, string key, int def)
        {
            // NaN marks a missing or unusable value; Math.Round rounds halves to even, so 2.5
            // gives 2 and 3.5 gives 4.
            double n = N(d, key, double.NaN);
            return double.IsNaN(n) ? def : (int)Math.Round(n);
        }

        public static bool B(Dictionary<string, object> d, string key, bool def)
        {
            object v = Get(d, key);
            if (v is bool) return (bool)v;
            // Any nonzero number counts as true: 0 gives false, 2 gives true.
            if (v is double) return (double)v != 0;
            if (v is string)
            {
                // Strings are trimmed and lower-cased first, so " TRUE " and "1" give true; other
                // text such as "yes" gives the default.
                string t = ((string)v).Trim().ToLowerInvariant();
                if (t == "true" || t == "1") return true;
                if (t == "false" || t == "0") return false;
            }
            return def;
        }

        public static string Str(object o)
        {
            var sb = new StringBuilder();
            Write(sb, o);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object o)
        {
            if (o == null) { sb.Append("null"); return; }
            if (o is string) { Quote(sb, (string)o); return; }
            if (o is bool) { sb.Append((bool)o ? "true" : "false"); return; }
            // Doubles use the round-trip "R" format so they parse back to the same value; NaN and
            // infinities have no JSON form and are written as null.
            if (o is double || o is float)
            {
                double d = Convert.ToDouble(o, Inv);
                sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", Inv));
                return;
            }
            if (o is int || o is long || o is short || o is byte || o is uint || o is ulong || o is decimal)
            { sb.Append(Convert.ToString(o, Inv)); return; }
            // Dictionaries are tested before IEnumerable because they are enumerable too and would
            // otherwise come out as arrays; strings were handled earlier for the same reason.
            var dict = o as IDictionary;
            if (dict != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry kv in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Quote(sb, Convert.ToString(kv.Key, Inv));
                    sb.Append(':');
                    Write(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }
            var list = o as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object x in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, x);
                }
                sb.Append(']');
                return;
            }
            // Anything else, such as a char or an enum, is written as its quoted string form.
            Quote(sb, Convert.ToString(o, Inv));
        }

        static void Quote(StringBuilder sb, string s)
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
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        static void Ws(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            // Indexing past the end of truncated input throws, and Parse catches it.
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; Ws(s, ref i);
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i);
                    // A trailing comma fails here: in {"a":1,} the character after the comma is
                    // "}" rather than a quote.
                    if (s[i] != '"') throw new FormatException();
                    string k = Text(s, ref i);
                    Ws(s, ref i);
                    if (s[i++] != ':') throw new FormatException();
                    // A repeated key overwrites the earlier value.
                    d[k] = Value(s, ref i);
                    Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i++] == '}') return d;
                    throw new FormatException();
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Ws(s, ref i);
                // A trailing comma in an array ends up in the number branch with an empty run,
                // which double.Parse rejects.
                if (s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Value(s, ref i));
                    Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i++] == ']') return l;
                    throw new FormatException();
                }
            }
            if (c == '"') return Text(s, ref i);
            // Only the prefix is compared, so "truex" matches true, and the leftover "x" then
            // fails the caller's separator or end check.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            // Takes the longest run of sign, digit, dot and exponent characters and lets
            // double.Parse validate it: "1.5e3" gives 1500, while an unexpected character yields
            // an empty run that throws.
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            return double.Parse(s.Substring(st, i - st), NumberStyles.Float, Inv);
        }

        static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        static string Text(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (true)
            {
                // An unterminated string runs past the end and throws.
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
                    case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    // Escaped quotes, backslashes and slashes, and any unknown escape letter, give
                    // the character itself.
                    default: sb.Append(e); break;
                }
            }
        }
    }

    /// <summary>工具结果：{ ok, msg, ...键值 }。</summary>
    public static class R
    {
        public static Dictionary<string, object> Ok(string msg, params object[] kv)
        {
            var d = new Dictionary<string, object>();
            d["ok"] = true;
            d["msg"] = msg;
            // Arguments are read as key/value pairs: Ok("done", "n", 3) gives {ok:true,
            // msg:"done", n:3}; an odd trailing key is dropped, and a key named ok or msg
            // overwrites those fields.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[Convert.ToString(kv[i])] = kv[i + 1];
            return d;
        }

        public static Dictionary<string, object> OkD(string msg, Dictionary<string, object> data)
        {
            var d = Ok(msg);
            // Keys in data are copied last, so they can overwrite ok and msg.
            if (data != null) foreach (var kv in data) d[kv.Key] = kv.Value;
            return d;
        }

        public static Dictionary<string, object> Fail(string msg)
        {
            var d = new Dictionary<string, object>();
            d["ok"] = false;
            d["msg"] = msg;
            return d;
        }
    }
}
