/*
 * Provides an IDE command that stops a running test session. QueryStatus gets the VSTestRunner
 * service from the component's site and shows the command only while that runner reports
 * IsTesting. Exec aborts the runner if it is still testing.
 */
using EnvDTE;
using System.ComponentModel;
using System.Windows.Forms;

namespace AlneRio.Services.Commands {
	public class AbortCommandTarget : Component, IDTCommandTarget {
		public void QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText,
				ref vsCommandStatus StatusOption, ref object CommandText) {
			AlneRio.Services.TestRunner.VSTestRunner runner = (AlneRio.Services.TestRunner.VSTestRunner) GetService(typeof(AlneRio.Services.TestRunner.VSTestRunner));

			if (runner.IsTesting) {
				StatusOption = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
			} else {
				StatusOption = vsCommandStatus.vsCommandStatusInvisible;
			}
		}

		public void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn,
				ref object VariantOut, ref bool handled) {
			AlneRio.Services.TestRunner.VSTestRunner runner = (AlneRio.Services.TestRunner.VSTestRunner) GetService(typeof(AlneRio.Services.TestRunner.VSTestRunner));

			if (runner.IsTesting) {
				runner.Abort();
			}
			
			// Marked handled even when no run was in progress, for example when the run ended
			// between the status query and the click.
			handled = true;
		}
	}
}
