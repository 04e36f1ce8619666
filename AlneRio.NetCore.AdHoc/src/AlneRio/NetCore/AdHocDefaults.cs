/*
 * Picks what an ad hoc run invokes for a reflected member and builds placeholder arguments for it.
 * GetDefaultMethod maps a method to itself, a property to its getter and a type to a static method
 * named Main, and returns null for any other member. GetDefaultParameters then supplies one value
 * per parameter so the chosen method can be invoked by reflection.
 */
using System;
using System.Reflection;

namespace AlneRio.NetCore
{
    public class AdHocDefaults
    {
        public static MethodInfo GetDefaultMethod(MemberInfo member)
        {
            if (member is MethodInfo)
            {
                // The target is an individual method.
                return (MethodInfo)member;
            }

            if (member is PropertyInfo)
            {
                // The target is a property "get" method.
                var prop = (PropertyInfo)member;
                // Passing true also accepts a non-public getter.
                var getMethod = prop.GetGetMethod(true);
                if (getMethod == null)
                {
                    throw new Exception("Property doesn't have a 'get' method.");
                }

                return getMethod;
            }

            if (member is TypeInfo)
            {
                try
                {
                    // The target is a type.
                    // Locate a "Main" method
                    var type = (TypeInfo)member;
                    var flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                    // Returns null when the type has no static Main, because instance methods
                    // aren't searched. Several static Main overloads make GetMethod throw
                    // AmbiguousMatchException, which is rethrown with a readable message.
                    return type.GetMethod("Main", flags);
                }
                catch (AmbiguousMatchException)
                {
                    throw new Exception("Found more than 1 Main method.");
                }
            }

            return null;
        }

        public static object[] GetDefaultParameters(ParameterInfo[] parameterInfos)
        {
            return getDefaultParameters(parameterInfos);
        }

        private static object[] getDefaultParameters(ParameterInfo[] parameterInfos)
        {
            // The result lines up index by index with parameterInfos, and an empty list gives an
            // empty array.
            var parameters = new object[parameterInfos.Length];
            for (var i = 0; i < parameterInfos.Length; i++)
            {
                var param = parameterInfos[i];
                parameters[i] = getDefaultParameter(param);
            }
            return parameters;
        }

        private static object getDefaultParameter(ParameterInfo parameterInfo)
        {
            var paramType = parameterInfo.ParameterType;
            // Array parameters get an empty array of the same rank, and every other parameter gets
            // null. For string[] the bounds are {0}, giving new string[0]; for int[,] they are
            // {0,0}.
            if (paramType.IsArray)
            {
                // Construct an "empty" array
                var args = new object[paramType.GetArrayRank()];
                for (var i = 0; i < args.Length; i++)
                {
                    args[i] = 0;
                }

                return Activator.CreateInstance(paramType, args);
            }

            return null;
        }
    }
}
