// Stand-in for WebActivatorEx's PreApplicationStartMethodAttribute (package not served): names a
// static method that a host calls before the application starts.
using System;

namespace WebActivatorEx
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class PreApplicationStartMethodAttribute : Attribute
    {
        public PreApplicationStartMethodAttribute(Type type, string methodName)
        {
            Type = type;
            MethodName = methodName;
        }

        public Type Type { get; }

        public string MethodName { get; }

        public void InvokeMethod() => Type.GetMethod(MethodName).Invoke(null, null);
    }
}
