// Stand-in for Unity (JsonUtility): written from this project's callers and Unity's documented
// behaviour, not Unity's code. Maps JSON object members onto serialized fields by exact name.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Serialized fields: public instance fields that are neither readonly nor [NonSerialized], and
    /// [SerializeField] fields, base class first. Field types: bool, int, long, float, double, string,
    /// enums (integers), [Serializable] classes and structs, T[] and List&lt;T&gt; of those.
    /// </summary>
    public static class JsonUtility
    {
        private const int MaxDepth = 10;
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> s_fields = new ConcurrentDictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Missing members keep the field's initial value and unknown members are ignored. A null
        /// nested class becomes a new instance, a null array an empty one. Bad JSON throws ArgumentException.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            // Unity also offers FromJson(string, Type) and FromJsonOverwrite; this stub has
            // neither, so each call builds a fresh T and cannot fill an existing object.
            if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("JSON parse error: The document is empty.");
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                object obj = Create(typeof(T));
                Fill(obj, doc.RootElement);
                return (T)obj;
            }
        }

        /// <summary>Compact JSON of the serialized fields; null strings are written as "", enums as integers.</summary>
        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            using var ms = new MemoryStream();
            // No Indented option is set, and there is no ToJson(object, bool prettyPrint) overload
            // as in Unity, so this stub writes compact JSON only.
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                Write(w, obj.GetType(), obj, 0);
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }

        private static FieldInfo[] Fields(Type type) => s_fields.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (Type c = t; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType) chain.Insert(0, c);
            var list = new List<FieldInfo>();
            foreach (Type c in chain)
                foreach (FieldInfo f in c.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Supported(f.FieldType, true))
                        list.Add(f);
            return list.ToArray();
        });

        /// <summary>
        /// Only these types and enums count as plain values in this stub, so a field of byte, short
        /// or uint fails Supported and is skipped on both read and write, while Unity serializes
        /// such fields as numbers.
        /// </summary>
        private static bool IsPrimitive(Type t) => t == typeof(string) || t == typeof(bool) || t == typeof(int) || t == typeof(long)
            || t == typeof(float) || t == typeof(double) || t.IsEnum;

        private static Type ElementType(Type t) =>
            t.IsArray ? (t.GetArrayRank() == 1 ? t.GetElementType() : null)
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        private static bool Supported(Type t, bool allowCollection)
        {
            if (IsPrimitive(t)) return true;
            Type e = ElementType(t);
            if (e != null) return allowCollection && Supported(e, false);
            if (t.IsArray || t.IsPointer || t.IsAbstract || t.IsInterface || t.IsPrimitive || t.ContainsGenericParameters) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) && (t.IsValueType || t.IsClass)
                && !typeof(Delegate).IsAssignableFrom(t) && !IsGenericCollection(t);
        }

        private static bool IsGenericCollection(Type t) => t.IsGenericType && typeof(IEnumerable).IsAssignableFrom(t);

        private static object Create(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            try { return Activator.CreateInstance(t, nonPublic: true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        private static void Fill(object obj, JsonElement e)
        {
            foreach (FieldInfo f in Fields(obj.GetType()))
                if (e.TryGetProperty(f.Name, out JsonElement p) && TryRead(f.FieldType, p, f.GetValue(obj), out object v))
                    f.SetValue(obj, v);
        }

        private static bool TryNumber(JsonElement e, out double d)
        {
            d = 0;
            if (e.ValueKind == JsonValueKind.Number) return e.TryGetDouble(out d);
            return e.ValueKind == JsonValueKind.String
                && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        /// <summary>False leaves the field as it is (a JSON value that does not fit the type).</summary>
        private static bool TryRead(Type t, JsonElement e, object current, out object value)
        {
            value = null;
            JsonValueKind k = e.ValueKind;
            double d;
            if (t == typeof(string))
            {
                if (k == JsonValueKind.String) value = e.GetString();
                else if (k == JsonValueKind.Number || k == JsonValueKind.True || k == JsonValueKind.False) value = e.GetRawText();
                else return k == JsonValueKind.Null;
                return true;
            }
            if (t == typeof(bool))
            {
                if (k == JsonValueKind.True || k == JsonValueKind.False) value = e.GetBoolean();
                else if (k == JsonValueKind.String && bool.TryParse(e.GetString(), out bool b)) value = b;
                else if (TryNumber(e, out d)) value = d != 0;
                return value != null;
            }
            if (t.IsEnum)
            {
                if (k == JsonValueKind.String && !double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    if (!Enum.TryParse(t, e.GetString(), false, out object named)) return false;
                    value = named;
                    return true;
                }
                if (!TryNumber(e, out d)) return false;
                value = Enum.ToObject(t, (long)d);
                return true;
            }
            if (t == typeof(long) && k == JsonValueKind.Number && e.TryGetInt64(out long l)) { value = l; return true; }
            if (t == typeof(int) || t == typeof(long) || t == typeof(float) || t == typeof(double))
            {
                if (!TryNumber(e, out d)) return false;
                value = t == typeof(int) ? (object)(int)d : t == typeof(long) ? (object)(long)d : t == typeof(float) ? (object)(float)d : d;
                return true;
            }
            Type et = ElementType(t);
            if (et != null)
            {
                if (k != JsonValueKind.Array && k != JsonValueKind.Null) return false;
                var items = new List<object>();
                if (k == JsonValueKind.Array)
                    foreach (JsonElement item in e.EnumerateArray())
                        items.Add(TryRead(et, item, null, out object iv) ? iv : et == typeof(string) ? null : Create(et));
                if (t.IsArray)
                {
                    Array arr = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    value = arr;
                }
                else
                {
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (object item in items) list.Add(item);
                    value = list;
                }
                return true;
            }
            if (k == JsonValueKind.Null && !t.IsValueType) { value = Create(t); return true; }
            if (k != JsonValueKind.Object) return false;
            value = current ?? Create(t);
            Fill(value, e);
            return true;
        }

        private static void Write(Utf8JsonWriter w, Type t, object v, int depth)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(int)) w.WriteNumberValue((int)v);
            else if (t == typeof(long)) w.WriteNumberValue((long)v);
            else if (t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture));
            else if (t == typeof(float))
            {
                float f = (float)v;
                if (float.IsFinite(f)) w.WriteNumberValue(f); else w.WriteStringValue(f.ToString(CultureInfo.InvariantCulture));
            }
            else if (t == typeof(double))
            {
                double f = (double)v;
                if (double.IsFinite(f)) w.WriteNumberValue(f); else w.WriteStringValue(f.ToString(CultureInfo.InvariantCulture));
            }
            else if (ElementType(t) is Type et)
            {
                w.WriteStartArray();
                if (v != null) foreach (object item in (IEnumerable)v) Write(w, et, item, depth + 1);
                w.WriteEndArray();
            }
            else
            {
                v ??= Create(t);
                w.WriteStartObject();
                foreach (FieldInfo f in Fields(t))
                {
                    if (depth >= MaxDepth && !IsPrimitive(f.FieldType)) continue;
                    w.WritePropertyName(f.Name);
                    Write(w, f.FieldType, f.GetValue(v), depth + 1);
                }
                w.WriteEndObject();
            }
        }
    }
}
