// Stand-in for Unity (PlayerPrefs): written from this project's callers and Unity's documented
// behaviour, not Unity's code. Values live in PlayerPrefs.json under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// String, int and float values by key. Loaded on first use (and again after Reload), written by
    /// Save. A Get of a key stored with another type returns the default.
    /// </summary>
    public static class PlayerPrefs
    {
        private static readonly object s_lock = new object();
        private static Dictionary<string, object> s_values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);

        /// <summary>
        /// Unity also has HasKey and DeleteAll, but this stub has neither, so a caller can only
        /// test for a key by comparing a Get result against its default.
        /// </summary>
        public static void DeleteKey(string key) { lock (s_lock) Values.Remove(key); }

        /// <summary>Writes every value to disk, creating the folder if needed.</summary>
        public static void Save()
        {
            lock (s_lock)
            {
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using var ms = new MemoryStream();
                using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartObject();
                    foreach (string kind in new[] { "strings", "ints", "floats" })
                    {
                        w.WriteStartObject(kind);
                        foreach (KeyValuePair<string, object> kv in Values)
                        {
                            if (kind == "strings" && kv.Value is string s) w.WriteString(kv.Key, s);
                            else if (kind == "ints" && kv.Value is int i) w.WriteNumber(kv.Key, i);
                            else if (kind == "floats" && kv.Value is float f)
                            {
                                if (float.IsFinite(f)) w.WriteNumber(kv.Key, f);
                                else w.WriteString(kv.Key, f.ToString(CultureInfo.InvariantCulture));
                            }
                        }
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                }
                string tmp = path + ".tmp";
                File.WriteAllBytes(tmp, ms.ToArray());
                File.Move(tmp, path, true);
            }
        }

        /// <summary>Drops the values in memory; the next access reads the file again (the data folder changed).</summary>
        internal static void Reload() { lock (s_lock) s_values = null; }

        private static T Get<T>(string key, T defaultValue)
        {
            lock (s_lock) return Values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
        }

        private static void Set(string key, object value) { lock (s_lock) Values[key] = value; }

        private static Dictionary<string, object> Values => s_values ??= Load();

        private static Dictionary<string, object> Load()
        {
            var values = new Dictionary<string, object>();
            string path = FilePath;
            if (!File.Exists(path)) return values;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(path));
                foreach (JsonProperty kind in doc.RootElement.EnumerateObject())
                    foreach (JsonProperty p in kind.Value.EnumerateObject())
                    {
                        JsonElement e = p.Value;
                        if (kind.Name == "strings" && e.ValueKind == JsonValueKind.String) values[p.Name] = e.GetString();
                        else if (kind.Name == "ints" && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int i)) values[p.Name] = i;
                        else if (kind.Name == "floats")
                        {
                            if (e.ValueKind == JsonValueKind.Number && e.TryGetSingle(out float n)) values[p.Name] = n;
                            else if (e.ValueKind == JsonValueKind.String && float.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) values[p.Name] = f;
                        }
                    }
            }
            catch (Exception e) when (e is JsonException || e is IOException || e is InvalidOperationException || e is UnauthorizedAccessException)
            {
                // An unreadable file starts empty, as a fresh install would.
            }
            return values;
        }
    }
}
