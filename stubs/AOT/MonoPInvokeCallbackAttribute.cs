// Stand-in for Unity's AOT.MonoPInvokeCallbackAttribute (marks native callbacks for IL2CPP; nothing to do here).
using System;

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }
}
