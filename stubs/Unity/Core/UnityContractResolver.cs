// Part of the stand-in for UnityEngine's JsonUtility (Unity does not run here): Newtonsoft sees only the fields Unity would serialize.
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    internal sealed class UnityContractResolver : DefaultContractResolver
    {
        private readonly bool m_WithReferences;

        // withReferences: also the Object-reference fields, as asset files hold them (written inline here).
        internal UnityContractResolver(bool withReferences = false) => m_WithReferences = withReferences;

        protected override List<MemberInfo> GetSerializableMembers(Type objectType) => new List<MemberInfo>(SerializedFields.Of(objectType, m_WithReferences));

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);
            property.Readable = true;
            property.Writable = true;
            property.Ignored = false;
            property.ValueProvider = new FieldValueProvider((FieldInfo)member);
            return property;
        }

        // Unity writes a null string as "" and a null list or array as [].
        private sealed class FieldValueProvider : IValueProvider
        {
            private readonly FieldInfo m_Field;

            public FieldValueProvider(FieldInfo field) => m_Field = field;

            public void SetValue(object target, object value) => m_Field.SetValue(target, value);

            public object GetValue(object target)
            {
                object value = m_Field.GetValue(target);
                Type type = m_Field.FieldType;
                if (value != null)
                {
                    return value;
                }

                if (type == typeof(string))
                {
                    return string.Empty;
                }

                if (type.IsArray)
                {
                    return Array.CreateInstance(type.GetElementType(), 0);
                }

                return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? Activator.CreateInstance(type) : null;
            }
        }
    }
}
