/*
 * Runs tests in a new process that is launched under the Visual Studio debugger through the
 * project's debug settings. Run publishes the two listeners as TCP remoting URLs and builds a
 * ProcessInvoker command line that calls OutOfProc.Run in the child. The file name and arguments
 * go to DebugUtils.DebugProgram, and results reach the caller only through the remoted listeners.
 * ComPlus_Version is set to the current runtime while launching and restored afterwards. The
 * returned result is always marked executed and successful.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.InteropServices;
using System.Threading;
using Thread = System.Threading.Thread;
using System.Xml;
using TortaTec.EnvDte;
using TortaTec.Remoting;
using AlneRio.Framework;
using AlneRio.Services;
using AlneRio.Services.TestRunner;
using AlneRio.TestRunner.Framework;
using ITestRunner = AlneRio.TestRunner.Framework.ITestRunner;
using ITestListener = AlneRio.TestRunner.Framework.ITestListener;
using AlneRio.TestRunner.Server;
using EnvDTE;
using System.IO;

namespace AlneRio.TestRunner {
	/// <summary>
	/// Allows a test to be run directly with a Visual Studio debugger attached.
	/// This is purely for use during debugging as it is not viable for a user to
	/// want to repeatedly shut down Visual Studio.
	/// </summary>
	public class DebugProjectTestRunner : Component, IProjectTestRunner, ITestRunner, ITestRunnerInfo, IConfigurationSectionHandler {
		// The managed call sets the same process variable as kernel32's, and also where there is no kernel32.
		private static bool SetEnvironmentVariable(string lpName, string lpValue) {
		    Environment.SetEnvironmentVariable(lpName, lpValue);
		    return true;
		}

		Project currentProject;
		string _testRunnerConfigPath;

		/// <summary>
		/// The thread inside Run, kept so that Abort can abort it; it is null otherwise.
		/// </summary>
		Thread _thread;

		/// <summary>
		/// Used only to obtain the MethodInfo of OutOfProc.Run, so its parameters must match that
		/// method.
		/// </summary>
		private delegate void RunDelegate(string testListener, string traceListener, string assemblyPath, string testPath, string testRunnerConfigPath);

		#region IConfigurationSectionHandler Members
		public object Create(object parent, object configContext, XmlNode section) {
			XmlAttribute testRunnerConfigPath = section.Attributes["testRunnerConfigPath"];
			if (testRunnerConfigPath != null) {
				_testRunnerConfigPath = testRunnerConfigPath.Value;
			}

			return this;
		}
		#endregion
		#region IProjectTestRunner Members

        public object CurrentProject
        {
            set
            {
                currentProject = (Project)value;
            }
        }

		#endregion
		#region ITestRunner Members
		public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath) {
			// May be null; restoring null in the finally block removes the variable again.
			string originalComVersion = Environment.GetEnvironmentVariable("ComPlus_Version");
			try {
				_thread = Thread.CurrentThread;
				// A child started from here inherits this value, so it loads the same runtime
				// version as this process.
				SetEnvironmentVariable("ComPlus_Version", RuntimeEnvironment.GetSystemVersion());

				// Each listener is marshaled under a new GUID URI so the child can reach it with
				// Activator.GetObject.
				string testListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject)testListener);
				string traceListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject)traceListener);

				object[] args = new object[] {testListenerUrl, traceListenerUrl, assemblyPath, testPath, _testRunnerConfigPath};

				DTE dte = (DTE)GetService(typeof(DTE));

				Project project = currentProject;
				// Bitness comes from the project's settings, not from the test assembly.
				bool is32bit = ProjectUtils.Is32Bit(project);

				MethodInfo methodInfo = new RunDelegate(OutOfProc.Run).Method;
				
                using (ProcessInvoker processInvoker = new ProcessInvoker(is32bit, null, methodInfo, args)) {
					ProcessStartInfo startInfo = processInvoker.StartInfo;

                    // With no current project nothing is launched, yet the result below is still
                    // returned.
                    debugProgram(project, traceListener, startInfo.FileName, startInfo.Arguments);

					TestRunResult result = new TestRunResult();
					result.IsExecuted = true;
					result.IsSuccess = true;
					return result;
				}
			}
			finally {
				SetEnvironmentVariable("ComPlus_Version", originalComVersion);
				_thread = null;
			}
		}
		#endregion

        /// <summary>
        /// Aborts the thread that is running Run, which also triggers its finally block.
        /// </summary>
        public void Abort()
        {
            if (_thread != null)
            {
                _thread.Abort();
            }
        }

		class OutOfProc {
			/// <summary>
			/// Runs in the child process. It clears ComPlus_Version so processes the child starts
			/// do not inherit it, and it registers the TCP channel before turning the URLs into
			/// listener proxies.
			/// </summary>
			internal static void Run(string testListenerUrl, string traceListenerUrl, string assemblyPath, string testPath, string testRunnerConfigPath) {
				SetEnvironmentVariable("ComPlus_Version", null);
				RemotingServicesUtilities.EnsureChannelRegistered();

				ITestListener testListener = (ITestListener)Activator.GetObject(typeof(ITestListener), testListenerUrl);
				ITraceListener traceListener = (ITraceListener)Activator.GetObject(typeof(ITraceListener), traceListenerUrl);

				ServerTestRunner serverTestRunner = new ServerTestRunner(testRunnerConfigPath);
				serverTestRunner.Run(testListener, traceListener, assemblyPath, testPath);
			}
		}

		private static void debugProgram(Project selectedProject, ITraceListener traceListener, string application, string args) {
			if (selectedProject != null) {
				tryWarning(traceListener, selectedProject);

				string currentDir = Path.GetDirectoryName(application);

				DebugUtils.DebugProgram(selectedProject, application, currentDir, args);
			}
		}

		/// <summary>
		/// Reads the active configuration's DebuggerType, maps it by position (0 NativeOnly to 3
		/// Auto), and warns for Mixed or Auto. Failures to read the property are ignored.
		/// </summary>
		private static void tryWarning(ITraceListener traceListener, Project project) {
			try {
				Property prop = project.ConfigurationManager.ActiveConfiguration.Properties.Item("DebuggerType");
				DebuggerType debuggerType = (DebuggerType) prop.Value;
				if (debuggerType != DebuggerType.NativeOnly && debuggerType != DebuggerType.ManagedOnly) {
					traceListener.WriteLine("Try using a 'Debugger Type' of 'Managed Only' or 'Mixed Only'", Category.Failed);
					traceListener.WriteLine("", Category.Failed);
				}
			}
			catch {}
		}

		private enum DebuggerType {
			NativeOnly,
			ManagedOnly,
			Mixed,
			Auto
		}

        #region ITestRunnerInfo Members
        /// <summary>
        /// This runner asks for no build, no save and no build properties.
        /// </summary>
        public bool BuildRequired
        {
            get
            {
                return false;
            }
        }

        public bool SaveAllRequired
        {
            get
            {
                return false;
            }
        }

        public System.Collections.IDictionary BuildGlobalProperties
        {
            get
            {
                return null;
            }
        }

        #endregion
    }
}
