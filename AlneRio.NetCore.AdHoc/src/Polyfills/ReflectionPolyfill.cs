/*
 * Adds GetTypeInfo, which returns the Type itself, and a parameterless GetCustomAttributes as
 * extension methods.
 */
using System;
using System.Reflection;

namespace Polyfills
{
    static class ReflectionPolyfill
    {
        public static Type GetTypeInfo (this Type type)
        {
            return type;
        }

        /// <summary>
        /// Passes false, so attributes inherited from base members are not requested.
        /// </summary>
        public static object [] GetCustomAttributes (this MemberInfo member)
        {
            return member.GetCustomAttributes(false);
        }
    }
}
