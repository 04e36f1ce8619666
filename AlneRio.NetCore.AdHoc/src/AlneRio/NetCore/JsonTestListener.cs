/*
 * Reports to the console. Each finished test becomes one line of JSON in a fixed
 * TestExecution.TestResult message shape, while other text goes to standard output or standard
 * error by category. JsonUtilities quotes and escapes the values placed in that JSON.
 */
using System;
using AlneRio.Framework;

namespace AlneRio.NetCore
{
    public class JsonTestListener : ITestListener
    {
        public void TestFinished(AlneRio.Framework.TestResult summary)
        {
            var message = toJMessage(summary);
            Console.WriteLine(message);
        }

        private static string toJMessage(AlneRio.Framework.TestResult summary)
        {
            // The test name fills both DisplayName fields and FullyQualifiedName. A null Message
            // or StackTrace becomes JSON null, and Duration is the quoted TimeSpan text, such as
            // 00:00:01.5000000.
            return $"{{\"MessageType\":\"TestExecution.TestResult\",\"Payload\":{{\"Test\":{{\"CodeFilePath\":null,\"DisplayName\":{JsonUtilities.ToJString(summary.Name)},\"FullyQualifiedName\":{JsonUtilities.ToJString(summary.Name)},\"Id\":null,\"LineNumber\":null,\"Properties\":{{}}}},\"Outcome\":{toTestOutcome(summary.State)},\"ErrorMessage\":{JsonUtilities.ToJString(summary.Message)},\"ErrorStackTrace\":{JsonUtilities.ToJString(summary.StackTrace)},\"DisplayName\":{JsonUtilities.ToJString(summary.Name)},\"Messages\":[],\"ComputerName\":null,\"Duration\":{JsonUtilities.ToJString(summary.TimeSpan)},\"StartTime\":\"2016-07-05T15:37:13.7541792+01:00\",\"EndTime\":\"2016-07-05T15:37:14.1812707+01:00\"}}}}";
        }

        private static int toTestOutcome(TestState testState)
        {
            // Passed maps to 1, Failed to 2 and Ignored to 3; NotRun and any other state map to 0.
            switch (testState)
            {
                case TestState.Passed:
                    return 1;
                case TestState.Failed:
                    return 2;
                case TestState.Ignored:
                    return 3;
                case TestState.NotRun:
                default:
                    return 0; // Unspecified
            }
        }

        public void TestResultsUrl(string resultsUrl)
        {
            Console.WriteLine("TestResultsUrl: " + resultsUrl);
        }

        public void WriteLine(string text, Category category)
        {
            // Output goes to standard output unchanged and Error to standard error. Other
            // categories are prefixed with their name, so a warning prints as "Warning: " followed
            // by the text.
            switch (category)
            {
                case Category.Output:
                    Console.WriteLine(text);
                    break;
                case Category.Error:
                    Console.Error.WriteLine(text);
                    break;
                default:
                    Console.WriteLine(category + ": " + text);
                    break;
            }
        }
    }

    class JsonUtilities
    {
        public static string ToJString(TimeSpan timeSpan)
        {
            return "\"" + timeSpan.ToString() + "\"";
        }

        public static string ToJString(string str)
        {
            if (str == null) return "null";

            // Backslashes are escaped first, so the backslashes added by the later replacements
            // aren't doubled. For example, the input a"b plus a line break becomes "a\"b\n",
            // quotes included.
            str = str.Replace("\\", "\\\\");
            str = str.Replace("\"", "\\\"");
            str = str.Replace("\r", "\\r");
            str = str.Replace("\n", "\\n");
            return "\"" + str + "\"";
        }
    }
}
