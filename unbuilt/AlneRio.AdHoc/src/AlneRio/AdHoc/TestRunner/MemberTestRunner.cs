/*
 * Executes one reflected member as a single ad-hoc test and reports the outcome to a listener. Run
 * checks and resolves a cref, then RunMember asks AdHocDefaultsBase for the method, arguments and
 * target instance. It invokes the method, passes the result through AwaiterUtilities, traces
 * non-void results, and disposes the target. Resolution and setup problems are written as errors
 * and return Error without calling TestFinished. Exceptions from the invoked code become a Failed
 * TestResult and return Failure.
 */
using System;
using System.Reflection;
using TortaTec.Xml.Documentation;
using AlneRio.AdHoc.TestRunner;
using AlneRio.Framework;
using AlneRio.Framework.Resident;

namespace AlneRio.AdHoc.TestRunner
{
    public class MemberTestRunner
    {
        private string testRunnerName;
        private AdHocDefaultsBase adHocDefaults;

        internal MemberTestRunner(string testRunnerName = null, AdHocDefaultsBase adHocDefaults = null)
        {
            this.testRunnerName = testRunnerName;
            // A null argument falls back to AdHocDefaults, so adHocDefaults is never null
            // afterwards.
            this.adHocDefaults = adHocDefaults ?? new AdHocDefaults();
        }

        internal TestRunState Run(ITestListener testListener, Assembly assembly, string cref)
        {
            if (cref == null)
            {
                return TestRunState.Error;
            }

            if (cref.StartsWith("N:"))
            {
                testListener.WriteLine("You can't execute a namespace as an ad-hoc test.", Category.Error);
                return TestRunState.Error;
            }

            MemberInfo member;
            try
            {
                member = MemberInfoUtilities.FindMemberInfo(assembly, cref);
            }
            catch (Exception titan)
            {
                testListener.WriteLine(titan.Message, Category.Error);
                return TestRunState.Error;
            }
            return RunMember(testListener, member);
        }

        internal TestRunState RunMember(ITestListener testListener, MemberInfo member)
        {
            MethodInfo method;
            try
            {
                method = adHocDefaults.GetDefaultMethod(member);
                // Only a Type gets an explanatory message here. Other unresolvable members, such
                // as fields, return Error silently.
                if (method == null)
                {
                    if (member is Type)
                    {
                        testListener.WriteLine("The target type doesn't contain tests from a known test framework or a 'Main' method.", Category.Error);
                        return TestRunState.Error;
                    }
                    return TestRunState.Error;
                }
            }
            catch (Exception titan)
            {
                testListener.WriteLine(titan.Message, Category.Error);
                return TestRunState.Error;
            }
            object[] parameters;
            try
            {
                var parameterInfos = method.GetParameters();
                parameters = adHocDefaults.GetDefaultParameters(parameterInfos);
            }
            catch (Exception titan)
            {
                testListener.WriteLine(titan.Message, Category.Error);
                return TestRunState.Error;
            }
            // This check runs before timing starts and before any target instance is constructed.
            if (method.ReturnType == typeof(void) && AwaiterUtilities.IsAwaitMethod(method))
            {
                testListener.WriteLine("Can't run async method that returns void. Please return `Task` instead.", Category.Error);
                return TestRunState.Error;
            }
            // The measured time covers target construction, invocation, result substitution and
            // disposal.
            var startTime = DateTime.Now;
            Exception exception = null;
            try
            {
                object target;
                try
                {
                    // Static methods are invoked with a null target, so no instance is constructed
                    // and nothing is disposed.
                    if (method.IsStatic)
                    {
                        target = null;
                    }
                    else
                    {
                        target = adHocDefaults.GetTargetObject(method.ReflectedType);
                    }
                }
                catch (ArgumentException argumentException)
                {
                    testListener.WriteLine(argumentException.Message, Category.Error);
                    return TestRunState.Error;
                }
                try
                {
                    var result = method.Invoke(target, parameters);
                    // Exceptions raised while substituting the result are caught by the outer
                    // handlers and count as failures.
                    result = AwaiterUtilities.SubstituteAwaiterResult(result);
                    // Void methods are skipped, as are results that IsVoidTaskResult reports as
                    // void tasks.
                    if (method.ReturnType != typeof(void) && !AwaiterUtilities.IsVoidTaskResult(result))
                    {
                        Trace.WriteLine(result, "_verbose");
                    }
                }
                finally
                {
                    // Disposal runs in finally, so an IDisposable target is released even when the
                    // method throws.
                    var disposable = target as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            catch (TargetInvocationException targetInvocationException)
            {
                // Invoke wraps exceptions thrown by the method, so the inner exception is used to
                // report the method's own message and stack trace.
                exception = targetInvocationException.InnerException;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            var testResult = new TestResult();
            testResult.TestRunnerName = testRunnerName;
            testResult.Name = member.GetNameForMember();
            testResult.TimeSpan = DateTime.Now - startTime;
            // Each call reports exactly one test, whether it passes or fails.
            testResult.TotalTests = 1;

            if (exception != null)
            {
                testResult.State = TestState.Failed;
                testResult.Message = exception.Message;
                testResult.StackTrace = exception.ToString();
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

        private static class Trace
        {
            /// <summary>
            /// A replaceable static delegate that, by default, forwards to
            /// System.Diagnostics.Trace. The nested class name also shadows that type inside
            /// RunMember.
            /// </summary>
            internal static Action<object, string> WriteLine =
               (value, category) => System.Diagnostics.Trace.WriteLine(value, category);
        }
    }
}
