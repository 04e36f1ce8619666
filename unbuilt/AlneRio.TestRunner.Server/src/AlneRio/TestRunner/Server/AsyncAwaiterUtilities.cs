/*
 * Wraps any object that has a reflection-found GetAwaiter/GetResult pair in an Awaitable, so the
 * C# await keyword can be used on it when its type is known only at run time. FindAwaitable
 * returns null for anything that is not awaitable. Otherwise the Awaitable hands out one Awaiter,
 * which forwards OnCompleted, IsCompleted and GetResult to the real awaiter object.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace AlneRio.TestRunner.Server
{
    public class AsyncAwaiterUtilities
    {
        public static Awaitable FindAwaitable(object original)
        {
            if (original == null)
                return null;
            var getAwaiter = original.GetType().GetMethod("GetAwaiter", new Type[0]);
            if (getAwaiter == null || getAwaiter.ReturnType == typeof(void)) // not an awaiter
                return null;
            // A GetResult that returns void, as a non-generic Task's does, is awaited too and
            // yields null.
            var getResult = getAwaiter.ReturnType.GetMethod("GetResult", new Type[0]);
            if (getResult == null) // not an awaiter
                return null;

            var awaiter = getAwaiter.Invoke(original, null);

            if (awaiter == null)
                return null;

            return new Awaitable(getResult, awaiter);
        }

        public class Awaitable
        {
            private readonly Awaiter awaiter;

            public Awaitable(MethodInfo getResult, object awaiter)
            {
                this.awaiter = new Awaiter(getResult, awaiter);
            }

            public Awaiter GetAwaiter()
            {
                return awaiter;
            }
        }

        public class Awaiter : INotifyCompletion
        {
            private readonly MethodInfo getResult;
            private readonly object awaiter;

            public Awaiter(MethodInfo getResult, object awaiter)
            {
                this.getResult = getResult;
                this.awaiter = awaiter;
            }

            public void OnCompleted(Action continuation)
            {
                var incp = awaiter as INotifyCompletion;
                incp?.OnCompleted(continuation);
            }

            public object GetResult()
            {
                // This is invoked by reflection, so an exception thrown by the underlying
                // GetResult arrives wrapped in a TargetInvocationException.
                return getResult.Invoke(awaiter, null);
            }

            /// <summary>
            /// This is read by reflection on every access; if the property is missing or is not a
            /// bool, this getter throws.
            /// </summary>
            public bool IsCompleted => (bool)awaiter
                .GetType()
                .GetProperty("IsCompleted")
                .GetValue(awaiter, null);
        }
    }
}
