/*
 * Runs the Reflector command and picks what to load from the kind of the active window. Exec tests
 * the window kind in a fixed order: selected references in Solution Explorer, module paths copied
 * from the Modules window, test-target assemblies from a document or Solution Explorer, then the
 * current stack frame in Call Stack or Disassembly. A branch that finds nothing falls through, and
 * the last fallback starts the service with no input. The DTE and ReflectorService come from the
 * site, and VirtualUtilities wraps the clipboard, status listener and stack-frame lookup so that a
 * subclass can replace them.
 */
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;

using Microsoft.VisualStudio.Shell.Interop;

using EnvDTE;
using VSLangProj;
using TortaTec.ManagedAddIns;
using AlneRio.Services.Reflector;

namespace AlneRio.Services.Commands {

	public class ReflectorCommandTarget : Component, IDTCommandTarget, IDynamicCommand {

		DTE dte;
		ReflectorService reflectorService;
		VirtualUtilities utilities;

		public ReflectorCommandTarget() : this(new VirtualUtilities()) {
		}

		public ReflectorCommandTarget(VirtualUtilities utilities) {
			this.utilities = utilities;
		}

		public override ISite Site {
			get {
				return base.Site;
			}
			set {
				base.Site = value;
				if (value != null) {
					// dte and reflectorService stay null until the component is sited, so Exec
					// needs a site first.
					this.dte = (DTE)GetService(typeof(DTE));
					this.reflectorService = (ReflectorService)GetService(typeof(ReflectorService));
				}
			}
		}

		public void Exec(string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool handled) {

			// This is set before any work, so the command counts as handled even when no branch
			// finds anything to load.
			handled = true;

			Window window = dte.ActiveWindow;

			vsWindowType windowType = window.Type;
			Trace.WriteLine("windowType: " + windowType);

			string objectKind = window.ObjectKind;
			Trace.WriteLine("objectKind: " + objectKind);

			IWarningStatusListener statusListener = utilities.CreateWarningStatusListener(dte, "Reflector");

			// context-dependent actions:

			// Solution Explorer - load references
			if (objectKind == ObjectKinds.SolutionExplorer) {
				UIHierarchy hierarchy = (UIHierarchy)window.Object;
				string[] references = FindReferences(hierarchy);
				// A null or empty result lets Solution Explorer fall through to the test-target
				// branch below, which accepts that window kind too.
				if (references != null && references.Length != 0) {
					reflectorService.Start(statusListener, references);
					return;
				}
			}

			// Modules window - load module references
			if (objectKind == ObjectKinds.Modules) {
				string[] references = findModules(dte);
				if (references != null && references.Length != 0) {
					reflectorService.Start(statusListener, references);
					return;
				}
			}

			// Document - expand symbol to source code.
			if (objectKind == ObjectKinds.Document || objectKind == ObjectKinds.Document_2010 || objectKind == ObjectKinds.SolutionExplorer) {
				TestTargetService testTargetService = (TestTargetService)GetService(typeof(TestTargetService));
				TestTarget[] testTargets = testTargetService.FindTestTargets(windowType);
				// Only the Cref of the last target with an assembly path is kept. With targets A
				// (path a.dll) and B (no path), the service gets ["a.dll"] and A's Cref. If no
				// target has a path, the service still starts, with an empty array and a null
				// cref.
				if (testTargets != null && testTargets.Length != 0) {
					System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
					string cref = null;
					foreach (TestTarget testTarget in testTargets) {
						string assemblyPath = testTarget.GetAssemblyPath();
						if (assemblyPath != null) {
							list.Add(assemblyPath);
							cref = testTarget.Cref;
						}
					}
					string[] assemblyPaths = list.ToArray();
					reflectorService.Start(statusListener, assemblyPaths, cref);
					return;
				}
			}

			// Call Stack / Dissasembly - open both if not already open then load the callstack
			if (objectKind == ObjectKinds.CallStack || objectKind == ObjectKinds.Dissasembly) {

				// If the 'Call Stack' window is not open, it may not contain any
				// data so let's open it and refresh it...

				if (objectKind == ObjectKinds.CallStack) {
					// Raising this command opens and refreshes the Call Stack window before the
					// current frame is read. It is skipped when the command is not available.
					const string DebugCommandSet = "{C9DD4A59-47FB-11D2-83E7-00C04F9902C1}";
					const int DebugCommandIdCallStack = 0x8001;
					Command cmd = dte.Commands.Item(DebugCommandSet, DebugCommandIdCallStack);
					object customIn = null;
					object customOut = null;
					if (cmd.IsAvailable) {
						dte.Commands.Raise(cmd.Guid, cmd.ID, ref customIn, ref customOut);
					}
				}

				EnvDTE.StackFrame stackFrame = dte.Debugger.CurrentStackFrame;
				string assemblyFile, cref;
				// Both outcomes return, so these window kinds never reach the no-argument
				// fallback.
				if (utilities.StackFrameUtils_GetAssemblyFileAndCref(stackFrame, out assemblyFile, out cref)) {
					Trace.WriteLine(assemblyFile, "AssemblyFile");
					Trace.WriteLine(cref, "Cref");
					reflectorService.Start(statusListener, assemblyFile, cref);
					return;
				}
				else {
					Trace.WriteLine("Couldn't get assembly file and cref from stack frame");
					return;
				}
			}

			// other cases - context independent:

			// - current dir (~) - Solution Explorer or anything not recognized

			reflectorService.Start(statusListener);
		}

