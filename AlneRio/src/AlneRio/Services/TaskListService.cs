/*
 * Shows test results as entries in the host IDE's task list and jumps to the named code when one
 * of them is navigated. Assigning a non-null Site fetches the DTE, the task list window and its
 * events, and every other member relies on those. AddTask stores the trimmed test name in an
 * entry's file name field. The TaskNavigated handler reads that name back, turns it into a cref
 * and opens the matching code element.
 */
using System;
using System.ComponentModel;

using EnvDTE;

using TortaTec.Xml.Documentation;

using AlneRio.TestRunner;

namespace AlneRio.Services {
	/// <summary>
	/// Summary description for TaskListService.
	/// </summary>
	public class TaskListService : Component {
		public const string TestCategory = "AlneRioTest";
		public const string FileCategory = "AlneRioFile";
		
		DTE dte;
		EnvDTE.Window window;
		TaskList taskList;
		/// <summary>
		/// Kept in a field so that the events object the handler is attached to stays referenced
		/// for as long as the component lives.
		/// </summary>
		TaskListEvents taskListEvents;
		const int MAX_TASKS = 20;
		int hasNew = 0;
		bool isAvailable;

		public override System.ComponentModel.ISite Site {
			get {
				return base.Site;
			}
			set {
				base.Site = value;
				if (value != null) {
					dte = (DTE)GetService(typeof(DTE));
					window = dte.Windows.Item(EnvDTE.Constants.vsWindowKindTaskList);
					taskList = (TaskList)window.Object;
					taskListEvents = dte.Events.get_TaskListEvents("");
					taskListEvents.TaskNavigated += taskListEvents_TaskNavigated;
					isAvailable = taskList != null;
				}
			}
		}

		public virtual bool IsAddAvailable {
			get {
				return isAvailable;
			}
		}

		public virtual void Clear() {
			// Only entries in TestCategory are deleted, so other task list items, including
			// FileCategory ones, remain.
			foreach (TaskItem ti in taskList.TaskItems) {
				if (ti.Category == TestCategory) {
					ti.Delete();
				}
			}
			hasNew = 0;
		}

		public virtual void AddTask(string testName, string description) {
			
			// won't work when testname has parameters
			testName = trimParameters(testName);

			// MAX_TASKS is 20, so calls 1 to 20 (hasNew 0 to 19) add real entries. Call 21 (hasNew
			// 20) adds only the notice below, and later calls add nothing but still increment the
			// counter.
			if (hasNew < MAX_TASKS) {
				taskList.TaskItems.Add(
					TestCategory,  // category  
					"",           // subcategory
					description,  // description
					vsTaskPriority.vsTaskPriorityMedium,
					vsTaskIcon.vsTaskIconNone, 
					false,        // checkable
					testName,     // filename
					0,            // line number
					true,         // can delete
					true          // flush item
					);
			} 
			if (hasNew == MAX_TASKS) {
				// The notice has no file name, so navigating to it skips the cref lookup in the
				// TaskNavigated handler.
				taskList.TaskItems.Add(
					TestCategory,  // category
					"",           // subcategory
					"Maximum number of visible tasks has been limited for performance reasons.",  // description
					vsTaskPriority.vsTaskPriorityMedium,
					vsTaskIcon.vsTaskIconNone, 
					false,        // checkable
					null,         // filename
					0,            // line number
					true,         // can delete
					true          // flush item
					);
			}
			hasNew++;
		}

		public virtual void EnsureVisible() {
			ensureVisible(dte, window);
			filterTasks();
		}
		
		static void ensureVisible(DTE dte, EnvDTE.Window window) {
			// A hidden or auto-hiding task list is just shown. Otherwise the active window is
			// saved, the task list is shown, and the saved window is then made visible again.
			if (!window.Visible || window.AutoHides)	{
				window.Visible = true;
			} else {
				Window saveActiveWindow = dte.ActiveWindow;
				window.Visible = true;
				saveActiveWindow.Visible = true;
			}
		}
		
		void filterTasks() {
			try {
				// The argument depends on the host version: below 12.0 one string is passed,
				// otherwise the other. A version string that System.Version cannot parse throws
				// and is traced like any other failure.
				object guid = new System.Version(dte.Version) < new System.Version(12, 0) ? "Add-ins and Macros" : "Add-ins";
				object customFilter = "";
				dte.Commands.Raise("{1496A755-94DE-11D0-8C3F-00C04FC2AAE2}", 2200, ref guid, ref customFilter);
			} catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine(ex);
			}
		}

		void taskListEvents_TaskNavigated(TaskItem TaskItem, ref bool NavigateHandled) {
			try {
				// Set first so the event counts as handled even when the entry has no file name or
				// an exception is traced.
				NavigateHandled = true; // always handled
				string fileName = TaskItem.FileName;
				if (fileName != null && fileName != "") {
					fileName = trimParameters(fileName);
					string cref = TestNameUtilities.ToCref(fileName);
					NavigateHandled = goToCref(dte, cref);
				}
			} catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine(ex);
			}
		}

		static bool goToCref(EnvDTE.DTE dte, string cref) {
			CodeElement codeElement = findCodeElement(dte, cref);
			if (codeElement == null) {
				// On failure the cref is reported on the status bar, and the false result is
				// passed back as NavigateHandled.
				dte.StatusBar.Text = string.Format("Couldn't find '{0}'", cref);
				dte.StatusBar.Highlight(true);
				return false;
			}
		
			ProjectItem projectItem = codeElement.ProjectItem;
			projectItem.Open(EnvDTE.Constants.vsViewKindCode);

			TextDocument sourceDocument = (TextDocument) projectItem.Document.Object("TextDocument");
				
			TextPoint cs = codeElement.GetStartPoint(vsCMPart.vsCMPartNavigate);
			// The caret moves to the element's navigate point without extending the selection, and
			// that point is then centred in the pane.
			sourceDocument.Selection.MoveToPoint(cs, false); // no extend
			cs.TryToShow(EnvDTE.vsPaneShowHow.vsPaneShowCentered, System.Reflection.Missing.Value);

			return true;
		}

		static CodeElement findCodeElement(DTE dte, string cref) {
			CodeElement result = CodeElementUtilities.FindCodeElement(dte, cref, false);
			if (result != null) {
				return result;
			}
			return null;
		}
		
		static string trimParameters(string testName) {
			// parameters are delimited by a "(" so trim everything after and including this
			int index = testName.IndexOf('(');
			if (index >= 0) {
				// Everything from the first '(' onward is dropped, so "Ns.Cls.Test(1,2)" becomes
				// "Ns.Cls.Test"; a name without '(' is returned unchanged.
				testName = testName.Substring(0, index);
			}
			return testName;
		}
	}
}
