using System.Threading;
using EnvDTE;

namespace TortaTec.EnvDte
{
    internal partial class DebugUtils
    {
        partial class DebugProgramCommand
        {
            /// <summary>
            /// Points the project's start settings at the program, builds, debugs it until the
            /// debugger is back in design mode, and puts the settings back. Nothing is debugged
            /// when the build fails.
            /// </summary>
            public void Exec()
            {
                setupConfiguration();
                try
                {
                    dte.Solution.SolutionBuild.Build( false );
                    if ( WaitForBuild() != 0 )
                    {
                        return;
                    }
                    theDebuggerEvents = dte.Events.DebuggerEvents;
                    theOnEnterDesignModeEventHandler = new _dispDebuggerEvents_OnEnterDesignModeEventHandler( OnEnterDesignMode );
                    theDebuggerEvents.OnEnterDesignMode += theOnEnterDesignModeEventHandler;
                    lock ( this )
                    {
                        dte.Debugger.Go( false );
                        WaitForDesignMode();
                    }
                }
                finally
                {
                    restoreConfiguration();
                }
            }
        }
    }
}
