/*
 * Attaches the Visual Studio debugger to a process with a chosen debug engine. It reaches EnvDTE80
 * types through reflection by assembly-qualified name, so only EnvDTE is referenced at compile
 * time. Attach finds the process by ID, walks from its Transport to its Engines, matches the
 * engine ID and calls Attach2. Stop and Dispose detach only after an attach has completed.
 */
using System;
using System.Reflection;
using EnvDTE;
using ApplicationException=System.ApplicationException;

namespace AlneRio.TestRunner {
	/// <summary>
	/// Proxy to EnvDTE80.Process2 and EnvDTE80.Engine methods which required VS2005.
	/// </summary>
	public class ManagedDebugger : IDisposable {
		DTE dte;
		string debugEngine;
		/// <summary>
		/// Set only after attachManaged returns, so a failed attach leaves Stop with nothing to
		/// detach.
		/// </summary>
		EnvDTE.Process process;

		public ManagedDebugger(DTE dte, string debugEngine) {
			this.dte = dte;
			this.debugEngine = debugEngine;
		}

		public void Attach(int processId) {
			EnvDTE.Process process = getProcess(dte.Debugger.LocalProcesses, processId);
			attachManaged(process, debugEngine);

			// only detach if we actually attached
			this.process = process;
		}

		#region Utility Methods
		private static void attachManaged(EnvDTE.Process process, string debugEngine) {
			object transport = getTransport(process);

			object engines = getEngines(transport);

			object engine = getEngine(engines, debugEngine);

			attach2(process, engine);
		}

		private static object getTransport(EnvDTE.Process process) {
			Type processType = Type.GetType("EnvDTE80.Process2, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
			return processType.InvokeMember("Transport", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, process, null);
		}

		private static object getEngines(object transport) {
			Type transportType = Type.GetType("EnvDTE80.Transport, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
			PropertyInfo enginesProperty = transportType.GetProperty("Engines");
			return enginesProperty.GetValue(transport, null);

		}

		/// <summary>
		/// The Engines collection is 1-based, so with Count 3 items 1, 2 and 3 are read. IDs are
		/// compared exactly, and an ApplicationException is thrown when none matches.
		/// </summary>
		private static object getEngine(object engines, string engineId) {
			Type engineType = Type.GetType("EnvDTE80.Engine, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
			PropertyInfo idProperty = engineType.GetProperty("ID");

			Type enginesType = Type.GetType("EnvDTE80.Engines, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
			PropertyInfo countProperty = enginesType.GetProperty("Count");
			MethodInfo itemMethod = enginesType.GetMethod("Item");

			int count = (int) countProperty.GetValue(engines, null);
			for (int i = 0; i < count; i++) {
				int index = i +1;
				object engine = itemMethod.Invoke(engines, new object[] {index});
				string engineId2 = (string) idProperty.GetValue(engine, null);

				if (engineId2 == engineId) {
					return engine;
				}
			}

			throw new ApplicationException("Couldn't find Debug Engine with ID '" + engineId + "'");
		}
			
		private static void attach2(EnvDTE.Process process, object engine) {
			Type processType = Type.GetType("EnvDTE80.Process2, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
			MethodInfo attach2 = processType.GetMethod("Attach2");

			attach2.Invoke(process, new object[] {engine});
		}

		#endregion

		public void Dispose() {
			Stop();
		}

		/// <summary>
		/// DetachAll detaches every debugged process, not only this one. process is not cleared, so
		/// each further call detaches again.
		/// </summary>
		public void Stop() {
			if (process != null) {
				dte.Debugger.DetachAll();
			}
		}

		/// <summary>
		/// Linear 1-based search over the local processes; an ApplicationException is thrown when
		/// the ID is absent.
		/// </summary>
		private static EnvDTE.Process getProcess(Processes processes, int processId) {
			int count = processes.Count;
			for (int i = 0; i < count; i++) {
				int index = i +1;
				EnvDTE.Process process = processes.Item(index);
				if (process.ProcessID == processId) {
					return process;
				}
			}

			throw new ApplicationException("Couldn't find Process with ID '" + processId + "'");
		}
	}
}
