// Replacement for SimpleJSON (no registry serves it), written from how the game uses it. A missing
// key or index gives a node that equals null, reads as 0, "" and Count 0, and creates itself in its
// parent when written to; index -1 (or past the end) appends to an array.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SimpleJSON
{
    public static class JSON
    {
        /// <summary>Null for an empty text; throws FormatException on malformed JSON.</summary>
        public static JSONNode Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            int i = 0;
            JSONNode node = JSONNode.ParseValue(text, ref i);
            JSONNode.SkipSpace(text, ref i);
            if (i < text.Length) throw new FormatException("Unexpected '" + text[i] + "' at " + i);
            return node;
        }
    }

    public class JSONNode
    {
        enum Kind { Missing, Null, Bool, Number, String, Array, Object }

        Kind kind;
        string value;
        List<JSONNode> items;
        Dictionary<string, JSONNode> fields;
        // Where a missing node goes once written: under parentKey, or appended when it is null.
        JSONNode parent;
        string parentKey;

        JSONNode(Kind kind, string value = null)
        {
            this.kind = kind;
            this.value = value;
            if (kind == Kind.Array) items = new List<JSONNode>();
            if (kind == Kind.Object) fields = new Dictionary<string, JSONNode>();
        }

        bool IsNull => kind == Kind.Missing || kind == Kind.Null;

        public int Count => kind == Kind.Array ? items.Count : kind == Kind.Object ? fields.Count : 0;

        public JSONNode this[string key]
        {
            get => kind == Kind.Object && fields.TryGetValue(key, out JSONNode n) ? n : new JSONNode(Kind.Missing) { parent = this, parentKey = key };
            set
            {
                Become(Kind.Object);
                fields[key] = Own(value);
            }
        }

        public JSONNode this[int index]
        {
            get
            {
                if (kind == Kind.Array && index >= 0 && index < items.Count) return items[index];
                if (kind == Kind.Object && index >= 0 && index < fields.Count) return fields.Values.ElementAt(index);
                return new JSONNode(Kind.Missing) { parent = this };
            }
            set
            {
                Become(Kind.Array);
                if (index >= 0 && index < items.Count) items[index] = Own(value);
                else items.Add(Own(value));
            }
        }

        public string Value
        {
            get => IsNull || kind == Kind.Array || kind == Kind.Object ? "" : value;
            set
            {
                Become(kind == Kind.Number || kind == Kind.Bool ? kind : Kind.String);
                this.value = value;
            }
        }

        public int AsInt
        {
            get
            {
                if (kind == Kind.Bool) return value == "true" ? 1 : 0;
                // A missing node read here gives 0 and stays missing in this stub, unlike
                // SimpleJSON, where reading AsInt on a missing key or index writes a number 0 into
                // the parent and then returns 0.
                return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? (int)d : 0;
            }
            set
            {
                Become(Kind.Number);
                this.value = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Turns this node into the kind written, creating it in its parent if it was missing.</summary>
        void Become(Kind newKind)
        {
            if (kind == newKind) return;
            bool missing = kind == Kind.Missing;
            kind = newKind;
            items = newKind == Kind.Array ? new List<JSONNode>() : null;
            fields = newKind == Kind.Object ? new Dictionary<string, JSONNode>() : null;
            if (!missing) return;
            if (parentKey != null) parent[parentKey] = this;
            else parent[-1] = this;
            parent = null;
        }

        static JSONNode Own(JSONNode node) => node is null || node.kind == Kind.Missing ? new JSONNode(Kind.Null) : node;

        public static implicit operator JSONNode(string s) => s == null ? new JSONNode(Kind.Null) : new JSONNode(Kind.String, s);
        public static implicit operator string(JSONNode n) => n?.Value;

        public static bool operator ==(JSONNode a, object b)
        {
            bool aNull = a is null || a.IsNull;
            switch (b)
            {
                case null:
                    return aNull;
                case string s:
                    return !aNull && a.kind != Kind.Array && a.kind != Kind.Object && a.value == s;
                case JSONNode n:
                    // Two separate nodes are equal here only when both are null, and any other
                    // pair must be the very same node, unlike SimpleJSON, where two string nodes
                    // holding the same text compare equal.
                    return aNull || n.IsNull ? aNull && n.IsNull : ReferenceEquals(a, n);
                default:
                    return false;
            }
        }
        public static bool operator !=(JSONNode a, object b) => !(a == b);
        public static bool operator ==(JSONNode a, string b) => a == (object)b;
        public static bool operator !=(JSONNode a, string b) => !(a == (object)b);
        public override bool Equals(object obj) => this == obj;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Compact JSON that Parse reads back.</summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            Write(sb);
            return sb.ToString();
        }

        void Write(StringBuilder sb)
        {
            switch (kind)
            {
                case Kind.Object:
                    sb.Append('{');
                    foreach (KeyValuePair<string, JSONNode> f in fields)
                    {
                        if (sb[sb.Length - 1] != '{') sb.Append(',');
                        Quote(sb, f.Key);
                        sb.Append(':');
                        f.Value.Write(sb);
                    }
                    sb.Append('}');
                    break;
                case Kind.Array:
                    sb.Append('[');
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        items[i].Write(sb);
                    }
                    sb.Append(']');
                    break;
                case Kind.String:
                    Quote(sb, value);
                    break;
                case Kind.Number:
                case Kind.Bool:
                    sb.Append(value);
                    break;
                default:
                    sb.Append("null");
                    break;
            }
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
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        internal static void SkipSpace(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        internal static JSONNode ParseValue(string s, ref int i)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length) throw new FormatException("Unexpected end of JSON");
            char c = s[i];
            if (c == '{' || c == '[')
            {
                bool isObject = c == '{';
                char close = isObject ? '}' : ']';
                JSONNode node = new JSONNode(isObject ? Kind.Object : Kind.Array);
                i++;
                SkipSpace(s, ref i);
                if (i < s.Length && s[i] == close)
                {
                    i++;
                    return node;
                }
                while (true)
                {
                    if (isObject)
                    {
                        SkipSpace(s, ref i);
                        string key = ParseString(s, ref i);
                        SkipSpace(s, ref i);
                        Expect(s, ref i, ':');
                        node.fields[key] = ParseValue(s, ref i);
                    }
                    else
                    {
                        node.items.Add(ParseValue(s, ref i));
                    }
                    SkipSpace(s, ref i);
                    if (i < s.Length && s[i] == ',')
                    {
                        i++;
                        continue;
                    }
                    Expect(s, ref i, close);
                    return node;
                }
            }
            if (c == '"') return new JSONNode(Kind.String, ParseString(s, ref i));
            int start = i;
            while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '-' || s[i] == '+' || s[i] == '.')) i++;
            string word = s.Substring(start, i - start);
            if (word == "true" || word == "false") return new JSONNode(Kind.Bool, word);
            if (word == "null") return new JSONNode(Kind.Null);
            if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return new JSONNode(Kind.Number, word);
            throw new FormatException("Unexpected '" + word + "' at " + start);
        }

        static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException("Expected '" + c + "' at " + i);
            i++;
        }

        static string ParseString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            StringBuilder sb = new StringBuilder();
            while (i < s.Length && s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber));
                        i += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
            Expect(s, ref i, '"');
            return sb.ToString();
        }
    }
}
