/*
 * Command-line entry point. It parses -name:value switches, preloads referenced assemblies,
 * optionally waits for a debugger, then builds a JSON listener, a runner and a target through
 * TestRunnerFactory and runs the target. Any exception is printed and gives exit code 1; otherwise
 * the exit code is 0 whatever the tests' outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using AlneRio.NetCore;
using System.Threading;
using AlneRio.Framework;
using System.IO;

namespace AlneRio.NetCore
{
    public class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                string assemblyFile;
                string cref;
                string testRunner;
                bool debug;
                parseArgs(args, out assemblyFile, out cref, out testRunner, out debug);
                // Preloading happens before the debugger wait, so a debugger attached during the
                // wait doesn't see it.
                AssemblyLoadUtilities.TryLoadReferencedAssemblies(assemblyFile);
                if (debug)
                {
                    waitForDebugger();
                }
                run(assemblyFile, cref, testRunner);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return 1;
            }
        }

        private static void parseArgs(string[] args, out string assemblyFile, out string cref, out string testRunner, out bool debug)
        {
            assemblyFile = null;
            cref = null;
            testRunner = null;
            debug = false;

            // Keys are matched case-sensitively. Unknown keys and arguments without a leading '-'
            // are ignored, and a repeated key keeps its last value.
            foreach (var arg in args)
            {
                var kvp = splitArg(arg);
                if (kvp.Key == null) continue;
                switch (kvp.Key)
                {
                    case "assemblyFile":
                        assemblyFile = kvp.Value;
                        break;
                    case "cref":
                        cref = kvp.Value;
                        break;
                    case "testRunner":
                        testRunner = kvp.Value;
                        break;
                    case "waitfordebugger":
                        debug = true;
                        break;
                }
            }
        }

        private static KeyValuePair<string, string> splitArg(string arg)
        {
            if (!arg.StartsWith("-")) {
                return new KeyValuePair<string, string>(null, arg);
            }

            arg = arg.Substring(1);
            // Only the first colon splits the argument, so -cref:M:Ns.C.Run gives key cref and
            // value M:Ns.C.Run. A switch such as -waitfordebugger has no colon and gets a null
            // value.
            var index = arg.IndexOf(':');
            if (index == -1) {
                return new KeyValuePair<string, string>(arg, null);
            }
            var name = arg.Substring(0, index);
            var value = arg.Substring(index + 1);
            return new KeyValuePair<string,string>(name, value);
        }

        private static void run(string assemblyFile, string cref, string testRunnerName)
        {
            var testListener = new JsonTestListener();
            // The working directory moves to the assembly's folder before the runner is created,
            // so relative paths resolve against that folder.
            setCurrentDirectoryForAssembly(assemblyFile);
            TestRunnerTarget testRunnerTarget;
            var testRunner = TestRunnerFactory.Create(testListener, assemblyFile, cref, testRunnerName, out testRunnerTarget);
            // When the factory yields no runner, nothing runs. The run's TestRunState is
            // discarded, so outcomes reach the caller only through the listener's output.
            if (testRunner != null)
            {
                testRunnerTarget.Run(testRunner, testListener);
            }
        }

        private static void setCurrentDirectoryForAssembly(string assemblyFile)
        {
            var dir = Path.GetDirectoryName(assemblyFile);
            Directory.SetCurrentDirectory(dir);
        }

        private static void waitForDebugger()
        {
            // Time out after 10 seconds
            var start = DateTime.Now;
            // Polls every 100 ms for up to 10 seconds. If no debugger attaches, a notice is
            // printed and the run continues without one.
            while ((DateTime.Now - start).TotalSeconds < 10)
            {
                if (Debugger.IsAttached)
                {
                    // Success
                    return;
                }

                Thread.Sleep(100);
            }

            Console.WriteLine("Failed to attach .NET Core debugger");
            Console.WriteLine("Please follow the link below to find the fix or report it:");
            Console.WriteLine("https://issues.example/testrunner/issues/9");
        }
    }
}
