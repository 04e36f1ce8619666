/*
 * Runs a single member as an ad hoc test. It resolves the member to a method with AdHocDefaults,
 * builds placeholder arguments, creates an instance when the method isn't static, invokes the
 * method and reports one pass or failure to the listener. Problems found before invocation are
 * written as warnings and return NoTests without a TestFinished report. Only member targets are
 * handled: assembly and namespace runs throw NotSupportedException.
 */
using System;
using AlneRio.Framework;
using System.Reflection;

namespace AlneRio.NetCore
{
    public class AdHocTestRunner : ITestRunner
    {
        public TestRunState RunMember(ITestListener testListener, Assembly assembly, MemberInfo member)
        {
            MethodInfo method;
            try
            {
                method = AdHocDefaults.GetDefaultMethod(member);
                // A type with no static Main gets a warning. Fields, events and other members with
                // no default method return NoTests silently.
                if (method == null && member is TypeInfo)
                {
                    testListener.WriteLine("The target type doesn't contain tests from a known test framework or a 'Main' method.", Category.Warning);
                    return TestRunState.NoTests;
                }
                if (method == null)
                {
                    return TestRunState.NoTests;
                }
            }
            catch (Exception ex)
            {
                // Covers a property without a getter and a type with several Main methods.
                testListener.WriteLine(ex.Message, Category.Warning);
                return TestRunState.NoTests;
            }

            object[] parameters;
            try
            {
                var parameterInfos = method.GetParameters();
                parameters = AdHocDefaults.GetDefaultParameters(parameterInfos);
            }
            catch (Exception ex)
            {
                testListener.WriteLine(ex.Message, Category.Warning);
                return TestRunState.NoTests;
            }

            // Timing starts before construction, so the reported duration includes the constructor
            // and Dispose as well as the call itself.
            var start = DateTime.Now;
            Exception exception = null;
            try
            {
                object declaringObj = null;
                if (!method.IsStatic)
                {
                    // Use reflection to execute method on a new object
                    var declType = method.DeclaringType;
                    // GetConstructor with an empty type array finds only a public parameterless
                    // constructor.
                    var constructor = declType.GetConstructor(new Type[0]);

                    if (constructor == null)
                    {
                        testListener.WriteLine("The containing class must have a default constructor.", Category.Warning);
                        return TestRunState.NoTests;
                    }

                    declaringObj = constructor.Invoke(new object[0]);
                }

                // A null or non-disposable instance gives a null resource, which using accepts. A
                // disposable instance is disposed after the call, even when the call throws.
                using (declaringObj as IDisposable)
                {
                    var result = method.Invoke(declaringObj, parameters);
                    // A non-void return value is passed to VerboseWriter as Output; void methods
                    // produce no output.
                    if (method.ReturnType != typeof(void))
                    {
                        VerboseWriter.Write(testListener, Category.Output, result);
                    }
                }
            }
            catch(TargetInvocationException tie)
            {
                // Reflection wraps the invoked code's exception, so the inner one is unwrapped to
                // report the real message and stack trace.
                exception = tie.InnerException;
            }
            catch (Exception ex)
            {
                // Any other failure inside the block, such as one raised while writing the return
                // value, also marks the test as failed.
                exception = ex;
            }

            // TotalTests is 1 because exactly one method was invoked. StackTrace takes the full
            // exception text, including its type and message.
            var testResult = new AlneRio.Framework.TestResult();
            testResult.Name = toName(member);
            testResult.TimeSpan = DateTime.Now - start;
            testResult.TotalTests = 1;
            if (exception != null)
            {
                testResult.State = TestState.Failed;
                testResult.Message = exception.Message;
                testResult.StackTrace = exception.ToString();
                testListener.TestFinished(testResult);
                return TestRunState.Failure;
            }

            testResult.State = TestState.Passed;
            testListener.TestFinished(testResult);
            return TestRunState.Success;
        }

        private static string toName(MemberInfo member)
        {
            // The reported name is the declaring type plus the member; a top-level type has no
            // declaring type and is reported by its full name.
            if (member.DeclaringType == null)
            {
                return ((Type)member).FullName;
            }
            return member.DeclaringType.FullName + "." + member.Name;
        }

        /// <summary>
        /// A TestRunnerTarget for an assembly or a namespace throws here when run with this runner.
        /// </summary>
        public TestRunState RunAssembly(ITestListener testListener, Assembly assembly)
        {
            throw new NotSupportedException();
        }

        public TestRunState RunNamespace(ITestListener testListener, Assembly assembly, string ns)
        {
            throw new NotSupportedException();
        }
    }
}
