// Stand-in for UnityEngine's JsonUtility (Unity does not run here): Unity's field rules, the work handed on to Newtonsoft.Json.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings s_Settings = CreateSettings(false);
        private static readonly JsonSerializerSettings s_AssetSettings = CreateSettings(true);

        private static JsonSerializerSettings CreateSettings(bool withReferences) => new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(withReferences),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Culture = CultureInfo.InvariantCulture,
            // Unity builds serialized objects whatever their constructors' access (e.g. a Sprite written inline).
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        // Plain values and collections at the top give "{}", as in Unity.
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return string.Empty;
            }

            Type type = obj.GetType();
            if (type.IsPrimitive || obj is string || obj is IEnumerable)
            {
                return "{}";
            }

            var text = new StringWriter(CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(text) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
            {
                JsonSerializer.Create(s_Settings).Serialize(writer, obj);
            }

            return text.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }

            if (string.IsNullOrEmpty(json))
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            object value = ObjectCloner.NewInstance(type);
            Populate(json, value);
            return value;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null)
            {
                throw new ArgumentNullException(nameof(objectToOverwrite));
            }

            if (!string.IsNullOrEmpty(json))
            {
                Populate(json, objectToOverwrite);
            }
        }

        // An asset file (Resources): like FromJsonOverwrite, but its Object references are read too, each written inline.
        internal static void FromAssetJsonOverwrite(string json, object asset)
        {
            Populate(json, asset, s_AssetSettings);
        }

        private static void Populate(string json, object target, JsonSerializerSettings settings = null)
        {
            try
            {
                JsonConvert.PopulateObject(json, target, settings ?? s_Settings);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }
}
