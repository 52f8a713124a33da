// Stand-in for FenmeFen's SerializePropertyAttribute (FenmeFen.DAI): names the field an inspector property shows; no effect here.
using System;

namespace FenmeFen.DAI
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SerializePropertyAttribute : Attribute
    {
        public SerializePropertyAttribute(string fieldName)
        {
            FieldName = fieldName;
        }

        public string FieldName { get; }
    }
}
