using System;
using System.Reflection;
using System.Threading.Tasks;

namespace AlneRio.AdHoc
{
	/// <summary>
	/// Contains utility functions for calling async methods.
	/// </summary>
	public class AwaiterUtilities
	{
		/// <summary>
		/// Given a method that returns an awaiter, retrieves the underlying return result of the awaitable task associated with this awaiter.
		/// </summary>
		/// <param name="original">A reference to a task awaiter, or null.</param>
		/// <returns>The result of the task awaiter, or the original parameter.</returns>
		public static object SubstituteAwaiterResult(object original)
		{
			if (original == null)
			{
				return null;
			}

			// Looked up by name and exact empty signature, so any type exposing a parameterless
			// GetAwaiter counts as awaitable, not only Task.
			var getAwaiterMethod = original.GetType().GetMethod("GetAwaiter", new Type[0]);
			if (getAwaiterMethod == null || getAwaiterMethod.ReturnType == typeof(void))
				// The original object isn't a task at all, the underlying method is void, or this .NET version is old and
				// doesn't expose `Task.GetAwaiter()`.
			{
				return original;
			}

			// A void GetResult means a non-generic Task: it is awaited below, and as there is no
			// value to return, the task object itself is returned.
			var getResultMethod = getAwaiterMethod.ReturnType.GetMethod("GetResult", new Type[0]);
			if (getResultMethod == null)
			{
				// Not a task.
				return original;
			}

			// At this point we should have found:
			// public TaskAwaiter<TResult> Task.GetAwaiter();
			// public TResult TaskAwaiter<TResult>.GetResult();
			// And this code is redundant, but it doesn't hurt.

			object awaiter = getAwaiterMethod.Invoke(original, null);
			if (awaiter == null)
			{
				// Strange. The task object didn't give us back a proper awaiter.
				return original;
			}

			// GetResult blocks until the task finishes and rethrows its fault, so an async test's
			// failure surfaces as a TargetInvocationException in the caller.
			object result = getResultMethod.Invoke(awaiter, null);
			return getResultMethod.ReturnType == typeof(void) ? original : result;
		}

		/// <summary>
		/// Tells whether a result value is the `VoidTaskResult`, returned by async methods that return `Task`.
		/// </summary>
		/// <param name="result">An object.</param>
		/// <returns>True if this is the void task result.</returns>
		public static bool IsVoidTaskResult(object result)
		{
			// Compared by full name because this type is internal to the framework and can't be
			// referenced with typeof.
			if (result != null && result.GetType().FullName == "System.Threading.Tasks.VoidTaskResult")
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Tells whether a method is declared using the C# `async` keyword.
		/// </summary>
		/// <param name="method">A method.</param>
		/// <returns>True if the method was declared using `async`.</returns>
		public static bool IsAwaitMethod(MethodInfo method)
		{
			foreach (object attr in method.GetCustomAttributes(false))
			{
				// Matched by name so the check still compiles and runs where the attribute type
				// isn't referenceable.
				if (attr.GetType().FullName == "System.Runtime.CompilerServices.AsyncStateMachineAttribute")
				{
					return true;
				}
			}
			return false;
		}
	}
}
