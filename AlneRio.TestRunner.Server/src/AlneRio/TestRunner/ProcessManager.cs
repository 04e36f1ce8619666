/*
 * Owns one test runner process for a single combination of bitness, framework version, config path
 * and environment. GetTestRunner asks the TestRunnerManager for a connected runner. If there is
 * none, it starts a child whose Listen method creates a TestRunnerServer that connects back to the
 * manager's URL, then waits up to 30 seconds. AreEqual lets callers reuse a manager with matching
 * settings.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using AlneRio.Services;
using AlneRio.TestRunner.Client;
using AlneRio.TestRunner.Server;
using AlneRio.TestRunner.Framework;

namespace AlneRio.TestRunner {
	/// <summary>
	/// Test Runner process manager.
	/// </summary>
	public class ProcessManager : IDisposable {
		// The managed call sets the same process variable as kernel32's, and also where there is no kernel32.
		private static bool SetEnvironmentVariable(string lpName, string lpValue) {
		    Environment.SetEnvironmentVariable(lpName, lpValue);
		    return true;
		}

		ITestRunnerManager testRunnerManager;
		bool is32bit;
		string frameworkVersion;
		string testRunnerConfigPath;
		StringDictionary environmentVariables;
		
		Process process;

		/// <summary>
		/// Null becomes the running runtime version. With that version v2.0.50727, AreEqual(null,
		/// ...) therefore matches a manager built with "v2.0.50727".
		/// </summary>
		public ProcessManager(string uri, bool is32bit, string frameworkVersion, string testRunnerConfigPath, StringDictionary environmentVariables) {
			testRunnerManager = new TestRunnerManager(uri);
			this.is32bit = is32bit;
			if (frameworkVersion == null) {
				frameworkVersion = RuntimeEnvironment.GetSystemVersion();
			}
			this.frameworkVersion = frameworkVersion;
			this.testRunnerConfigPath = testRunnerConfigPath;
			this.environmentVariables = environmentVariables;
		}

		#region IProcessManager Members
		public bool AreEqual(bool compareIs32bit, string compareFrameworkVersion, string compareTestRunnerConfigPath, StringDictionary compareEnvironmentVariables) {	
			if (compareFrameworkVersion == null) {
				compareFrameworkVersion = RuntimeEnvironment.GetSystemVersion();
			}

			return (
				compareIs32bit == is32bit &&
				compareFrameworkVersion == frameworkVersion && 
				compareTestRunnerConfigPath == testRunnerConfigPath &&
				areEqual(compareEnvironmentVariables, environmentVariables));
		}

		/// <summary>
		/// Null counts as empty, and both directions are checked. A missing key reads as null, so a
		/// key with a null value equals an absent key, and keys ignore case.
		/// </summary>
		static bool areEqual(StringDictionary env1, StringDictionary env2) {
			if (env1 == null) env1 = new StringDictionary();
			if (env2 == null) env2 = new StringDictionary();

			foreach (DictionaryEntry e in env1) {
				if ((string) e.Value != env2[(string) e.Key]) return false;
			}
			foreach (DictionaryEntry e in env2) {
				if ((string) e.Value != env1[(string) e.Key]) return false;
			}

			return true;
		}

		public void Dispose() {
			((IDisposable)testRunnerManager).Dispose();
		}

		public ITestRunner GetTestRunner() {
			ITestRunner testRunner = testRunnerManager.GetTestRunner();
			if (testRunner == null) {
				string managerUrl = testRunnerManager.GetUrl();

				MethodInfo methodInfo = new ListenDelegate(Listen).Method;

				object[] args = new object[] {managerUrl, testRunnerConfigPath};

				ProcessInvoker processInvoker = new ProcessInvoker(is32bit, null, methodInfo, args);
				ProcessStartInfo startInfo = processInvoker.StartInfo;
				// The environment entries below only reach the child when UseShellExecute is
				// false.
				startInfo.UseShellExecute = false;
				
				if (environmentVariables != null) {
					foreach (DictionaryEntry e in environmentVariables) {
						// The start info starts from this process's environment, and supplied
						// entries overwrite matching keys.
						startInfo.EnvironmentVariables[(string) e.Key] = (string) e.Value;
					}
				}

				// Set last, so it overrides any ComPlus_Version among the supplied variables.
				startInfo.EnvironmentVariables["ComPlus_Version"] = frameworkVersion;
				
				process = Process.Start(startInfo);
				processInvoker.Dispose();

				// Null when no runner has connected within 30 seconds.
				testRunner = testRunnerManager.WaitForTestRunner(TimeSpan.FromSeconds(30));
				if (testRunner == null) {
					// The process that never connected is ended, not left running.
					try {
						// Kill throws InvalidOperationException when the process has already
						// exited, which is ignored.
						process.Kill();
					} catch (InvalidOperationException) {
					}
					process.Dispose();
					throw new NoTestRunnerException("Couldn't connect to test runner process");
				}
			}
			return testRunner;
		}
		#endregion

		delegate void ListenDelegate(string managerUrl, string testRunnerConfigPath);
		/// <summary>
		/// Runs in the child. It clears ComPlus_Version for processes the child starts, and
		/// creating the TestRunnerServer is its only other action.
		/// </summary>
		static void Listen(string managerUrl, string testRunnerConfigPath) {
			SetEnvironmentVariable("ComPlus_Version", null);
			new TestRunnerServer(managerUrl, testRunnerConfigPath);
		}

		
		
		/// <summary>
		/// Null until GetTestRunner has started a process.
		/// </summary>
		public Process Process {
			get {
				return process;
			}
		}
	}
}
