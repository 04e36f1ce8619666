/*
 * Tests whether an object is an instance of a Type known only at run time by building
 * ObjectIsType<T> for that type and applying the is operator. Open generic types return false,
 * because no closed T can be made from them.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace AlneRio.TestRunner.Server
{
    internal static class ObjectTypeUtilities
    {
        internal static bool IsType(this object obj, Type type)
        {
            if (type.ContainsGenericParameters)
                return false;
            var isTypeOf = typeof(ObjectIsType<>).MakeGenericType(type);
            return ((IObjectIsType)Activator.CreateInstance(isTypeOf)).IsType(obj);
        }

        /// <summary>
        /// Without a constraint, value types are tested too.
        /// </summary>
        private class ObjectIsType<T> : IObjectIsType
        {
            public bool IsType(object ob)
            {
                return ob is T;
            }
        }

        private interface IObjectIsType
        {
            bool IsType(object ob);
        }
    }
}
