// Stand-in for FenmeFen's SingletonScriptableObject (FenmeFen.Singleton): the one asset of a type, loaded from Resources at its ResourcePath (a fresh one if none is shipped).
using System.Reflection;
using UnityEngine;

namespace FenmeFen.Singleton
{
    public class SingletonScriptableObject<T> : ScriptableObject where T : ScriptableObject
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    string folder = typeof(T).GetCustomAttribute<ResourcePathAttribute>(true)?.Path ?? string.Empty;
                    string path = folder.Length == 0 ? typeof(T).Name : folder.TrimEnd('/') + "/" + typeof(T).Name;
                    instance = Resources.Load<T>(path);
                    if (instance == null)
                    {
                        instance = CreateInstance<T>();
                    }
                }

                return instance;
            }
        }
    }
}
