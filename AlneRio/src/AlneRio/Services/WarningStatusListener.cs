namespace AlneRio.Services {
	using System;
	using EnvDTE;

	/// <summary>
	/// Shows a warning in the status bar, and when a body is given also writes header and body to a
	/// named Output pane.
	/// </summary>
	public class WarningStatusListener : IWarningStatusListener {
		private DTE dte;
		private string paneName;
		private Window window;
		private OutputWindow outputWindow;

		public WarningStatusListener(DTE dte, string paneName) {
			this.dte = dte;
			this.paneName = paneName;
			// The Output window is looked up once here, so the DTE must already have one when this
			// is constructed.
			window = dte.Windows.Item(EnvDTE.Constants.vsWindowKindOutput);
			outputWindow = (OutputWindow)window.Object;
		}

		public void Warn(string header, string body) {
			string status = header;
			// A null body touches only the status bar; no pane is created or cleared.
			if (body != null) {
				OutputWindowPane pane = getOutputWindowPane(paneName);
				/* we clear the pane so that subsequent runs don't fill it indefinitely */
				pane.Clear();
				pane.Activate();
				string warning = status + Environment.NewLine + Environment.NewLine + body;
				pane.OutputString(warning);
				status += " (see 'Output' window for details)";
			}
			dte.StatusBar.Text = status;
			dte.StatusBar.Highlight(true);
		}

		private OutputWindowPane getOutputWindowPane(string name) {
			/* Modification here to fix bug VisualStudio.NET 2005 RTM.
			 * The call to the 'get_pane' getter of the
			 * OutputWindowPanes class will throw an exception if
			 * the Output window pane specified doesn't exist.
			 * We catch the exception and add the pane if it doesn't already exist. */
			try {
				return outputWindow.OutputWindowPanes.Item(name);
				//Output window pane already exists
			}
			catch (Exception) {
				return outputWindow.OutputWindowPanes.Add(name);
				//Output window pane doesn't exist - add new pane
			}
		}
	}
}
