// Part of the Visual Studio stand-in: the debugger. It lists the machine's processes with the
// debug engines Visual Studio offers and records which process is attached with which engine;
// nothing is really debugged.
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;

namespace VisualStudio
{
    public class DebuggerStandIn : StandIn
    {
        readonly Dte dte;
        public readonly List<string> Log = new List<string>();
        public readonly List<ProcessStandIn> Attached = new List<ProcessStandIn>();

        public DebuggerStandIn(Dte dte) : base(typeof(EnvDTE.Debugger), typeof(EnvDTE80.Debugger2))
        {
            this.dte = dte;
        }

        public object DTE => dte.Proxy;
        /// <summary>
        /// Only run and design mode occur here, run whenever any process is attached, so
        /// dbgBreakMode, which Visual Studio reports while stopped at a break, never comes back.
        /// </summary>
        public dbgDebugMode CurrentMode => Attached.Any() ? dbgDebugMode.dbgRunMode : dbgDebugMode.dbgDesignMode;
        public object LocalProcesses => new Items(typeof(Processes),
            () => System.Diagnostics.Process.GetProcesses().Select(p => (StandIn)new ProcessStandIn(this, p.Id, safeName(p)))).Proxy;
        public object DebuggedProcesses => new Items(typeof(Processes), () => Attached).Proxy;

        static string safeName(System.Diagnostics.Process process)
        {
            try { return process.ProcessName; } catch (InvalidOperationException) { return ""; }
        }

        public void DetachAll()
        {
            foreach (var process in Attached)
                Log.Add("detached from " + process.ProcessID);
            Attached.Clear();
        }
    }

    public class ProcessStandIn : StandIn
    {
        static readonly Dictionary<string, string> engines = new Dictionary<string, string> {
            ["{449EC4CC-30D2-4032-9256-EE18EB41B62B}"] = "Managed (.NET Framework)",
            ["{2E36F1D4-B23C-435D-AB41-18E608940038}"] = "Managed (.NET Core)",
            ["{3B476D35-A401-11D2-AAD4-00C04F990171}"] = "Native",
            ["{92EF0900-2251-11D2-B72E-0000F87572EF}"] = "Mixed",
        };
        readonly DebuggerStandIn debugger;

        public ProcessStandIn(DebuggerStandIn debugger, int id, string name) : base(typeof(EnvDTE.Process), typeof(EnvDTE80.Process2))
        {
            this.debugger = debugger;
            ProcessID = id;
            Name = name;
        }

        public int ProcessID { get; }
        public string Name { get; }
        public object Transport => new Fake(new Dictionary<string, Func<object[], object>> {
            ["get_Engines"] = a => new Items(typeof(EnvDTE80.Engines), () => engines.Select(e => (StandIn)new Fake(new Dictionary<string, Func<object[], object>> {
                ["get_ID"] = b => e.Key,
                ["get_Name"] = b => e.Value,
            }, typeof(EnvDTE80.Engine))), e => ((EnvDTE80.Engine)e.Proxy).ID).Proxy,
        }, typeof(EnvDTE80.Transport)).Proxy;

        public void Attach2(object engines)
        {
            var engine = (EnvDTE80.Engine)engines;
            debugger.Attached.Add(this);
            debugger.Log.Add("attached to " + ProcessID + " (" + Name + ") with " + engine.Name);
        }

        public void Attach() => Attach2(((EnvDTE80.Engines)((EnvDTE80.Transport)Transport).Engines).Item(1));
        /// <summary>
        /// waitForBreakOrEnd is ignored in this stub.
        /// </summary>
        public void Detach(bool waitForBreakOrEnd) => debugger.Attached.Remove(this);
    }
}
