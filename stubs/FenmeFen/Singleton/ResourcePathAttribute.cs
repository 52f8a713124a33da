// Stand-in for FenmeFen's ResourcePathAttribute (FenmeFen.Singleton): the Resources folder a singleton asset is loaded from.
using System;

namespace FenmeFen.Singleton
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ResourcePathAttribute : Attribute
    {
        public ResourcePathAttribute(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