		public void QueryStatus(string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText) {
			if (!this.Available) {
				// When no Reflector application is configured, the command is hidden but still
				// reported as supported.
				StatusOption = vsCommandStatus.vsCommandStatusInvisible | vsCommandStatus.vsCommandStatusSupported;
				return;
			}
			else StatusOption = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
		}

		/// <summary>
		/// Each selected item that resolves to a Reference adds its Path. When none do, the method
		/// returns null rather than an empty array.
		/// </summary>
		static string[] FindReferences(UIHierarchy hierarchy) {
			System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
			object[] selectedItems = (object[])hierarchy.SelectedItems;
			foreach (UIHierarchyItem selectedItem in selectedItems) {
				Reference reference = FindReference(selectedItem);
				if (reference != null) {
					string path = reference.Path;
					list.Add(path);
				}
			}
			if (list.Count == 0) {
				return null;
			}
			return list.ToArray();
		}

		/// <summary>
		/// Tries three routes in order: the item's object as a Reference, the Object of a
		/// ProjectItem, then a reference in the containing project whose Name equals the item's
		/// name.
		/// </summary>
		public static Reference FindReference(UIHierarchyItem item) {
			object obj = item.Object;

			Reference r = obj as Reference;
			if (r != null) {
				return r;
			}

			ProjectItem projectItem = obj as ProjectItem;
			if (projectItem != null) {
				obj = projectItem.Object;

				r = obj as Reference;
				if (r != null) {
					return r;
				}
				r = findReferenceInContainingProject(projectItem);
				if (r != null) {
					return r;
				}
			}

			return null;
		}

		static Reference findReferenceInContainingProject(ProjectItem projectItem) {
			string fileName = projectItem.Name;
			Project project = projectItem.ContainingProject;
			// Only a project that exposes a VSProject has references to look in.
			VSProject vsProject = project.Object as VSProject;
			if (vsProject == null) {
				return null;
			}
			// The first match wins, and the comparison is exact and case-sensitive. For an item
			// named "System.Xml", the reference named "System.Xml" is returned.
			foreach (Reference reference in vsProject.References) {
				if (reference.Name == fileName) {
					return reference;
				}
			}
			return null;
		}

		string[] findModules(DTE dte) {
			System.Collections.Generic.List<string> paths = new System.Collections.Generic.List<string>();

			// Edit.Copy puts the Modules window's rows on the clipboard as tab-separated text,
			// which is read back below.
			dte.ExecuteCommand("Edit.Copy", "");

			// The Modules window lines are in this format:
			//
			//     Symbols Status <tab> Order <tab> File Name <tab> Load Address <tab> Size <tab> Timestamp <tab> Path

			IDataObject dataObject = utilities.Clipboard_GetDataObject();
			string text = (string)dataObject.GetData(typeof(string));
			// With nothing selected the clipboard holds no text, and no module is found.
			StringReader lines = new StringReader(text ?? "");
			while (true) {
				string line = lines.ReadLine();
				if (line == null) {
					break;
				}
				string[] fields = line.Split(new char[] { '\t' });
				// Field 6 is the Path column in the layout above; a line without it is skipped.
				if (fields.Length < 7) {
					continue;
				}
				// A line with seven or more tab-separated fields gives fields[6]; any columns
				// after the seventh are ignored.
				string path = fields[6];
				paths.Add(path);
			}
			return paths.ToArray();
		}

		public bool Available {
			get {
				string optionsReflectorApplication = ReflectorService.Utilities.FindOptionsReflectorApplication();
				// QueryStatus hides the command whenever this returns false.
				if (optionsReflectorApplication == null) {
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// These values are compared with Window.ObjectKind by ordinal, case-sensitive string
		/// equality, so braces and letter case must match what Visual Studio returns exactly.
		/// </summary>
		public class ObjectKinds {
			public const string SolutionExplorer = "{3AE79031-E1BC-11D0-8F78-00A0C9110057}";
			public const string Modules = "{37ABA9BE-445A-11D3-9949-00C04F68FD0A}";
			public const string Document = "{8E7B96A8-E33D-11D0-A6D5-00C04FB67F6A}";
			public const string CallStack = "{0504FF91-9D61-11D0-A794-00A0C9110051}";
			public const string Dissasembly = "{CF577B8C-4134-11D2-83E5-00C04F9902C1}";
			public const string Output = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}";
			public const string Document_2010 = "{3FEB14CF-2D26-4904-B898-17D463356A34}";
		}

		/// <summary>
		/// Each member is virtual and passes straight through to the real API. A subclass given to
		/// the second constructor can replace the status listener, the clipboard or the stack-frame
		/// lookup.
		/// </summary>
		public class VirtualUtilities {

			public virtual IWarningStatusListener CreateWarningStatusListener(DTE dte, string paneName) {
				return new WarningStatusListener(dte, paneName);
			}

			public virtual IDataObject Clipboard_GetDataObject() {
				return Clipboard.GetDataObject();
			}

			public virtual bool StackFrameUtils_GetAssemblyFileAndCref(EnvDTE.StackFrame stackFrame, out string assemblyFile, out string cref) {
				return StackFrameUtils.GetAssemblyFileAndCref(stackFrame, out assemblyFile, out cref);
			}
		}
	}
}
