/*
 * Resolves which method an ad-hoc test runs for a reflected member, and supplies the arguments and
 * instance needed to invoke it. GetDefaultMethod maps a method to itself, a property to its
 * getter, and a type to its static Main. GetDefaultParameters fills each parameter with its
 * declared default, an empty array for array parameters, or null. GetTargetObject builds an
 * instance through a parameterless constructor. TryGetDefaultParameter and GetTargetObject are
 * virtual, so subclasses can change how values and instances are supplied.
 */
using System;
using System.Reflection;

namespace AlneRio.AdHoc.TestRunner
{
    public abstract class AdHocDefaultsBase
    {
        public MethodInfo GetDefaultMethod(MemberInfo member)
        {
            if (member is MethodInfo)
            {
                return(MethodInfo)(object)member;
            }

            if (member is PropertyInfo)
            {
                // Passing nonPublic true means private and internal getters are also accepted. A
                // set-only property throws.
                MethodInfo getMethod = ((PropertyInfo)(object)member).GetGetMethod(nonPublic: true);

                if (getMethod == null)
                {
                    throw new Exception("Property doesn't have a 'get' method.");
                }
                return getMethod;
            }

            if (member is Type)
            {
                try
                {
                    Type type = (Type)(object)member;
                    BindingFlags bindingFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                    // The lookup is by name alone, so overloaded Main methods raise
                    // AmbiguousMatchException. A type with no static Main returns null.
                    return type.GetMethod("Main", bindingFlags);
                }
                catch (AmbiguousMatchException)
                {
                    throw new Exception("Found more than 1 Main method.");
                }
            }
            // Other member kinds, such as fields or events, yield null, and the caller turns that
            // into an error.
            return null;
        }

        public object[] GetDefaultParameters(ParameterInfo[] parameterInfos)
        {
            object[] defaultParameters = new object[parameterInfos.Length];

            for (int i = 0; i < parameterInfos.Length; i++)
            {
                ParameterInfo parameterInfo = parameterInfos[i];
                defaultParameters[i] = GetDefaultParameter(parameterInfo);
            }

            return defaultParameters;
        }

        public object GetDefaultParameter(ParameterInfo parameterInfo)
        {
            object result = TryGetDefaultParameter(parameterInfo);
            // An explicit default of null falls through as well, so `int[] x = null` still
            // receives an empty array.
            if (result != null)
            {
                return result;
            }
            var parameterType = parameterInfo.ParameterType;
            if (parameterType.IsArray)
            {
                return CreateEmptyArray(parameterType);
            }
            return null;
        }

        public virtual object TryGetDefaultParameter(ParameterInfo parameterInfo)
        {
            object result = parameterInfo.DefaultValue;
            // DBNull.Value is how reflection marks a parameter that declares no default.
            if (result != DBNull.Value)
            {
                return result;
            }
            return null;
        }

        public virtual object GetTargetObject(Type targetType)
        {
            // Only instance constructors with no parameters match, including non-public ones.
            ConstructorInfo defaultConstructor = targetType.GetConstructor(
                  BindingFlags.Public
                | BindingFlags.NonPublic
                | BindingFlags.Instance,
                null, new Type[0], null);

            if (defaultConstructor != null)
            {
                return defaultConstructor.Invoke(new object[0]);
            }
            throw new ArgumentException("The containing class must have a default constructor.");
        }

        private static object CreateEmptyArray(Type parameterType)
        {
            // One zero per dimension: for int[,] the rank is 2, so the shape is {0, 0} and
            // Activator creates a 0×0 array.
            object[] shape = new object[parameterType.GetArrayRank()];

            for (int i = 0; i < shape.Length; i++)
            {
                shape[i] = 0;
            }
            return Activator.CreateInstance(parameterType, shape);
        }
    }
}
