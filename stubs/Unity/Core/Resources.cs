// Stand-in for UnityEngine's Resources (Unity does not run here): assets read from UnityHost.ResourcesPath; a missing one is null.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly string[] s_TextExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".md" };
        private static readonly string[] s_ArtExtensions = { ".png", ".jpg", ".jpeg" };
        private static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path) => Load(path, typeof(Object));

        // A ScriptableObject from path.json; a UI Toolkit view from path.uxml; a TextAsset from a text file; art as a blank placeholder if path.png exists.
        public static Object Load(string path, Type systemTypeInstance)
        {
            string key = path + "|" + systemTypeInstance.FullName;
            lock (s_Loaded)
            {
                if (s_Loaded.TryGetValue(key, out Object cached) && cached != null)
                {
                    return cached;
                }
            }

            string file = Path.Combine(UnityHost.ResourcesPath, path.Replace('/', Path.DirectorySeparatorChar));
            Object result = null;
            if (typeof(ScriptableObject).IsAssignableFrom(systemTypeInstance))
            {
                if (File.Exists(file + ".json"))
                {
                    ScriptableObject asset = ScriptableObject.CreateInstanceCore(systemTypeInstance, false);
                    JsonUtility.FromAssetJsonOverwrite(File.ReadAllText(file + ".json"), asset);
                    asset.Wake();
                    result = asset;
                }
            }
            else if (systemTypeInstance == typeof(UIElements.VisualTreeAsset) && File.Exists(file + ".uxml"))
            {
                result = new UIElements.VisualTreeAsset(File.ReadAllText(file + ".uxml"));
            }
            else if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
            {
                string found = Array.Find(s_TextExtensions, e => File.Exists(file + e));
                result = found == null ? null : new TextAsset(File.ReadAllBytes(file + found));
            }

            if (result is null && Array.Exists(s_ArtExtensions, e => File.Exists(file + e)))
            {
                Type type = systemTypeInstance == typeof(Object) ? typeof(Object).Assembly.GetType("UnityEngine.Texture2D") : systemTypeInstance;
                if (type != null && !type.IsAbstract && typeof(Object).IsAssignableFrom(type))
                {
                    result = ObjectCloner.NewInstance(type) as Object;
                }
            }

            if (result is null)
            {
                return null;
            }

            result.name = Path.GetFileName(path);
            lock (s_Loaded)
            {
                s_Loaded[key] = result;
            }

            return result;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var found = new List<T>();
            string folder = Path.Combine(UnityHost.ResourcesPath, path.Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(folder))
            {
                return found.ToArray();
            }

            var names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string file in Directory.GetFiles(folder))
            {
                names.Add(Path.GetFileNameWithoutExtension(file));
            }

            foreach (string name in names)
            {
                if (Load((path.Length > 0 ? path.TrimEnd('/') + "/" : string.Empty) + name, typeof(T)) is T asset)
                {
                    found.Add(asset);
                }
            }

            return found.ToArray();
        }

        // Unity's built-in assets (such as its fonts) are blank placeholders here.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var asset = (T)ObjectCloner.NewInstance(typeof(T));
            asset.name = path;
            return asset;
        }

        // Every loaded object of the type, inactive ones too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);

        /// <summary>
        /// Unlike Unity, which unloads assets in the background and completes the operation on a
        /// later frame, this stub unloads nothing and returns an operation that is already
        /// complete.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }

        /// <summary>
        /// Not part of Unity's Resources: this internal hook empties the path-and-type cache, so
        /// later Load calls read the files again and create new objects.
        /// </summary>
        internal static void ClearCache()
        {
            lock (s_Loaded)
            {
                s_Loaded.Clear();
            }
        }
    }
}
