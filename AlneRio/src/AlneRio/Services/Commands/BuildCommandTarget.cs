/*
 * Provides a build command that saves documents and then builds, preferring one specific IDE
 * command and falling back to a full solution build. The DTE reference is captured when the
 * component is sited, so Site must be assigned before Exec or Build is called. Build reports
 * success only when the solution build state is done and the last build info is zero, so with
 * waitForBuild false a build that is still running reports false.
 */
namespace AlneRio.Services.Commands {
	using System;
	using System.ComponentModel;
	using System.Threading;
	using EnvDTE;

	public class BuildCommandTarget : Component, IDTCommandTarget {
		private DTE dte;

		public override System.ComponentModel.ISite Site {
			get {
				return base.Site;
			}
			set {
				base.Site = value;
				// Assigning a null site keeps the previously captured DTE instead of clearing it.
				if (base.Site != null) {
					dte = (DTE) GetService(typeof(DTE));
				}

			}
		}

		public void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn,
				ref object VariantOut, ref bool handled) {
			DocumentUtilities.SaveDocuments(dte);

			this.Build(false);

			handled = true;
		}

		public void QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText,
				ref vsCommandStatus StatusOption, ref object CommandText) {
			StatusOption = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
		}

		public bool Build(bool waitForBuild) {
			return build(waitForBuild);
		}

		private bool build(bool waitForBuild) {
			// do VS build command
			// or fall back to solution build command
			// return build success/failure result.

			SolutionBuild solutionBuild = dte.Solution.SolutionBuild;

			// buildCommand returns false only when the command is unavailable; SolutionBuild.Build
			// is used in that case.
			if (!buildCommand(waitForBuild)) {
				System.Diagnostics.Trace.WriteLine("Doing full solution build.");

				solutionBuild.Build(waitForBuild);
			}

			switch (solutionBuild.BuildState) {
				case vsBuildState.vsBuildStateDone:
					// LastBuildInfo is the number of projects that failed to build, so zero means
					// every project built.
					return solutionBuild.LastBuildInfo == 0;
				case vsBuildState.vsBuildStateInProgress:
					return false;
				case vsBuildState.vsBuildStateNotStarted:
					return false;
				default:
					return false;
			}
		}

		private bool buildCommand(bool waitForBuild) {
			Command buildCommand = dte.Commands.Item("{5EFC7975-14BC-11CF-9B2B-00AA00573819}", 892);
			
			if (!buildCommand.IsAvailable) {
				return false;
			}

			object guid = null, id = null;

			dte.Commands.Raise(buildCommand.Guid, buildCommand.ID, ref guid, ref id);

			SolutionBuild solutionBuild = dte.Solution.SolutionBuild;

			if (waitForBuild) {
				// Polls every 100 milliseconds, blocking the calling thread until the build is no
				// longer in progress.
				while (solutionBuild.BuildState == vsBuildState.vsBuildStateInProgress) {
					System.Threading.Thread.Sleep(100);
				}
			}

			// Returns true once the command has been raised, whatever the build outcome; build()
			// reads the result from the build state.
			return true;
		}
	}
}
