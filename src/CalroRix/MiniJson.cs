using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CalroRix
{
    // =========================================================================
    //  Minimal JSON reader for Home Assistant's answers.
    //
    //  Objects become Dictionary<string, object>, arrays List<object>,
    //  numbers double, and true / false / null bool and null. Malformed text
    //  throws FormatException.
    // =========================================================================
    internal static class MiniJson
    {
        public static object Parse(string json)
        {
            Reader r = new Reader(json ?? "");
            object value = r.Value();
            r.SkipWhite();
            if (!r.AtEnd) { throw r.Fail("text after the value"); }
            return value;
        }

        /// <summary>The member, or null when it is absent or o is not an object.</summary>
        public static object Get(object o, string key)
        {
            Dictionary<string, object> d = o as Dictionary<string, object>;
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static string GetString(object o, string key) { return Get(o, key) as string; }

        /// <summary>A number member as int, else the fallback (HA's brightness is null while a light is off).</summary>
        public static int GetInt(object o, string key, int fallback)
        {
            object v = Get(o, key);
            return v is double ? (int)(double)v : fallback;
        }

        public static List<object> GetArray(object o, string key) { return Get(o, key) as List<object>; }

        public static List<object> AsArray(object o) { return o as List<object>; }

        private sealed class Reader
        {
            private readonly string _s;
            private int _i;

            public Reader(string s) { _s = s; }

            public bool AtEnd { get { return _i >= _s.Length; } }

            public FormatException Fail(string what) { return new FormatException("JSON: " + what + " at " + _i); }

            public void SkipWhite()
            {
                while (!AtEnd && char.IsWhiteSpace(_s[_i])) { _i++; }
            }

            public object Value()
            {
                SkipWhite();
                if (AtEnd) { throw Fail("unexpected end"); }
                char c = _s[_i];
                if (c == '{') { return Object(); }
                if (c == '[') { return Array(); }
                if (c == '"') { return String(); }
                if (Word("true")) { return true; }
                if (Word("false")) { return false; }
                if (Word("null")) { return null; }
                return Number();
            }

            private bool Word(string w)
            {
                if (string.CompareOrdinal(_s, _i, w, 0, w.Length) != 0) { return false; }
                _i += w.Length;
                return true;
            }

            private void Expect(char c)
            {
                SkipWhite();
                if (AtEnd || _s[_i] != c) { throw Fail("'" + c + "' expected"); }
                _i++;
            }

            // True and past it when the next character is c.
            private bool Next(char c)
            {
                SkipWhite();
                if (AtEnd || _s[_i] != c) { return false; }
                _i++;
                return true;
            }

            private Dictionary<string, object> Object()
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                Expect('{');
                if (Next('}')) { return d; }
                do
                {
                    SkipWhite();
                    string key = String();
                    Expect(':');
                    d[key] = Value();
                } while (Next(','));
                Expect('}');
                return d;
            }

            private List<object> Array()
            {
                List<object> a = new List<object>();
                Expect('[');
                if (Next(']')) { return a; }
                do { a.Add(Value()); } while (Next(','));
                Expect(']');
                return a;
            }

            private string String()
            {
                if (AtEnd || _s[_i] != '"') { throw Fail("string expected"); }
                _i++;
                StringBuilder sb = new StringBuilder();
                while (true)
                {
                    if (AtEnd) { throw Fail("unterminated string"); }
                    char c = _s[_i++];
                    if (c == '"') { return sb.ToString(); }
                    if (c != '\\') { sb.Append(c); continue; }
                    if (AtEnd) { throw Fail("unterminated escape"); }
                    char e = _s[_i++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (_i + 4 > _s.Length || !int.TryParse(_s.Substring(_i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            { throw Fail("bad \\u escape"); }
                            sb.Append((char)code);
                            _i += 4;
                            break;
                        default: throw Fail("bad escape");
                    }
                }
            }

            private double Number()
            {
                int start = _i;
                while (!AtEnd && "+-0123456789.eE".IndexOf(_s[_i]) >= 0) { _i++; }
                double d;
                if (_i == start || !double.TryParse(_s.Substring(start, _i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                { throw Fail("value expected"); }
                return d;
            }
        }
    }
}
