/*
 * Reports test failures in an Output window pane and turns stack frames into task list entries
 * that point at source lines. The service gets its DTE and pane either from the three-argument
 * constructor or, when Site is set, from the container's services. WriteStackTrace writes the
 * description, then one line per frame. The first C# frame becomes a file task item; if there is
 * none, the last frame becomes an item for the test. Before each file item, the pane's end point
 * is saved so that MoveToLastError can later select it; ClearLastError forgets it.
 */
namespace AlneRio.Services {
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.IO;
	using EnvDTE;
	using TortaTec.EnvDte;
	using TortaTec.ManagedAddIns.Services;
	using static AlneRio.Services.TestRunner.VSUtils;

	public class ErrorListService : Component {
		public ErrorListService(DTE dte, OutputWindowPane outputWindowPane, bool crashWorkaround) {
			this.dte = dte;
			this.outputWindowPane = outputWindowPane;
			this.crashWorkaround = crashWorkaround;
		}

		/// <summary>
		/// For use as a component. The fields stay null until Site is set.
		/// </summary>
		public ErrorListService() {
		}

		public override ISite Site {
			get { return base.Site; }
			set {
				base.Site = value;
				if (value != null) {
					dte = (DTE) GetService(typeof(DTE));
					// True for IDE versions up to 9.0. For example, "9.0" gives true and "10.0"
					// gives false. When true, test-level items are written as plain text.
					crashWorkaround = new Version(dte.Version) <= new Version(9, 0);
					OutputWindowService outputWindowService = (OutputWindowService) GetService(typeof(OutputWindowService));
					outputWindowPane = outputWindowService.OutputWindowPane;
				}
			}
		}

		public virtual void WriteStackTrace(string description, string stackTrace, string testName) {
			// A null or whitespace-only trace produces only a test-level item holding the
			// description. The assignment also trims trailing whitespace from the trace that is
			// used below.
			if (stackTrace == null || (stackTrace = stackTrace.TrimEnd()) == "") {
				outputTaskItemTest(description, testName, description);
				return;
			}

			writeLine(description);
			string[] projectDirs = getProjectDirs(dte.Solution);
			string fullDescription = description + Environment.NewLine + stackTrace;
			// Splitting on '\n' leaves a trailing '\r' on each line, which TrimEnd removes.
			string[] stackFrames = stackTrace.Split('\n');
			// This flag is set once the first task item is written, and every later frame is then
			// plain text. For example, frames [other, C#, C#] give a line, a file item and a line;
			// frames [other, other] give a line and a test item.
			bool firstError = false;
			for (int i = 0; i < stackFrames.Length; i++) {
				string sf = stackFrames[i];
				sf = sf.TrimEnd();
				bool isCSharpStackFrame;
				AlneRio.Services.TestRunner.VSUtils.StackFrame frame;
				string outputString = "\t" + Provider.GetVisualStudioStackFrame(sf, projectDirs, out isCSharpStackFrame, out frame);
				if (firstError == false) {
					if (isCSharpStackFrame) {
						string fileName = frame.FileName;
						int lineNumber = frame.LineNumber;
						outputTaskItemFile(outputString, fileName, lineNumber, fullDescription);
						firstError = true;
					} else if (i == stackFrames.Length - 1) {
						outputTaskItemTest(outputString, testName, fullDescription);
						firstError = true;
					} else {
						writeLine(outputString);
					}
				} else {
					writeLine(outputString);
				}
			}
		}

