/*
 * Runs one member of an assembly as an ad-hoc test and reports the outcome to an ITestListener.
 * RunAsync resolves a cref string to a member. RunMemberAsync then asks the AdHocDefaultsBase for
 * the method to call, its target instance and its arguments, invokes the method, awaits the result
 * when it is awaitable, and passes a returned value to the return writer. Setup failures are
 * written to the listener and end with TestRunState.Error, while an exception from the call itself
 * becomes a failed TestResult and TestRunState.Failure.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using AlneRio.Framework;
using AlneRio.AdHoc.TestRunner;
using AlneRio.AdHoc;
using TortaTec.Xml.Documentation;

namespace AlneRio.TestRunner.Server
{
    public class AsyncMemberTestRunner
    {
        private readonly string testRunnerName;
        private readonly AdHocDefaultsBase adHocDefaults;
        private readonly Action<object> returnWriter;

        public AsyncMemberTestRunner(string testRunnerName = null, AdHocDefaultsBase adHocDefaults = null, Action<object> returnWriter = null)
        {
            this.testRunnerName = testRunnerName;
            // Without supplied defaults, AdHocDefaults is used, which can also hand a DTE object
            // kept in the AppDomain data to matching parameters.
            this.adHocDefaults = adHocDefaults ?? new AdHocDefaults();
            this.returnWriter = returnWriter ?? (x => Trace.WriteLine(x, "_verbose"));
        }

        public async Task<TestRunState> RunAsync(ITestListener testListener, Assembly assembly, string cref)
        {
            // A null cref yields Error without writing anything to the listener.
            if (cref == null)
                return TestRunState.Error;

            // In cref notation an "N:" prefix names a namespace, which has no single method that
            // could be run.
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
            catch (Exception e)
            {
                testListener.WriteLine(e.Message, Category.Error);
                return TestRunState.Error;
            }

            return await RunMemberAsync(testListener, member);
        }

        public async Task<TestRunState> RunMemberAsync(ITestListener testListener, MemberInfo member)
        {
            MethodInfo method;
            try
            {
                method = adHocDefaults.GetDefaultMethod(member);
                if (method == null)
                {
                    testListener.WriteLine("The target must be a method, property or class with a 'Main' method.", Category.Error);
                    return TestRunState.Error;
                }
            }
            catch (Exception e)
            {
                testListener.WriteLine(e.Message, Category.Error);
                return TestRunState.Error;
            }

            object obj;
            try
            {
                // Static methods get a null target. Only an ArgumentException from GetTargetObject
                // is turned into Error here; any other exception propagates out of this method.
                obj = method.IsStatic ? null : adHocDefaults.GetTargetObject(method.ReflectedType);
            }
            catch (ArgumentException e)
            {
                testListener.WriteLine(e.Message, Category.Error);
                return TestRunState.Error;
            }

            ParameterInfo[] parameters;
            object[] args;
            try
            {
                parameters = method.GetParameters();
                args = adHocDefaults.GetDefaultParameters(parameters);
            }
            catch (Exception e)
            {
                testListener.WriteLine(e.Message, Category.Error);
                return TestRunState.Error;
            }

            // block attempts to async void functions
            if (method.ReturnType == typeof(void) && AwaiterUtilities.IsAwaitMethod(method))
            {
                testListener.WriteLine("Can't run async method that returns void. Please return 'Task' instead.", Category.Error);
                return TestRunState.Error;
            }

            var startTime = DateTime.Now;
            Exception exception = null;
            try
            {
                try
                {
                    // Both this call and the reflective GetResult behind the await wrap thrown
                    // exceptions in TargetInvocationException. That wrapper is unwrapped below, so
                    // the listener sees the method's own exception.
                    var result = method.Invoke(obj, args);
                    var awaitable = AsyncAwaiterUtilities.FindAwaitable(result);
                    if (awaitable != null)
                        result = await awaitable;

                    // Print the return value.
                    if (method.ReturnType != typeof(void)
                        && method.ReturnType != typeof(Task)
                        && !AwaiterUtilities.IsVoidTaskResult(result))
                    {
                        returnWriter(result);
                    }
                }
                finally
                {
                    (obj as IDisposable)?.Dispose();
                }
            }
            catch (TargetInvocationException e)
            {
                exception = e.InnerException;
            }
            catch (Exception e)
            {
                exception = e;
            }

            var result_ = new TestResult();
            result_.TestRunnerName = testRunnerName;
            result_.Name = MemberInfoUtilities.GetNameForMember(member);
            // Timing starts after argument setup, so it covers the call, the await and the return
            // writer.
            result_.TimeSpan = DateTime.Now - startTime;
            result_.TotalTests = 1;
            if (exception != null)
            {
                result_.State = TestState.Failed;
                result_.Message = exception.Message;
                result_.StackTrace = exception.ToString();
                testListener.TestFinished(result_);
                return TestRunState.Failure;
            }
            result_.State = TestState.Passed;
            testListener.TestFinished(result_);
            return TestRunState.Success;
        }
    }
}
