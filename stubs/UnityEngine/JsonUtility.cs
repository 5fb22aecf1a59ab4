// Stand-in for the Unity engine (UnityEngine), not the engine: only what the game calls.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
#pragma warning disable SYSLIB0050 // [Serializable]/[NonSerialized] are read as field and type flags

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var text = new StringBuilder();
            JsonFields.WriteComposite(text, obj, obj.GetType(), 0);
            return text.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            Type type = typeof(T);
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + "'.");
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsArray || type.IsAbstract || type.IsInterface || type.IsPointer)
                throw new ArgumentException("JSON can only be read into a plain class or struct, not " + type.Name + ".");
            JsonNode root = new JsonParser(json).ParseDocument();
            if (root.Kind != JsonKind.Object) throw new ArgumentException("JSON must represent an object type.");
            object target = JsonFields.Create(type);
            JsonFields.Populate(target, type, root, 0);
            return (T)target;
        }
    }

    enum JsonKind { Object, Array, String, Number, True, False, Null }

    sealed class JsonNode
    {
        public JsonKind Kind;
        public string Text;
        public List<KeyValuePair<string, JsonNode>> Members;
        public List<JsonNode> Items;
    }

    static class JsonFields
    {
        const int MaxDepth = 10;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> cache = new ConcurrentDictionary<Type, FieldInfo[]>();
        static readonly Assembly engine = typeof(JsonUtility).Assembly;

        // Public (or [SerializeField]) writable instance fields of supported types, base class first.
        static FieldInfo[] Fields(Type type) => cache.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (Type at = t; at != null && at != typeof(object) && at != typeof(ValueType); at = at.BaseType)
            {
                if (at.Assembly == engine && typeof(Object).IsAssignableFrom(at)) break;
                chain.Insert(0, at);
            }
            var list = new List<FieldInfo>();
            foreach (Type at in chain)
                foreach (FieldInfo f in at.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                    if (!f.IsPublic && !HasSerializeField(f)) continue;
                    if (!Supported(f.FieldType)) continue;
                    list.Add(f);
                }
            return list.ToArray();
        });

        static bool HasSerializeField(FieldInfo f)
        {
            foreach (object a in f.GetCustomAttributes(false)) if (a.GetType().FullName == "UnityEngine.SerializeField") return true;
            return false;
        }

        static bool IsScalar(Type t) => t == typeof(string) || t.IsEnum || t == typeof(bool) || t == typeof(char) || t == typeof(float) || t == typeof(double) || IsInteger(t);

        static bool IsInteger(Type t) => t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(sbyte) || t == typeof(byte) || t == typeof(ushort) || t == typeof(uint) || t == typeof(ulong);

        static bool IsComposite(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsArray || t.IsAbstract || t.IsInterface || t.IsPointer || t.IsByRef) return false;
            if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsGenericTypeDefinition || t.ContainsGenericParameters) return false;
            if (t.IsValueType && t.Namespace == "UnityEngine") return true;
            return (t.Attributes & TypeAttributes.Serializable) != 0 && t.Assembly != typeof(object).Assembly;
        }

        static Type ElementOf(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        static bool Supported(Type t)
        {
            Type element = ElementOf(t);
            if (element != null) return ElementOf(element) == null && (IsScalar(element) || IsComposite(element));
            return IsScalar(t) || IsComposite(t);
        }

        internal static object Create(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        // ---- writing ----

        internal static void WriteComposite(StringBuilder o, object value, Type type, int depth)
        {
            o.Append('{');
            bool first = true;
            foreach (FieldInfo f in Fields(type))
            {
                if (depth >= MaxDepth && !IsScalar(f.FieldType) && (ElementOf(f.FieldType) == null || !IsScalar(ElementOf(f.FieldType)))) continue;
                if (!first) o.Append(',');
                first = false;
                WriteString(o, f.Name);
                o.Append(':');
                WriteValue(o, f.GetValue(value), f.FieldType, depth + 1);
            }
            o.Append('}');
        }

        static void WriteValue(StringBuilder o, object value, Type type, int depth)
        {
            Type element = ElementOf(type);
            if (element != null)
            {
                o.Append('[');
                if (value is IList items)
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (i > 0) o.Append(',');
                        WriteValue(o, items[i], element, depth);
                    }
                o.Append(']');
            }
            else if (type == typeof(string)) WriteString(o, (string)value ?? "");
            else if (type == typeof(bool)) o.Append((bool)value ? "true" : "false");
            else if (type == typeof(float)) WriteReal(o, (float)value, ((float)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(double)) WriteReal(o, (double)value, ((double)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(char)) o.Append(((int)(char)value).ToString(CultureInfo.InvariantCulture));
            else if (type.IsEnum || IsInteger(type))
            {
                Type raw = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
                o.Append(raw == typeof(ulong) ? Convert.ToUInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)
                    : Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            else WriteComposite(o, value ?? Create(type), type, depth);
        }

        static void WriteReal(StringBuilder o, double value, string text)
        {
            if (double.IsNaN(value)) o.Append("NaN");
            else if (double.IsPositiveInfinity(value)) o.Append("Infinity");
            else if (double.IsNegativeInfinity(value)) o.Append("-Infinity");
            else o.Append(text);
        }

        static void WriteString(StringBuilder o, string s)
        {
            o.Append('"');
            foreach (char c in s)
                switch (c)
                {
                    case '"': o.Append("\\\""); break;
                    case '\\': o.Append("\\\\"); break;
                    case '\n': o.Append("\\n"); break;
                    case '\r': o.Append("\\r"); break;
                    case '\t': o.Append("\\t"); break;
                    case '\b': o.Append("\\b"); break;
                    case '\f': o.Append("\\f"); break;
                    default:
                        if (c < 0x20) o.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else o.Append(c);
                        break;
                }
            o.Append('"');
        }

        // ---- reading ----

        internal static void Populate(object target, Type type, JsonNode node, int depth)
        {
            FieldInfo[] fields = Fields(type);
            foreach (var member in node.Members)
            {
                FieldInfo field = null;
                foreach (FieldInfo f in fields) if (f.Name == member.Key) { field = f; break; }
                if (field == null) continue;
                if (Read(field.FieldType, member.Value, field.GetValue(target), depth + 1, out object value)) field.SetValue(target, value);
            }
        }

        static bool Read(Type type, JsonNode node, object existing, int depth, out object value)
        {
            value = null;
            Type element = ElementOf(type);
            if (element != null)
            {
                if (node.Kind == JsonKind.Null) { value = type.IsArray ? Array.CreateInstance(element, 0) : Activator.CreateInstance(type); return true; }
                if (node.Kind != JsonKind.Array) return false;
                IList list = type.IsArray ? Array.CreateInstance(element, node.Items.Count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < node.Items.Count; i++)
                {
                    if (!Read(element, node.Items[i], null, depth, out object item)) item = element == typeof(string) ? "" : element.IsValueType ? Activator.CreateInstance(element) : IsComposite(element) ? Create(element) : null;
                    if (type.IsArray) list[i] = item; else list.Add(item);
                }
                value = list;
                return true;
            }
            if (type == typeof(string))
            {
                if (node.Kind == JsonKind.String) { value = node.Text; return true; }
                if (node.Kind == JsonKind.Null) { value = ""; return true; }
                return false;
            }
            if (type == typeof(bool))
            {
                if (node.Kind == JsonKind.True || node.Kind == JsonKind.False) { value = node.Kind == JsonKind.True; return true; }
                return false;
            }
            if (type == typeof(float) || type == typeof(double))
            {
                if (!Real(node, out double d)) return false;
                value = type == typeof(float) ? (object)(float)d : d;
                return true;
            }
            if (type.IsEnum || IsInteger(type) || type == typeof(char))
            {
                if (node.Kind != JsonKind.Number) return false;
                Type raw = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
                long signed; ulong unsigned;
                if (long.TryParse(node.Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out signed)) unsigned = unchecked((ulong)signed);
                else if (ulong.TryParse(node.Text, NumberStyles.None, CultureInfo.InvariantCulture, out unsigned)) signed = unchecked((long)unsigned);
                else
                {
                    if (!Real(node, out double d) || double.IsNaN(d)) return false;
                    d = Math.Truncate(d);
                    if (d >= 0 && d >= long.MaxValue) { unsigned = d >= ulong.MaxValue ? ulong.MaxValue : (ulong)d; signed = unchecked((long)unsigned); }
                    else { signed = d <= long.MinValue ? long.MinValue : (long)d; unsigned = unchecked((ulong)signed); }
                }
                object number = raw == typeof(int) ? unchecked((int)signed) : raw == typeof(long) ? signed : raw == typeof(short) ? unchecked((short)signed)
                    : raw == typeof(sbyte) ? unchecked((sbyte)signed) : raw == typeof(byte) ? unchecked((byte)unsigned) : raw == typeof(ushort) ? unchecked((ushort)unsigned)
                    : raw == typeof(uint) ? unchecked((uint)unsigned) : raw == typeof(ulong) ? unsigned : (object)unchecked((char)unsigned);
                value = type.IsEnum ? Enum.ToObject(type, number) : number;
                return true;
            }
            if (node.Kind == JsonKind.Null) { value = Create(type); return true; }
            if (node.Kind != JsonKind.Object || depth > MaxDepth) return false;
            object target = existing ?? Create(type);
            Populate(target, type, node, depth);
            value = target;
            return true;
        }

        static bool Real(JsonNode node, out double d)
        {
            d = 0;
            if (node.Kind != JsonKind.Number && node.Kind != JsonKind.String) return false;
            switch (node.Text)
            {
                case "NaN": d = double.NaN; return true;
                case "Infinity": d = double.PositiveInfinity; return true;
                case "-Infinity": d = double.NegativeInfinity; return true;
            }
            return node.Kind == JsonKind.Number && double.TryParse(node.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }
    }

    sealed class JsonParser
    {
        const int MaxNesting = 512;
        readonly string s;
        int at;

        public JsonParser(string json) { s = json; }

        public JsonNode ParseDocument()
        {
            if (at < s.Length && s[at] == '\uFEFF') at++;
            Space();
            if (at >= s.Length) Fail("the document is empty");
            JsonNode root = Value(0);
            Space();
            if (at < s.Length) Fail("unexpected text after the root value");
            return root;
        }

        void Fail(string what) => throw new ArgumentException("JSON parse error: " + what + " at offset " + at + ".");

        void Space() { while (at < s.Length && (s[at] == ' ' || s[at] == '\t' || s[at] == '\n' || s[at] == '\r')) at++; }

        JsonNode Value(int nesting)
        {
            if (nesting > MaxNesting) Fail("nesting is too deep");
            if (at >= s.Length) Fail("a value is missing");
            char c = s[at];
            switch (c)
            {
                case '{': return Obj(nesting);
                case '[': return Arr(nesting);
                case '"': return new JsonNode { Kind = JsonKind.String, Text = Str() };
                case 't': Word("true"); return new JsonNode { Kind = JsonKind.True };
                case 'f': Word("false"); return new JsonNode { Kind = JsonKind.False };
                case 'n': Word("null"); return new JsonNode { Kind = JsonKind.Null };
                case 'N': Word("NaN"); return new JsonNode { Kind = JsonKind.Number, Text = "NaN" };
                case 'I': Word("Infinity"); return new JsonNode { Kind = JsonKind.Number, Text = "Infinity" };
            }
            if (c == '-' || (c >= '0' && c <= '9')) return Num();
            Fail("invalid value");
            return null;
        }

        void Word(string w)
        {
            if (string.CompareOrdinal(s, at, w, 0, w.Length) != 0) Fail("invalid literal");
            at += w.Length;
        }

        JsonNode Num()
        {
            int start = at;
            if (s[at] == '-')
            {
                at++;
                if (at < s.Length && s[at] == 'I') { Word("Infinity"); return new JsonNode { Kind = JsonKind.Number, Text = "-Infinity" }; }
            }
            if (at >= s.Length || !char.IsAsciiDigit(s[at])) Fail("invalid number");
            if (s[at] == '0') at++; else while (at < s.Length && char.IsAsciiDigit(s[at])) at++;
            if (at < s.Length && s[at] == '.')
            {
                at++;
                if (at >= s.Length || !char.IsAsciiDigit(s[at])) Fail("invalid number");
                while (at < s.Length && char.IsAsciiDigit(s[at])) at++;
            }
            if (at < s.Length && (s[at] == 'e' || s[at] == 'E'))
            {
                at++;
                if (at < s.Length && (s[at] == '+' || s[at] == '-')) at++;
                if (at >= s.Length || !char.IsAsciiDigit(s[at])) Fail("invalid number");
                while (at < s.Length && char.IsAsciiDigit(s[at])) at++;
            }
            return new JsonNode { Kind = JsonKind.Number, Text = s.Substring(start, at - start) };
        }

        string Str()
        {
            at++;
            var o = new StringBuilder();
            while (true)
            {
                if (at >= s.Length) Fail("unterminated string");
                char c = s[at++];
                if (c == '"') return o.ToString();
                if (c < 0x20) { at--; Fail("control character in string"); }
                if (c != '\\') { o.Append(c); continue; }
                if (at >= s.Length) Fail("unterminated string");
                char e = s[at++];
                switch (e)
                {
                    case '"': o.Append('"'); break;
                    case '\\': o.Append('\\'); break;
                    case '/': o.Append('/'); break;
                    case 'b': o.Append('\b'); break;
                    case 'f': o.Append('\f'); break;
                    case 'n': o.Append('\n'); break;
                    case 'r': o.Append('\r'); break;
                    case 't': o.Append('\t'); break;
                    case 'u':
                        int code = 0;
                        if (at + 4 > s.Length || !int.TryParse(s.AsSpan(at, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) Fail("invalid \\u escape");
                        o.Append((char)code); at += 4; break;
                    default: at--; Fail("invalid escape"); break;
                }
            }
        }

        JsonNode Obj(int nesting)
        {
            at++;
            var node = new JsonNode { Kind = JsonKind.Object, Members = new List<KeyValuePair<string, JsonNode>>() };
            Space();
            if (at < s.Length && s[at] == '}') { at++; return node; }
            while (true)
            {
                Space();
                if (at >= s.Length || s[at] != '"') Fail("a member name is expected");
                string key = Str();
                Space();
                if (at >= s.Length || s[at] != ':') Fail("':' is expected");
                at++;
                Space();
                node.Members.Add(new KeyValuePair<string, JsonNode>(key, Value(nesting + 1)));
                Space();
                if (at >= s.Length) Fail("unterminated object");
                if (s[at] == ',') { at++; continue; }
                if (s[at] == '}') { at++; return node; }
                Fail("',' or '}' is expected");
            }
        }

        JsonNode Arr(int nesting)
        {
            at++;
            var node = new JsonNode { Kind = JsonKind.Array, Items = new List<JsonNode>() };
            Space();
            if (at < s.Length && s[at] == ']') { at++; return node; }
            while (true)
            {
                Space();
                node.Items.Add(Value(nesting + 1));
                Space();
                if (at >= s.Length) Fail("unterminated array");
                if (s[at] == ',') { at++; continue; }
                if (s[at] == ']') { at++; return node; }
                Fail("',' or ']' is expected");
            }
        }
    }
}
