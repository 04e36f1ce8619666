/*
 * Points a project's active configuration at an arbitrary program, working directory and
 * arguments, and makes the project the solution's startup project. It can later put every
 * overwritten value back. DebugProgram builds a DebugProgramCommand and calls Exec on it.
 * setupConfiguration records each old value in theConfigurationProperties and theStartupProject
 * before overwriting it, and restoreConfiguration writes those records back, so it must follow
 * setupConfiguration to have any effect. WaitForBuild polls the solution build until it is done,
 * and WaitForDesignMode blocks on the command's own monitor until OnEnterDesignMode pulses it.
 */
using System;
using System.Threading;
using EnvDTE;
using VSLangProj;

namespace TortaTec.EnvDte
{
    internal partial class DebugUtils
    {
        partial class DebugProgramCommand
        {
            /// <summary>
            /// Names of active-configuration properties tried first; if reading or writing any of
            /// them throws, setupConfiguration switches to the three names below.
            /// </summary>
            const string START_PROGRAM = "StartProgram";
            const string START_WORKING_DIRECTORY = "StartWorkingDirectory";
            const string START_ARGUMENTS = "StartArguments";
            const string START_ACTION = "StartAction";
            const string USE_VS_HOSTING_PROCESS = "UseVSHostingProcess";
            /// <summary>
            /// Unlike the others, this name is looked up in the solution's Properties, not the
            /// configuration's.
            /// </summary>
            const string STARTUP_PROJECT = "StartupProject";

            const string COMMAND_ARGUMENTS = "CommandArguments";
            const string COMMAND = "Command";
            const string WORKING_DIRECTORY = "WorkingDirectory";

            private readonly DTE dte;
            private readonly Project theProject;
            private readonly string theProgram;
            private readonly string theWorkingDirectory;
            private readonly string theArguments;

            private DebuggerEvents theDebuggerEvents;
            private _dispDebuggerEvents_OnEnterDesignModeEventHandler theOnEnterDesignModeEventHandler;
            /// <summary>
            /// Old values keyed by property name, filled by setupConfiguration as each property is
            /// overwritten; restoreConfiguration feeds it to PropertyUtils.LoadProperties, and null
            /// means setup never ran.
            /// </summary>
            private System.Collections.IDictionary theConfigurationProperties;
            /// <summary>
            /// Solution startup project as it was before setupConfiguration changed it; null skips
            /// that part of the restore.
            /// </summary>
            private string theStartupProject;

            public DebugProgramCommand( Project project, 
                                        string program, 
                                        string workingDirectory, 
                                        string arguments )
            {
                dte = project.DTE;
                theProject = project;
                theProgram = program;
                theWorkingDirectory = workingDirectory;
                theArguments = arguments;
            }

            /// <summary>
            /// Polls every 100 ms with no timeout, blocking the calling thread until BuildState
            /// reaches done; LastBuildInfo is read afterwards and gives the number of projects that
            /// failed in that build.
            /// </summary>
            private int WaitForBuild()
            {
                SolutionBuild build = dte.Solution.SolutionBuild;
                while ( build.BuildState != vsBuildState.vsBuildStateDone )
                {
                    System.Threading.Thread.Sleep( 100 );
                }
                return dte.Solution.SolutionBuild.LastBuildInfo;
            }

            /// <summary>
            /// Blocks without a timeout until another thread calls PulseAll on this same object, as
            /// OnEnterDesignMode does.
            /// </summary>
            private void WaitForDesignMode()
            {
                lock ( this )
                {
                    Monitor.Wait( this );
                }
            }

            /// <summary>
            /// Detaches the stored handler so it runs for one design-mode entry only; the pulse
            /// sits in finally so a waiter in WaitForDesignMode is released even when detaching
            /// throws.
            /// </summary>
            private void OnEnterDesignMode(dbgEventReason Reason)
            {
                try
                {
                    theDebuggerEvents.OnEnterDesignMode -= theOnEnterDesignModeEventHandler;
                    theOnEnterDesignModeEventHandler = null;
                }
                finally
                {
                    lock ( this )
                    {
                        Monitor.PulseAll( this );
                    }
                }
            }

