/*
 * Reads one output stream of the test-runner process line by line and splits each line into plain
 * text and an optional JSON test message. Text goes to the listener under the stream's category.
 * TestResult messages become AlneRio results passed to TestFinished, and other message types are
 * dropped. The loop ends at end of stream, so the task completes only after the process closes
 * that stream.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using AlneRio.Framework;
using Microsoft.Extensions.Testing.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlneRio.NetCore.TestRunner {
    class StreamToTestListener {
        /// <summary>
        /// A JSON message is recognised only when the line contains this exact text, which is an
        /// object whose first property is MessageType with a value starting with "Test".
        /// </summary>
        const string TestingMessagePrefix = "{\"MessageType\":\"Test";
        /// <summary>
        /// Text parts that start with this prefix are dropped instead of echoed.
        /// </summary>
        const string XUnitMessagePrefix = "{\"message\":\"test";

        public static async Task ProcessMessagesAsync(StreamReader reader,
            ITestListener testListener, Category category,
            string testRunnerName) {

            while(true) {
                var text = await reader.ReadLineAsync();

                if(text == null) {
                    break;
                }

                var lineAndMessage = splitLineAndMessage(text);
                var line = lineAndMessage.Item1;
                var json = lineAndMessage.Item2;

                if(line != null) {
                    if(!isXUnitMessage(line)) {
                        testListener.WriteLine(line, category);
                    }
                }

                if(json != null) {
                    try {
                        // A parse or conversion failure is not fatal: the raw JSON and the
                        // exception text are written out, and reading continues.
                        var message = JsonConvert.DeserializeObject<Message>(json);
                        switch(message.MessageType) {
                        case "TestExecution.TestStarted":
                            break;
                        case "TestExecution.TestResult":
                            var testResult = message.Payload.ToObject<Microsoft.Extensions.Testing.Abstractions.TestResult>();
                            var summary = toTestResult(testResult, testRunnerName);
                            testListener.TestFinished(summary);
                            break;
                        }

                    } catch(Exception e) {
                        testListener.WriteLine(json, category);
                        testListener.WriteLine(string.Concat(e), category);
                    }
                }
            }
        }

        static bool isXUnitMessage(string line) {
            return line.StartsWith(XUnitMessagePrefix);
        }

        /// <summary>
        /// Example: text followed by {"MessageType":"Test... gives (text, JSON). A line starting
        /// with the prefix gives (null, line), and a line without it gives (line, null).
        /// </summary>
        static Tuple<string, string> splitLineAndMessage(string text) {
            var i = text.IndexOf(TestingMessagePrefix);
            if(i == 0) {
                // Starts with message prefix
                return Tuple.Create((string)null, text);
            }

            if(i == -1) {
                return Tuple.Create(text, (string)null);
            }

            return Tuple.Create(text.Substring(0, i), text.Substring(i));
        }

        static AlneRio.Framework.TestResult toTestResult(Microsoft.Extensions.Testing.Abstractions.TestResult testResult, string testRunnerName) {
            var summary = new AlneRio.Framework.TestResult();
            summary.Name = testResult.Test.FullyQualifiedName;
            summary.Message = testResult.ErrorMessage;
            summary.StackTrace = testResult.ErrorStackTrace;
            summary.State = toTestState(testResult.Outcome);
            summary.TimeSpan = testResult.Duration;
            summary.TestRunnerName = testRunnerName;
            return summary;
        }

        /// <summary>
        /// Skipped and every unlisted outcome map to Ignored, so they never affect the pass or fail
        /// state.
        /// </summary>
        static TestState toTestState(TestOutcome testOutcome) {
            switch(testOutcome) {
            case TestOutcome.Passed:
                return TestState.Passed;
            case TestOutcome.Failed:
                return TestState.Failed;
            case TestOutcome.Skipped:
                return TestState.Ignored;
            default:
                return TestState.Ignored;
            }
        }
    }
}
