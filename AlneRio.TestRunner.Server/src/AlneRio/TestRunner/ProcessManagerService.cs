/*
 * Caches ProcessManager instances, one per distinct setting combination. GetProcessManager returns
 * the first manager whose AreEqual matches, or creates one with a new URI and keeps it. Managers
 * stay until Dispose, which disposes each of them.
 */
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using AlneRio.Services;
using AlneRio.TestRunner;
using AlneRio.TestRunner.Client;
using AlneRio.TestRunner.Framework;
using AlneRio.TestRunner.Server;

namespace AlneRio.TestRunner {
	public class ProcessManagerService : Component {
		ArrayList processManagers = new ArrayList();
		/// <summary>
		/// Static, so URIs stay distinct across all service instances in the AppDomain: the first
		/// manager gets TestRunner_1.
		/// </summary>
		static int processManagerCount;

		public ProcessManager GetProcessManager(bool is32bit, string frameworkVersion, string testRunnerConfigPath, StringDictionary environmentVariables) {
			ProcessManager processManager = findProcessManager(is32bit, frameworkVersion, testRunnerConfigPath, environmentVariables);
			if (processManager != null) {
				return processManager;
			}
			
			return addProcessManager(is32bit, frameworkVersion, testRunnerConfigPath, environmentVariables);
		}

		/// <summary>
		/// Linear scan in insertion order; the first match is returned.
		/// </summary>
		private ProcessManager findProcessManager(bool is32bit, string frameworkVersion, string testRunnerConfigPath, StringDictionary environmentVariables) {
			foreach (ProcessManager processManager in processManagers) {
				if (processManager.AreEqual(is32bit, frameworkVersion, testRunnerConfigPath, environmentVariables)) {
					return processManager;
				}
			}
			
			return null;
		}

		private ProcessManager addProcessManager(bool is32bit, string frameworkVersion, string testRunnerConfigPath, StringDictionary environmentVariables) {
			processManagerCount++;

			ProcessManager processManager = new ProcessManager("TestRunner_" + processManagerCount, is32bit, frameworkVersion, testRunnerConfigPath, environmentVariables);
			processManagers.Add(processManager);
			return processManager;
		}

		protected override void Dispose(bool disposing) {
			foreach (ProcessManager processManager in processManagers) {
				processManager.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
