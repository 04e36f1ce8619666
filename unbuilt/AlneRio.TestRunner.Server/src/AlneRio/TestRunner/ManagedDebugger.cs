/*
 * Attaches the Visual Studio debugger to a running process with one chosen debug engine, through
 * the automation object. Attach finds the process by ID among the debugger's local processes,
 * picks the engine by ID from that process's transport, and attaches. Stop and Dispose detach
 * afterwards.
 */
using System;
using EnvDTE;
using EnvDTE80;

namespace AlneRio.TestRunner {
    public class ManagedDebugger : IDisposable {
        DTE2 dte;
        string debugEngine;
        Process2 process;

        // Based on Working with Debug Engines Programmatically in VS2010
        // https://msdn.microsoft.com/en-us/library/bb166404.aspx
        public ManagedDebugger(DTE2 dte, string debugEngine) {
            this.dte = dte;
            this.debugEngine = debugEngine;
        }

        public void Attach(int processId) {
            var process = getProcess(dte.Debugger.LocalProcesses, processId);
            attachManaged(process, debugEngine);
            // The process is stored only after a successful attach, so Stop does nothing if Attach
            // threw.
            this.process = process;
        }

        static void attachManaged(Process2 process, string debugEngine) {
            var engines = process.Transport.Engines;
            var engine = getEngine(engines, debugEngine);
            process.Attach2(engine);
        }

        private static Process2 getProcess(Processes processes, int processId) {
            foreach (Process2 process in processes) {
                if (process.ProcessID == processId) {
                    return process;
                }
            }
            throw new ApplicationException(
                $"Couldn't find Process with ID '{processId}'");
        }

        static Engine getEngine(Engines engines, string engineId) {
            foreach (Engine engine in engines) {
                // IDs are compared with exact, case-sensitive string equality.
                if (engine.ID == engineId) {
                    return engine;
                }
            }
            throw new ApplicationException(
                "Couldn't find Debug Engine with ID '" + engineId + "'");
        }

        public void Dispose() {
            Stop();
        }

        public void Stop() {
            if (process != null) {
                // DetachAll detaches the debugger from all processes, not just the one attached
                // here.
                dte.Debugger.DetachAll();
            }
        }
    }
}
