/*
 * Finds exactly one method declared on the type itself, public or not, with the given name,
 * parameter count and static or instance kind. Inherited methods are not considered. None or
 * several matches throw MissingMethodException, so overloads with the same parameter count are
 * never picked silently.
 */
using System;
using System.Linq;
using System.Reflection;

namespace CalnoLio
{
    static class MethodLookup
    {
        internal static MethodInfo Require(Type type, string name, int count, bool isStatic)
        {
            if (type == null) throw new ArgumentNullException("type");
            var flags = (BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
            MethodInfo[] methods = type.GetMethods(flags).Where(method => method.Name == name && method.GetParameters().Length == count).ToArray();
            if (methods.Length != 1) throw new MissingMethodException(type.FullName, name);
            return methods[0];
        }
    }
}
