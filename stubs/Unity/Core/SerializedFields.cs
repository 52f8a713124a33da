// Part of the stand-in for Unity's serializer (Unity does not run here): which fields Unity would serialize, for Instantiate and JsonUtility,
// and the instances it gives a new component's serialized class fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class SerializedFields
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<(Type, bool), FieldInfo[]> s_Cache = new Dictionary<(Type, bool), FieldInfo[]>();

        // Public and [SerializeField] fields of serializable types, base classes first. For Instantiate (withReferences),
        // Object references count, and the stand-ins' own types (UnityEngine.*, TMPro) keep all their fields.
        internal static FieldInfo[] Of(Type type, bool withReferences)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue((type, withReferences), out FieldInfo[] cached))
                {
                    return cached;
                }

                var fields = new List<FieldInfo>();
                for (Type t = type; t != null && !IsRoot(t); t = t.BaseType)
                {
                    var declared = new List<FieldInfo>();
                    foreach (FieldInfo f in t.GetFields(Flags))
                    {
                        bool marked = f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true)
                            || (withReferences && IsStandIn(t));
                        if (marked && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && IsSerializable(f.FieldType, withReferences, true))
                        {
                            declared.Add(f);
                        }
                    }

                    fields.InsertRange(0, declared);
                }

                cached = fields.ToArray();
                s_Cache[(type, withReferences)] = cached;
                return cached;
            }
        }

        // As Unity's serializer does for a new component: each serialized field of a [Serializable] class (a UnityEvent,
        // a settings class) that is null after construction gets an instance, and so on inside it (Unity stops at depth 10).
        internal static void GiveInstances(object target, int depth = 0)
        {
            foreach (FieldInfo f in Of(target.GetType(), false))
            {
                Type t = f.FieldType;
                bool list = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
                if (depth < 10 && t.IsClass && t != typeof(string) && !t.IsArray && !list && f.GetValue(target) == null)
                {
                    object value = t.GetConstructor(Flags, Type.EmptyTypes) != null
                        ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
                    GiveInstances(value, depth + 1);
                    f.SetValue(target, value);
                }
            }
        }

        private static bool IsRoot(Type t)
        {
            return t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
                || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(ValueType);
        }

        internal static bool IsStandIn(Type t)
        {
            return t.Namespace != null && (t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal) || t.Namespace.StartsWith("TMPro", StringComparison.Ordinal));
        }

        internal static bool IsSerializable(Type t, bool withReferences, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string))
            {
                return true;
            }

            if (typeof(Object).IsAssignableFrom(t))
            {
                return withReferences;
            }

            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsPointer || t.IsAbstract || typeof(IDictionary).IsAssignableFrom(t))
            {
                return false;
            }

            if (t.IsArray)
            {
                return allowCollection && t.GetArrayRank() == 1 && IsSerializable(t.GetElementType(), withReferences, false);
            }

            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return allowCollection && IsSerializable(t.GetGenericArguments()[0], withReferences, false);
            }

            if (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal))
            {
                return false;
            }

            return (t.IsValueType && IsStandIn(t)) || t.IsDefined(typeof(SerializableAttribute), false);
        }
    }
}
