/*
 * Plain record of one finished test, filled by a runner such as AdHocTestRunner and handed to
 * ITestListener.TestFinished.
 */
using System;
using System.Reflection;

namespace AlneRio.Framework
{
    public class TestResult
    {
        public string Name;
        public Type FixtureType;
        public MemberInfo Method;
        public string Message;
        public string StackTrace;
        public TestState State;
        public TimeSpan TimeSpan;
        public int TotalTests;
        public string TestRunnerName;
    }
}
