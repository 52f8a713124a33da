// Part of the stand-in for Unity's player loop: finds message methods (Awake, Update, ...) by reflection, any access level, cached per type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<(Type, string), MethodInfo> s_Cache = new Dictionary<(Type, string), MethodInfo>();

        // The most derived method of that name with no parameter or one, declared below MonoBehaviour/ScriptableObject.
        internal static MethodInfo Find(Type type, string name)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue((type, name), out MethodInfo found))
                {
                    return found;
                }

                for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(Flags))
                    {
                        if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1)
                        {
                            found = m;
                            if (m.GetParameters().Length == 0)
                            {
                                break;
                            }
                        }
                    }
                }

                s_Cache[(type, name)] = found;
                return found;
            }
        }

        // Calls the message if the object has it; exceptions are logged as Unity does. An IEnumerator result runs as a coroutine.
        internal static void Send(Object target, string name, object arg = null)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null)
            {
                return;
            }

            try
            {
                object result = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (result is IEnumerator routine && target is MonoBehaviour behaviour)
                {
                    behaviour.StartCoroutine(routine);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(Unwrap(e), target);
            }
        }

        // A delegate for a per-frame message (Update, LateUpdate, FixedUpdate), or null if the type has none.
        internal static Action Bind(Object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null || m.GetParameters().Length != 0)
            {
                return null;
            }

            if (m.ReturnType == typeof(void))
            {
                return (Action)m.CreateDelegate(typeof(Action), target);
            }

            return () => m.Invoke(target, null);
        }

        internal static Exception Unwrap(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null)
            {
                e = e.InnerException;
            }

            return e;
        }
    }
}
