// Replacement for dotnet-test-nunit, which no registry serves: its entry point as
// AlneRio.NetCore.AdHoc calls it, in the test's own process: <assembly> -designtime --labels=Off
// [-test T]... It runs the selected NUnit tests through NUnit's own framework controller and
// writes one TestExecution.TestResult JSON line a test.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Xml;
using Microsoft.Extensions.Testing.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NUnit.Framework.Api;

namespace NUnit.Runner {
    public static class Program {
        public static int Main(string[] args) {
            var tests = new List<string>();
            for (int i = 1; i < args.Length; i++) {
                if (args[i] == "-test") {
                    tests.Add(args[++i]);
                }
            }
            string filter = tests.Count == 0 ? "<filter/>"
                : "<filter><or>" + string.Concat(tests.Select(test => "<test>" + SecurityElement.Escape(test) + "</test>")) + "</or></filter>";
            var controller = new FrameworkController(args[0], "0", new Dictionary<string, object>());
            controller.LoadTests();
            var results = new XmlDocument();
            results.LoadXml(controller.RunTests(filter));
            bool failed = false;
            foreach (XmlElement testCase in results.SelectNodes("//test-case")) {
                failed |= write(testCase);
            }
            return failed ? 1 : 0;
        }

        /// <summary>
        /// Writes the line of a test case; true when it failed.
        /// </summary>
        static bool write(XmlElement testCase) {
            TestOutcome outcome;
            switch (testCase.GetAttribute("result")) {
            case "Passed": outcome = TestOutcome.Passed; break;
            case "Failed": outcome = TestOutcome.Failed; break;
            default: outcome = TestOutcome.Skipped; break;
            }
            var testResult = new TestResult(new Test { FullyQualifiedName = testCase.GetAttribute("fullname") }) {
                Outcome = outcome,
                ErrorMessage = testCase.SelectSingleNode("failure/message|reason/message")?.InnerText,
                ErrorStackTrace = testCase.SelectSingleNode("failure/stack-trace")?.InnerText,
                Duration = TimeSpan.FromSeconds(double.Parse(testCase.GetAttribute("duration"), CultureInfo.InvariantCulture))
            };
            Console.WriteLine(JsonConvert.SerializeObject(new Message { MessageType = "TestExecution.TestResult", Payload = JToken.FromObject(testResult) }));
            return outcome == TestOutcome.Failed;
        }
    }
}