            private void setupConfiguration()
            {
                Configuration activeConfig = theProject.ConfigurationManager.ActiveConfiguration;

                // A fresh table on every call, so only values overwritten by the latest setup are
                // restored.
                theConfigurationProperties = new System.Collections.Hashtable();

                try
                {
                    // The hosting-process setting is only touched when dte.Version is exactly
                    // "8.0"; other versions go straight to the start properties.
                    if ( dte.Version == "8.0" )
                    {
                        bool useVsHostingProcess = (bool)activeConfig.Properties.Item( USE_VS_HOSTING_PROCESS ).Value;
                        if ( useVsHostingProcess )
                        {
// This is a workaround for a problem where VS ignores the custom
// start project settings when starting unmanaged apps.
                            if ( ! dte.SourceControl.IsItemUnderSCC( theProject.FullName ) )
                            {
                                // The original true is recorded only when the project file is not
                                // under source control; otherwise the property is still set to
                                // false below, but restoreConfiguration has no entry to put it
                                // back.
                                theConfigurationProperties[ USE_VS_HOSTING_PROCESS ] = useVsHostingProcess;
                            }
                            activeConfig.Properties.Item( USE_VS_HOSTING_PROCESS ).Value = false;
                        }
                    }
                    // Each value is saved before it is overwritten, so restoreConfiguration can
                    // return the configuration to its prior state.
                    theConfigurationProperties[ START_PROGRAM ] = activeConfig.Properties.Item( START_PROGRAM ).Value;
                    activeConfig.Properties.Item( START_PROGRAM ).Value = theProgram;

                    theConfigurationProperties[ START_WORKING_DIRECTORY ] = activeConfig.Properties.Item( START_WORKING_DIRECTORY ).Value;
                    activeConfig.Properties.Item( START_WORKING_DIRECTORY ).Value = theWorkingDirectory;

                    theConfigurationProperties[ START_ARGUMENTS ] = activeConfig.Properties.Item( START_ARGUMENTS ).Value;
                    activeConfig.Properties.Item( START_ARGUMENTS ).Value = theArguments;

                    theConfigurationProperties[ START_ACTION ] = activeConfig.Properties.Item( START_ACTION ).Value;
                    // Makes the configuration start the external program set in StartProgram
                    // rather than the project's own output.
                    activeConfig.Properties.Item( START_ACTION ).Value = prjStartAction.prjStartActionProgram;
                }
                catch ( Exception )
                {
                    // Reached when any step above throws, for example when a property name is
                    // absent; entries already saved in the try stay in the table and are restored
                    // as well.
                    theConfigurationProperties[ COMMAND ] = activeConfig.Properties.Item( COMMAND ).Value;
                    activeConfig.Properties.Item( COMMAND ).Value = theProgram;

                    theConfigurationProperties[ WORKING_DIRECTORY ] = activeConfig.Properties.Item( WORKING_DIRECTORY ).Value;
                    activeConfig.Properties.Item( WORKING_DIRECTORY ).Value = theWorkingDirectory;

                    theConfigurationProperties[ COMMAND_ARGUMENTS ] = activeConfig.Properties.Item( COMMAND_ARGUMENTS ).Value;
                    activeConfig.Properties.Item( COMMAND_ARGUMENTS ).Value = theArguments;
                }

                theStartupProject = (string)theProject.DTE.Solution.Properties.Item( STARTUP_PROJECT ).Value;
                try
                {
                    theProject.DTE.Solution.Properties.Item( STARTUP_PROJECT ).Value = theProject.Name;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // When setting by plain name raises COMException, a composed name such as "Lib
                    // (Folder\Lib)" from getStartupProjectUniqueName is tried; a second failure
                    // propagates.
                    string startupProjectName = getStartupProjectUniqueName(theProject);
                    theProject.DTE.Solution.Properties.Item(STARTUP_PROJECT).Value = startupProjectName;
                }
            }

            /// <summary>
            /// Walks up the ParentProjectItem chain, prepending each name and a backslash. For
            /// project "Lib" whose parent item belongs to "Folder", which has no parent, the path
            /// becomes "Folder\Lib" and the result "Lib (Folder\Lib)".
            /// </summary>
            private static string getStartupProjectUniqueName(Project project)
            {
                string startupProjectName = "";
                Project aProject = project;
                while (true)
                {
                    if (startupProjectName.Length != 0)
                    {
                        startupProjectName = "\\" + startupProjectName;
                    }

                    startupProjectName = aProject.Name + startupProjectName;
                    if (aProject.ParentProjectItem == null)
                    {
                        break;
                    }
                    aProject = aProject.ParentProjectItem.ContainingProject;
                }
                startupProjectName = string.Format("{0} ({1})", project.Name, startupProjectName);
                return startupProjectName;
            }

            /// <summary>
            /// Writes back only what setupConfiguration saved; the null checks make it a no-op when
            /// setup was never called.
            /// </summary>
            private void restoreConfiguration()
            {
                Configuration activeConfiguration =
                    theProject.ConfigurationManager.ActiveConfiguration;
                if ( theConfigurationProperties != null )
                {
                    PropertyUtils.LoadProperties( activeConfiguration.Properties,
                        theConfigurationProperties );
                }

                if ( theStartupProject != null )
                    theProject.DTE.Solution.Properties.Item( STARTUP_PROJECT ).Value =
                        theStartupProject;
            }
        }

        /// <summary>
        /// Private constructor, so DebugUtils is used only through its static DebugProgram.
        /// </summary>
        private DebugUtils() {}

        public static void DebugProgram(Project project, string program, string workingDirectory, string arguments)
        {
            var command = new DebugProgramCommand(project, program, workingDirectory, arguments);
            command.Exec();
        }
    }
}