		/// <summary>
		/// Collects the directories of C#, Visual Basic and SDK-style F# project files. Classic F#
		/// projects and unlisted kinds are skipped, and an exception from one project is traced
		/// without stopping the rest.
		/// </summary>
		private static string[] getProjectDirs(Solution solution) {
			ArrayList projectDirs = new ArrayList();
			Project[] projects = ProjectUtils.FindProjectsInSolution(solution);
			foreach (Project project in projects) {
				try {
					switch (project.Kind) {
						case "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}": //C# project
						case "{9A19103F-16F7-4668-BE54-9A1E7A4F7556}": //C# project (SDK style)
						case "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}": //Visual Basic project
						case "{778DAE3C-4631-46EA-AA77-85C1314464D9}": //Visual Basic project (SDK style)
						case "{6EC3EE1D-3C4E-46DD-8F32-0CC8E7565705}": //F# project (SDK style)
							string fileName = project.FileName;
							string projectDir = Path.GetDirectoryName(fileName);
							projectDirs.Add(projectDir);
							break;
						case "{F2A71F9B-5D33-465A-A702-920D77279786}": //F# project
							break;
					}
				} catch (Exception exception) {
					System.Diagnostics.Trace.WriteLine(exception);
				}
			}
			return (string[]) projectDirs.ToArray(typeof(string));
		}

		private void outputTaskItemFile(string text, string fileName, int lineNumber, string fullDescription) {
			// The end point is captured before the item is written, so it marks where that item's
			// text begins in the pane.
			saveLastErrorEditPoint();
			// The final true is the Force argument, so the entry reaches the task list at once.
			// The file name and line number let the entry navigate to the source.
			outputWindowPane.OutputTaskItemString(text + Environment.NewLine, vsTaskPriority.vsTaskPriorityHigh, "AlneRioFile", vsTaskIcon.vsTaskIconUser, fileName, lineNumber, fullDescription, true);
		}

		private void outputTaskItemTest(string text, string testName, string fullDescription) {
			if (crashWorkaround == false) {
				outputWindowPane.OutputTaskItemString(text + Environment.NewLine, vsTaskPriority.vsTaskPriorityHigh, "AlneRioTest", vsTaskIcon.vsTaskIconUser, testName, 0, fullDescription, true);
			} else {
				writeLine(text);
			}
		}

		public virtual void AddMessage(string testName, string fullDescription) {
			// With empty text, nothing appears in the pane. Only a low-priority task entry
			// carrying the description is added.
			outputWindowPane.OutputTaskItemString("", vsTaskPriority.vsTaskPriorityLow, "AlneRioTest", vsTaskIcon.vsTaskIconUser, testName, 0, fullDescription, true);
		}

		private void writeLine(string text) {
			outputWindowPane.OutputString(text + Environment.NewLine);
		}

		private void saveLastErrorEditPoint() {
			try {
				outputWindowPane.ForceItemsToTaskList();
				lastErrorEditPoint = outputWindowPane.TextDocument.EndPoint.CreateEditPoint();
			} catch (Exception exception) {
				System.Diagnostics.Trace.WriteLine(exception);
			}
		}

		public virtual void ClearLastError() {
			lastErrorEditPoint = null;
		}

		/// <summary>
		/// Does nothing if no position was recorded. Any failure while moving the selection is only
		/// traced.
		/// </summary>
		public virtual void MoveToLastError() {
			try {
				if (lastErrorEditPoint == null) {
					return;
				}
				outputWindowPane.ForceItemsToTaskList();
				outputWindowPane.TextDocument.Selection.MoveToPoint(lastErrorEditPoint);
			} catch (Exception exception) {
				System.Diagnostics.Trace.WriteLine(exception);
			}
		}

		public virtual bool ActivePointAtEndOfDocument {
			get { return outputWindowPane.TextDocument.Selection.ActivePoint.AtEndOfDocument; }
		}

		public virtual void EnsureVisible() {
			ensureVisible(dte);
		}

		private static void ensureVisible(DTE dte) {
			// The window is found by the Error List window kind GUID. If it is hidden or
			// auto-hides, it is just shown; otherwise the window that was active before is set
			// visible again afterwards.
			Window window = dte.Windows.Item(vsWindowKindErrorList);
			if (window.Visible == false || window.AutoHides) {
				window.Visible = true;
			} else {
				Window activeWindow = dte.ActiveWindow;
				window.Visible = true;
				activeWindow.Visible = true;
			}
		}

		private DTE dte;
		private OutputWindowPane outputWindowPane;
		private bool crashWorkaround;
		private EditPoint lastErrorEditPoint;
		private const string vsWindowKindErrorList = "{D78612C7-9962-4B83-95D9-268046DAD23A}";
	}
}
