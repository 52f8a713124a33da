// Stand-in for UnityEngine's PlayerPrefs (Unity does not run here): a JSON file persistentDataPath/PlayerPrefs.json, written on every change.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Not part of Unity's PlayerPrefs: this internal hook drops the in-memory values and the
    /// remembered file path, so the next read or write reloads PlayerPrefs.json from the current
    /// persistentDataPath.
    /// </summary>
    public static class PlayerPrefs
    {
        private static readonly object s_Lock = new object();
        private static Dictionary<string, object> s_Values;
        private static string s_File;

        // Loaded lazily, and again when the data folder changes.
        private static Dictionary<string, object> Values
        {
            get
            {
                string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
                if (s_Values == null || s_File != file)
                {
                    s_File = file;
                    s_Values = Load(file);
                }

                return s_Values;
            }
        }

        private static Dictionary<string, object> Load(string file)
        {
            var values = new Dictionary<string, object>();
            if (!File.Exists(file))
            {
                return values;
            }

            try
            {
                foreach (KeyValuePair<string, JToken> pair in JObject.Parse(File.ReadAllText(file)))
                {
                    switch (pair.Value.Type)
                    {
                        case JTokenType.Integer:
                            values[pair.Key] = pair.Value.Value<int>();
                            break;
                        case JTokenType.Float:
                            values[pair.Key] = pair.Value.Value<float>();
                            break;
                        default:
                            values[pair.Key] = pair.Value.ToString();
                            break;
                    }
                }
            }
            catch (JsonException e)
            {
                Debug.LogWarning("PlayerPrefs file " + file + " could not be read: " + e.Message);
            }

            return values;
        }

        private static void Set(string key, object value)
        {
            lock (s_Lock)
            {
                Values[key] = value;
                Write();
            }
        }

        private static T Get<T>(string key, T defaultValue)
        {
            lock (s_Lock)
            {
                return Values.TryGetValue(key, out object value) && value is T typed ? typed : defaultValue;
            }
        }

        private static void Write()
        {
            var json = new JObject();
            foreach (KeyValuePair<string, object> pair in Values)
            {
                json[pair.Key] = JToken.FromObject(pair.Value);
            }

            File.WriteAllText(s_File, json.ToString(Formatting.Indented));
        }

        public static void SetInt(string key, int value) => Set(key, value);

        public static void SetFloat(string key, float value) => Set(key, value);

        public static void SetString(string key, string value) => Set(key, value ?? string.Empty);

        public static int GetInt(string key) => Get(key, 0);

        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);

        public static float GetFloat(string key) => Get(key, 0f);

        public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);

        public static string GetString(string key) => Get(key, string.Empty);

        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);

        public static bool HasKey(string key)
        {
            lock (s_Lock)
            {
                return Values.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (s_Lock)
            {
                if (Values.Remove(key))
                {
                    Write();
                }
            }
        }

        public static void DeleteAll()
        {
            lock (s_Lock)
            {
                Values.Clear();
                Write();
            }
        }

        public static void Save()
        {
            lock (s_Lock)
            {
                _ = Values;
                Write();
            }
        }

        /// <summary>
        /// Not part of Unity's PlayerPrefs: this internal hook drops the in-memory values and the
        /// remembered file path, so the next read or write reloads PlayerPrefs.json from the
        /// current persistentDataPath.
        /// </summary>
        internal static void ClearCache()
        {
            lock (s_Lock)
            {
                s_Values = null;
                s_File = null;
            }
        }
    }
}
