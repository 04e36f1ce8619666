/*
 * Runs a single method, property getter or type's Main as one test and reports it as passed or
 * failed. Run turns a cref into a member, and RunMember does the work. The defaults object picks
 * the method, its arguments and, for instance methods, a new target. The method is then invoked,
 * an awaitable result is waited on, and a non-void result is traced under _verbose. Setup problems
 * give NoTests, and exceptions from the call give a Failed result. Defining TRACE keeps the
 * conditional System.Diagnostics.Trace.WriteLine call compiled in.
 */
#define TRACE

using System;
using System.Linq;
using System.Reflection;

using TortaTec.Xml.Documentation;
using AlneRio.Framework;

namespace AlneRio.AdHoc.TestRunner
{
	/// <summary>
	/// This class provides a simplified version of the AdHoc test runner to run a single member (method, property or type), which is useful for running tests from a different product.
	/// </summary>
	public class MemberTestRunner
	{
		private readonly string testRunnerName;
		private readonly AdHocDefaultsBase adHocDefaults;

		/// <summary>
		/// Without defaults, an AdHocDefaults is used; the name may stay null and is copied into
		/// each TestResult.
		/// </summary>
		internal MemberTestRunner(string testRunnerName = null, AdHocDefaultsBase adHocDefaults = null)
		{
			this.testRunnerName = testRunnerName;
			this.adHocDefaults = adHocDefaults ?? new AdHocDefaults();
		}

		internal TestRunState Run(ITestListener testListener, Assembly assembly, string cref)
		{
			if (cref == null)
			{
				return TestRunState.NoTests;
			}

			// Don't try to run namespaces
			if (cref.StartsWith("N:"))
			{
				testListener.WriteLine
					("You can't execute a namespace as an ad-hoc test.", Category.Error);
				return TestRunState.NoTests;
			}

			MemberInfo member;
			try
			{
				member = MemberInfoUtilities.FindMemberInfo(assembly, cref);
			}
			catch (Exception exception)
			{
				testListener.WriteLine(exception.Message, Category.Error);
				return TestRunState.NoTests;
			}

			return this.RunMember(testListener, member);
		}

		internal TestRunState RunMember(ITestListener testListener, MemberInfo member)
		{
			MethodInfo method;
			object[] parms;
			try
			{
				method = adHocDefaults.GetDefaultMethod(member);
				// A type without a static Main gets a message; a member that is neither a method,
				// a property nor a type gets NoTests with no message.
				if (method == null && member is Type)
				{
					testListener.WriteLine("The target type doesn't contain tests from a known test framework or a 'Main' method.", Category.Error);
					return TestRunState.NoTests;
				}
				if (method == null)
				{
					return TestRunState.NoTests;
				}
			}
			catch (Exception exception)
			{
				testListener.WriteLine(exception.Message, Category.Error);
				return TestRunState.NoTests;
			}

			try
			{
				var parameterInfos = method.GetParameters();
				parms = adHocDefaults.GetDefaultParameters(parameterInfos);
			}
			catch (Exception exception)
			{
				testListener.WriteLine(exception.Message, Category.Error);
				return TestRunState.NoTests;
			}

			// An async method declared void has no task to wait on, so it is rejected before any
			// target is created.
			if (method.ReturnType == typeof(void) && AwaiterUtilities.IsAwaitMethod(method))
			{
				// async void seems impossible. Let's require using `Task`.
				testListener.WriteLine("Can't run async method that returns void. Please return `Task` instead.", Category.Error);
				return TestRunState.NoTests;
			}

			// Timing starts after the arguments are set up, so the duration covers target
			// construction, the call, waiting on the task and disposal.
			DateTime startTime = DateTime.Now;

			Exception exceptionThrown = null;
			try
			{
				object target;
				try
				{
					if (method.IsStatic)
					{
						target = null;
					}
					else
					{
						// Only the missing-constructor ArgumentException is reported as a setup
						// error; an exception thrown inside the constructor reaches the outer
						// catches and fails the test.
						target = adHocDefaults.GetTargetObject(method.ReflectedType);
					}
				}
				catch (ArgumentException e)
				{
					testListener.WriteLine(e.Message, Category.Error);
					return TestRunState.NoTests;
				}

				try
				{
					object result = method.Invoke(target, parms);
					// GetResult is also reached through Invoke, so a faulted task's exception
					// arrives wrapped in TargetInvocationException and is unwrapped below.
					result = AwaiterUtilities.SubstituteAwaiterResult(result);
					if (method.ReturnType != typeof(void) && !AwaiterUtilities.IsVoidTaskResult(result))
					{
						// Original Resident API prints anything except for void to debug trace output.
						Trace.WriteLine(result, "_verbose");
					}
				}
				finally
				{
					// The target is disposed even when the call throws; a static method has a null
					// target, so nothing is disposed.
					var d = target as IDisposable;
					if (d != null)
						d.Dispose();
				}
			}
			catch (TargetInvocationException e)
			{
				// Reports the exception the method itself threw rather than the reflection
				// wrapper.
				exceptionThrown = e.InnerException;
			}
			catch (Exception e)
			{
				exceptionThrown = e;
			}

			var testResult = new TestResult();
			testResult.TestRunnerName = this.testRunnerName;
			testResult.Name = MemberInfoUtilities.GetNameForMember(member);
			testResult.TimeSpan = DateTime.Now - startTime;
			testResult.TotalTests = 1;

			if (exceptionThrown != null)
			{
				testResult.State = TestState.Failed;
				testResult.Message = exceptionThrown.Message;
				testResult.StackTrace = exceptionThrown.ToString();
				testListener.TestFinished(testResult);
				return TestRunState.Failure;
			}
			else
			{
				testResult.State = TestState.Passed;
				testListener.TestFinished(testResult);
				return TestRunState.Success;
			}
		}

		/// <summary>
		/// Within this class, this nested type takes precedence over System.Diagnostics.Trace, so
		/// the result is written through the delegate that the static constructor installs.
		/// </summary>
		private class Trace
		{
			static Trace()
			{
				WriteLine = (value, category) => System.Diagnostics.Trace.WriteLine(value, category);
			}

			internal delegate void Action<in T1, in T2>(T1 arg1, T2 arg2);
			internal static Action<object, string> WriteLine;
		}
	}
}
