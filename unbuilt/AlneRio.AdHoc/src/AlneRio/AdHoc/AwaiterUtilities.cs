/*
 * Unwraps awaitable values by reflection: SubstituteAwaiterResult looks for a parameterless
 * GetAwaiter whose return type has a parameterless GetResult, calls both, and returns the result.
 * For a task's awaiter, that call waits for completion. The other two helpers recognise the
 * runtime's internal VoidTaskResult type and the async state machine attribute by full type name,
 * so neither type has to be referenced at compile time.
 */
using System;
using System.Reflection;

namespace AlneRio.AdHoc
{
    public class AwaiterUtilities
    {
        public static object SubstituteAwaiterResult(object original)
        {
            if (original == null)
                return null;
            // Only a GetAwaiter declared on the type itself is found, whether instance or static;
            // an extension-method GetAwaiter is not seen by this lookup.
            var getAwaiter = original.GetType().GetMethod("GetAwaiter", new Type[0]);
            if (getAwaiter == null || getAwaiter.ReturnType == typeof(void)) // not an awaiter
                return original;
            var getResult = getAwaiter.ReturnType.GetMethod("GetResult", new Type[0]);
            if (getResult == null) // not an awaiter
                return original;

            var awaiter = getAwaiter.Invoke(original, null);
            if (awaiter == null)
                return original;

            // A void GetResult, as a non-generic Task's, still waits and rethrows; the task
            // itself is returned.
            var result = getResult.Invoke(awaiter, null);
            return getResult.ReturnType == typeof(void) ? original : result;
        }

        public static bool IsVoidTaskResult(object result)
        {
            if (result != null && result.GetType().FullName == "System.Threading.Tasks.VoidTaskResult")
                return true;
            return false;
        }

        public static bool IsAwaitMethod(MethodInfo method)
        {
            foreach (var attribute in method.GetCustomAttributes(false))
            {
                if (attribute.GetType().FullName == "System.Runtime.CompilerServices.AsyncStateMachineAttribute")
                    return true;
            }
            return false;
        }
    }
}
