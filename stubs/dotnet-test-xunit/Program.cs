// Replacement for dotnet-test-xunit, which no registry serves: its entry point as
// AlneRio.NetCore.AdHoc calls it, in the test's own process: <assembly> -designtime -json
// [-namespace N] [-class C]... [-method M]. It runs the selected xunit tests through
// xunit.runner.utility and writes one TestExecution.TestResult JSON line a test.
using System;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Testing.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Xunit.Abstractions;

namespace Xunit.Runner.DotNet {
    public static class Program {
        public static int Main(string[] args) {
            var filters = new XunitFilters();
            for (int i = 1; i < args.Length; i++) {
                switch (args[i]) {
                case "-namespace": filters.IncludedNamespaces.Add(args[++i]); break;
                case "-class": filters.IncludedClasses.Add(args[++i]); break;
                case "-method": filters.IncludedMethods.Add(args[++i]); break;
                }
            }
            using (var controller = new XunitFrontController(AppDomainSupport.Denied, args[0], shadowCopy: false))
            using (var discovery = new TestDiscoverySink()) {
                controller.Find(false, discovery, TestFrameworkOptions.ForDiscovery());
                discovery.Finished.WaitOne();
                var sink = new ResultSink();
                controller.RunTests(discovery.TestCases.Where(filters.Filter).ToList(), sink, TestFrameworkOptions.ForExecution());
                sink.Finished.WaitOne();
                return sink.Failed ? 1 : 0;
            }
        }

        class ResultSink : IMessageSink {
            public readonly ManualResetEvent Finished = new ManualResetEvent(false);
            public bool Failed;

            public bool OnMessage(IMessageSinkMessage message) {
                switch (message) {
                case ITestPassed passed:
                    write(passed, TestOutcome.Passed, null, null);
                    break;
                case ITestFailed failed:
                    Failed = true;
                    write(failed, TestOutcome.Failed, ExceptionUtility.CombineMessages(failed), ExceptionUtility.CombineStackTraces(failed));
                    break;
                case ITestSkipped skipped:
                    write(skipped, TestOutcome.Skipped, skipped.Reason, null);
                    break;
                case ITestAssemblyFinished _:
                    Finished.Set();
                    break;
                }
                return true;
            }

            static void write(ITestResultMessage result, TestOutcome outcome, string message, string stackTrace) {
                var method = result.TestCase.TestMethod;
                var test = new Test { FullyQualifiedName = method.TestClass.Class.Name + "." + method.Method.Name };
                var testResult = new TestResult(test) {
                    Outcome = outcome,
                    ErrorMessage = message,
                    ErrorStackTrace = stackTrace,
                    Duration = TimeSpan.FromSeconds((double)result.ExecutionTime)
                };
                Console.WriteLine(JsonConvert.SerializeObject(new Message { MessageType = "TestExecution.TestResult", Payload = JToken.FromObject(testResult) }));
            }
        }
    }
}
