/*
 * Unwraps awaitable values by reflection, calling a parameterless GetAwaiter and then GetResult,
 * and recognises the runtime's internal void task result and async-method attribute by full type
 * name.
 */
using System;
using System.Reflection;

namespace AlneRio.AdHoc
{
    public class AwaiterUtilities
    {
        public static object SubstituteAwaiterResult(object original)
        {
            if (original == null) return null;
            // get an awaiter with no arguments (built-in awaiter)
            var getAwaiterMethodInfo = original.GetType().GetMethod("GetAwaiter", new Type[0]);
            if (getAwaiterMethodInfo == null || getAwaiterMethodInfo.ReturnType == typeof(void))
                return original;
            var getResultMethodInfo = getAwaiterMethodInfo.ReturnType.GetMethod("GetResult", new Type[0]);
            // A non-generic Task's awaiter has a void GetResult, so it falls through here and
            // comes back unchanged.
            if (getResultMethodInfo == null || getResultMethodInfo.ReturnType == typeof(void))
                return original;

            var awaiter = getAwaiterMethodInfo.Invoke(original, null);
            if (awaiter == null) return original;

            // Blocks until the awaitable completes, and any failure arrives wrapped in
            // TargetInvocationException.
            return getResultMethodInfo.Invoke(awaiter, null);
        }

        public static bool IsVoidTaskResult(object result)
        {
            // VoidTaskResult is internal, so it is matched by name rather than with typeof.
            if (result != null &&
                result.GetType().FullName == "System.Threading.Tasks.VoidTaskResult")
                return true;
            return false;
        }

        public static bool IsAwaitMethod(MethodInfo method)
        {
            // Inherited attributes are not searched.
            var attribs = method.GetCustomAttributes(false);
            foreach (var attrib in attribs)
            {
                if (attrib.GetType().FullName == "System.Runtime.CompilerServices.AsyncStateMachineAttribute")
                    return true;
            }
            return false;
        }
    }
}
