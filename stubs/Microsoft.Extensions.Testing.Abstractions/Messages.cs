// Replacement for Microsoft.Extensions.Testing.Abstractions, which no registry serves: the
// JSON-line message types of the dotnet test protocol, as far as the .NET Core launcher reads them
// and the test runner replacements write them.
using System;
using Newtonsoft.Json.Linq;

namespace Microsoft.Extensions.Testing.Abstractions {
    public class Message {
        public string MessageType { get; set; }
        public JToken Payload { get; set; }
    }

    public class Test {
        public string FullyQualifiedName { get; set; }
    }

    public enum TestOutcome {
        None,
        Passed,
        Failed,
        Skipped,
        NotFound
    }

    public sealed class TestResult {
        public TestResult(Test test) {
            if (test == null) throw new ArgumentNullException(nameof(test));
            Test = test;
        }

        public Test Test { get; }
        public TestOutcome Outcome { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorStackTrace { get; set; }
        public TimeSpan Duration { get; set; }
    }
}
