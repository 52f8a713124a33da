// Part of the stand-in for Unity's Object.Instantiate (Unity does not run here): clones hierarchies and serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original.m_Destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is GameObject || original is Component)
            {
                GameObject source = original as GameObject ?? ((Component)original).gameObject;
                PlayerLoop.BeginDefer();
                try
                {
                    GameObject root = CloneTree(source, map);
                    root.name = source.name + "(Clone)";
                    foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
                    {
                        if (pair.Key is Component && !(pair.Key is Transform))
                        {
                            CopyFields(pair.Key, pair.Value, map, 0);
                        }
                    }

                    if (parent is not null)
                    {
                        root.transform.SetParent(parent, worldSpace);
                    }

                    if (position.HasValue)
                    {
                        root.transform.position = position.Value;
                        root.transform.rotation = rotation ?? Quaternion.identity;
                    }
                }
                finally
                {
                    PlayerLoop.EndDefer(false);
                }

                return (Object)map[original];
            }

            if (original is ScriptableObject asset)
            {
                ScriptableObject copy = ScriptableObject.CreateInstanceCore(original.GetType(), false);
                map[asset] = copy;
                CopyFields(asset, copy, map, 0);
                copy.name = original.name + "(Clone)";
                copy.Wake();
                return copy;
            }

            Object plain = original.CloneShallow();
            plain.name = original.name + "(Clone)";
            return plain;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name);
            go.m_ActiveSelf = source.m_ActiveSelf;
            go.tag = source.tag;
            go.layer = source.layer;
            if (source.transform is RectTransform)
            {
                go.UseRectTransform();
            }

            go.transform.CopyLocal(source.transform);
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (Component component in source.m_Components.ToArray())
            {
                if (component is Transform || component.m_Destroyed)
                {
                    continue;
                }

                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                if (component is Behaviour behaviour)
                {
                    ((Behaviour)copy).m_Enabled = behaviour.m_Enabled;
                }

                map[component] = copy;
                go.Attach(copy);
            }

            foreach (Transform child in source.transform.m_Children.ToArray())
            {
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            }

            return go;
        }

        private static void CopyFields(object source, object target, Dictionary<object, object> map, int depth)
        {
            foreach (FieldInfo field in SerializedFields.Of(source.GetType(), true))
            {
                field.SetValue(target, CloneValue(field.GetValue(source), map, depth));
            }
        }

        // Object references inside the clone are re-pointed; lists, arrays and [Serializable] values are copied.
        private static object CloneValue(object value, Dictionary<object, object> map, int depth)
        {
            if (value is null || value is string)
            {
                return value;
            }

            if (value is Object reference)
            {
                return map.TryGetValue(reference, out object counterpart) ? counterpart : reference;
            }

            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || depth >= 10 || (type.IsValueType && SerializedFields.IsStandIn(type)))
            {
                return value;
            }

            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CloneValue(array.GetValue(i), map, depth + 1), i);
                }

                return copy;
            }

            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                {
                    copy.Add(CloneValue(item, map, depth + 1));
                }

                return copy;
            }

            if (!SerializedFields.IsSerializable(type, true, false))
            {
                return value;
            }

            object clone = type.IsValueType ? value : NewInstance(type);
            CopyFields(value, clone, map, depth + 1);
            return clone;
        }

        internal static object NewInstance(Type type)
        {
            return type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
        }
    }
}
