/*
 * Drives running Visual Studio instances through the EnvDTE automation model. It walks the COM
 * Running Object Table to collect DTE objects and picks one by its main window handle. With a DTE
 * it can toggle a function breakpoint, open a file at a position, or raise a named command, and
 * the last two then bring the window to the front. Every public method runs its work inside a
 * `using (new MessageFilter())` block, so the filter exists for the whole span of the
 * cross-process COM calls and is disposed on exit, even on an exception.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using EnvDTE;

namespace AlneRio.Reflector {
	public static class VisualStudioUtilities {
		/// <summary>
		/// Show command passed to ShowWindowAsync to restore a minimized window to its normal size
		/// and position.
		/// </summary>
		private const int SW_RESTORE = 9;

		[DllImport("ole32.dll")]
		private static extern int GetRunningObjectTable(
			int reserved, out IRunningObjectTable prot);

		[DllImport("ole32.dll")]
		private static extern int CreateBindCtx(
			int reserved, out IBindCtx ppbc);

		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

		[DllImport("user32.dll")]
		private static extern bool IsIconic(IntPtr hWnd);

		public static void ToggleBreakpoint(DTE dte, string functionName) {
			using(new MessageFilter()) {
				_ToggleBreakpoint(dte, functionName);
			}
		}

        /// <summary>
        /// Moves the caret first and raises the window second, so the editor is already at the
        /// target position when it gets focus.
        /// </summary>
        public static void GoToSourceCode(DTE dte, string file, int line, int offset) {
            using (new MessageFilter()) {
                _MoveToLineAndOffset(dte, file, line, offset);
                _BringDTEInstanceToFront(dte);
            }
        }

        public static void GoToSourceCode(DTE dte, string cref) {
            using (new MessageFilter()) {
                // Looks the command up by name (-1 means no specific ID). The cref string goes in
                // as the input argument, and the command's output is ignored.
                Command com = dte.Commands.Item("AlneRio.NET.GoToCref", -1);
                object vIn= cref, vOut = null;
                dte.Commands.Raise(com.Guid, com.ID, ref vIn, ref vOut);

                _BringDTEInstanceToFront(dte);
            }
        }

		/// <summary>
		/// Returns null when no running instance has this handle. An instance whose MainWindow
		/// access throws is traced and skipped, so one broken instance does not stop the search.
		/// </summary>
		public static DTE FindDTEByWindowHandle(int windowHandle) {
			using(new MessageFilter()) {
				DTE[] dtes = _GetDTEs();

				foreach(DTE dte in dtes) {
					try {
						if(dte.MainWindow.HWnd == (IntPtr)windowHandle) {
							return dte;
						}
					} catch(Exception ex) {
						Trace.WriteLine(ex);
					}
				}
			}

			return null;
		}

        /// <summary>
        /// Toggles by trying a delete first. If Breakpoints.Item throws COMException for a name
        /// with no breakpoint, a new one is added instead. Showing the Breakpoints window is best
        /// effort: an ArgumentException from the command lookup is only logged.
        /// </summary>
        private static void _ToggleBreakpoint(DTE dte, string functionName) {
            try {
                Command com = dte.Commands.Item("Debug.Breakpoints", -1);
                if (com.IsAvailable) {
                    object _null = null;
                    dte.Commands.Raise(com.Guid, com.ID, ref _null, ref _null);
                }
            } catch (ArgumentException) {
                Console.WriteLine("Can't show breakpoints window.");
            }

            try {
                dte.Debugger.Breakpoints.Item(functionName).Delete();
            } catch (COMException) {
                dte.Debugger.Breakpoints.Add(functionName, string.Empty, 1, 1, string.Empty, dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, string.Empty, string.Empty, 1, string.Empty, 0, dbgHitCountType.dbgHitCountTypeNone);
            }
        }

		/// <summary>
		/// Maps each Running Object Table entry's display name to its object. If two entries share
		/// a display name, the later one overwrites the earlier.
		/// </summary>
		private static Hashtable _GetRunningObjectTable() {
			Hashtable results = new Hashtable();

			IntPtr fetched = IntPtr.Zero;
			IRunningObjectTable runningObjectTable;
			IEnumMoniker enumMoniker;
			IMoniker[] monikers = new IMoniker[1];

			GetRunningObjectTable(0, out runningObjectTable);

			runningObjectTable.EnumRunning(out enumMoniker);
			enumMoniker.Reset();

			// Next returns 0 only while it fetched a moniker. Any other result, such as S_FALSE at
			// the end, stops the loop.
			while(enumMoniker.Next(1, monikers, fetched) == 0) {
				IBindCtx bindCtx;
				// A fresh bind context is created for each moniker, only to obtain its display
				// name.
				CreateBindCtx(0, out bindCtx);

				string displayName;
				monikers[0].GetDisplayName(bindCtx, null, out displayName);

				object comObject;
				runningObjectTable.GetObject(monikers[0], out comObject);

				results[displayName] = comObject;
			}

			return results;
		}

		/// <summary>
		/// Keeps entries that are a DTE, and for Solution entries keeps the Solution's DTE. Other
		/// objects are dropped, and an entry that throws is traced and skipped.
		/// </summary>
		private static DTE[] _GetDTEs() {
			ArrayList results = new ArrayList();
			IDictionaryEnumerator enumerator = _GetRunningObjectTable().GetEnumerator();
			while(enumerator.MoveNext()) {
				try {
					DTE dte = enumerator.Value as DTE;
					if(dte != null) {
						results.Add(dte);
						continue;
					}

					EnvDTE.Solution solution = enumerator.Value as EnvDTE.Solution;
					if(solution != null) {
						results.Add(solution.DTE);
						continue;
					}
				} catch(Exception ex) {
					Trace.WriteLine(ex);
				}
			}
			return (DTE[])results.ToArray(typeof(DTE));
		}

        private static void _MoveToLineAndOffset(DTE dte, string file, int line, int offset) {
            // The window's Object is cast to TextWindow, so the view given by this GUID must
            // produce a text window or the cast throws.
            Window window = dte.ItemOperations.OpenFile(file, "{7651A703-06E5-11D1-8EBD-00A0C90F26EA}");
            TextWindow textWindow = (TextWindow)window.Object;
            if (line == 1) {
                textWindow.ActivePane.Selection.MoveToAbsoluteOffset(offset, false);
            } else {
                textWindow.ActivePane.Selection.MoveToLineAndOffset(line, offset, false);
            }
        }

        /// <summary>
        /// Restores the window only if it is minimized, then asks for foreground and marks the main
        /// window visible.
        /// </summary>
        private static void _BringDTEInstanceToFront(DTE dte) {
            IntPtr hwnd = dte.MainWindow.HWnd;

            if (IsIconic(hwnd)) {
                ShowWindowAsync(hwnd, SW_RESTORE);
            }
            SetForegroundWindow(hwnd);
            dte.MainWindow.Visible = true;
        }
    }
}
