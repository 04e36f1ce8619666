/*
 * A Reflector package that adds a Go To Source Code button to five declaration context menus and a
 * Toggle Breakpoint button to the method menu, and removes them again in Unload. Both click
 * handlers find the owning Visual Studio through a window handle stored in an environment
 * variable. Toggle Breakpoint builds a dotted name from namespace, enclosing types and method,
 * then passes it to VisualStudioUtilities. Go To Source Code first asks Visual Studio to open the
 * item's documentation-key cref. If that throws, it reads the method's first sequence point from
 * its PDB through SymbolReader, searching the debugger's registry symbol path, and opens that file
 * position.
 */
using EnvDTE;
using Microsoft.Win32;
using Reflector;
using Reflector.Application.UserInterface;
using Reflector.CodeModel;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace AlneRio.Reflector
{
	internal class VisualStudioPackage : IPackage
	{
		private IAssemblyBrowser assemblyBrowser;
		private ICommandBarManager commandBarManager;
		
		/// <summary>
		/// Stored so Unload can remove exactly the items Load added, each from the bar it was added
		/// to.
		/// </summary>
		private ICommandBarSeparator separator1;
		private ICommandBarSeparator separator2;
		private ICommandBarSeparator separator3;
		private ICommandBarSeparator separator4;
		private ICommandBarSeparator separator5;
		
		private ICommandBarButton toggleBreakpointButton;
		
		private ICommandBarButton goToSourceCodeButton1;
		private ICommandBarButton goToSourceCodeButton2;
		private ICommandBarButton goToSourceCodeButton3;
		private ICommandBarButton goToSourceCodeButton4;
		private ICommandBarButton goToSourceCodeButton5;
		
		private IAssemblyCache assemblyCache;

		/// <summary>
		/// All five Go To Source Code buttons share one handler, which reads the browser's
		/// ActiveItem rather than the sender. Each image argument builds a fresh Image from the
		/// embedded resource.
		/// </summary>
		public void Load(IServiceProvider serviceProvider)
		{
			commandBarManager = (ICommandBarManager)serviceProvider.GetService(typeof(ICommandBarManager));
			assemblyBrowser = (IAssemblyBrowser)serviceProvider.GetService(typeof(IAssemblyBrowser));
			assemblyCache = (IAssemblyCache)serviceProvider.GetService(typeof(IAssemblyCache));
			
			separator1 = commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.AddSeparator();
			separator2 = commandBarManager.CommandBars["Browser.TypeDeclaration"].Items.AddSeparator();
			separator3 = commandBarManager.CommandBars["Browser.FieldDeclaration"].Items.AddSeparator();
			separator4 = commandBarManager.CommandBars["Browser.PropertyDeclaration"].Items.AddSeparator();
			separator5 = commandBarManager.CommandBars["Browser.EventDeclaration"].Items.AddSeparator();

			goToSourceCodeButton1 = commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.AddButton("Go To Source Code", GoToSourceCodeImage, new EventHandler(GoToSourceCode_Click));
			goToSourceCodeButton2 = commandBarManager.CommandBars["Browser.TypeDeclaration"].Items.AddButton("Go To Source Code", GoToSourceCodeImage, new EventHandler(GoToSourceCode_Click));
			goToSourceCodeButton3 = commandBarManager.CommandBars["Browser.FieldDeclaration"].Items.AddButton("Go To Source Code", GoToSourceCodeImage, new EventHandler(GoToSourceCode_Click));
			goToSourceCodeButton4 = commandBarManager.CommandBars["Browser.PropertyDeclaration"].Items.AddButton("Go To Source Code", GoToSourceCodeImage, new EventHandler(GoToSourceCode_Click));
			goToSourceCodeButton5 = commandBarManager.CommandBars["Browser.EventDeclaration"].Items.AddButton("Go To Source Code", GoToSourceCodeImage, new EventHandler(GoToSourceCode_Click));
			
			toggleBreakpointButton = commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.AddButton("Toggle &Breakpoint", ToggleBreakpointImage, new EventHandler(ToggleBreakpoint_Click));
		}
		
		/// <summary>
		/// Must follow Load, since it removes the separators and buttons Load stored.
		/// </summary>
		public void Unload() {
			commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.Remove(separator1);
			commandBarManager.CommandBars["Browser.TypeDeclaration"].Items.Remove(separator2);
			commandBarManager.CommandBars["Browser.FieldDeclaration"].Items.Remove(separator3);
			commandBarManager.CommandBars["Browser.PropertyDeclaration"].Items.Remove(separator4);
			commandBarManager.CommandBars["Browser.EventDeclaration"].Items.Remove(separator5);

			commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.Remove(goToSourceCodeButton1);
			commandBarManager.CommandBars["Browser.TypeDeclaration"].Items.Remove(goToSourceCodeButton2);
			commandBarManager.CommandBars["Browser.FieldDeclaration"].Items.Remove(goToSourceCodeButton3);
			commandBarManager.CommandBars["Browser.PropertyDeclaration"].Items.Remove(goToSourceCodeButton4);
			commandBarManager.CommandBars["Browser.EventDeclaration"].Items.Remove(goToSourceCodeButton5);
			
			commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.Remove(toggleBreakpointButton);
		}

		/// <summary>
		/// Silently does nothing when no item is selected or the selection is not a method declared
		/// in a type declaration.
		/// </summary>
		private void ToggleBreakpoint_Click(object sender, EventArgs e) {
			object item = assemblyBrowser.ActiveItem; 
			if (item == null)
				return;

			string functionName = toFunctionName(item);
			if (functionName == null)
				return;
			
			DTE dte = findParentDTE();
			if (dte == null) {
				MessageBox.Show("Couldn't find parent Visual Studio", "Visual Studio Not Found");
				return;
			}
			
			VisualStudioUtilities.ToggleBreakpoint(dte, functionName);
		}
		
		/// <summary>
		/// Example: method Run in top-level type Worker of namespace A.B gives Worker.Run, then
		/// A.B.Worker.Run. The owner is then not an ITypeDeclaration, so the loop ends. A
		/// constructor of Worker yields A.B.Worker.Worker.
		/// </summary>
		private static string toFunctionName(object item) {
			IMethodDeclaration methodDeclaration = item as IMethodDeclaration;
			if (methodDeclaration == null)
				return null;
			
			ITypeDeclaration typeDeclaration = ((IMemberReference)methodDeclaration).DeclaringType as ITypeDeclaration;
			if (typeDeclaration == null)
				return null;
			
			string methodName = ((IMemberReference)methodDeclaration).Name;
			if (methodName == ".ctor" || methodName == ".cctor") {
				methodName = ((ITypeReference)typeDeclaration).Name;
			}

			string functionName = methodName;
			while (typeDeclaration != null) {
				functionName = ((ITypeReference)typeDeclaration).Name + "." + functionName;
				if (((ITypeReference)typeDeclaration).Namespace != null && ((ITypeReference)typeDeclaration).Namespace.Length > 0)
					functionName = ((ITypeReference)typeDeclaration).Namespace + "." + functionName;
				typeDeclaration = ((ITypeReference)typeDeclaration).Owner as ITypeDeclaration;
			}
			
			return functionName;
		}

		/// <summary>
		/// Only an exception from the cref-based open triggers the PDB fallback.
		/// </summary>
		private void GoToSourceCode_Click(object sender, EventArgs e) {
			DTE dte = findParentDTE();
			if (dte == null) {
				MessageBox.Show("Couldn't find parent Visual Studio", "Visual Studio Not Found");
				return;
			}
			
			DocumentationKey documentationKey = new DocumentationKey(assemblyBrowser.ActiveItem);
			string cref = documentationKey.Identifier;

			try {
				VisualStudioUtilities.GoToSourceCode(dte, cref);

			} catch(Exception exception) {
				string symbolPath = findSymbolPath(dte);

				SequencePoint sequencePoint;
				try {
					// This returns null for anything but a method, so types, fields, properties
					// and events rely on the cref open alone.
					sequencePoint = findFirstSequencePoint(assemblyBrowser.ActiveItem, symbolPath);
				} catch(Exception ex) {
					Trace.WriteLine(ex);
					MessageBox.Show(ex.Message, "Source Code Not Found");
					return;
				}
				
				if (sequencePoint != null) {
					Trace.WriteLine(string.Format("{0}({1},{2})", sequencePoint.File, sequencePoint.Line, sequencePoint.Column));
				
					string file = sequencePoint.File;
					if (File.Exists(file)) {
						VisualStudioUtilities.GoToSourceCode(dte, sequencePoint.File, sequencePoint.Line, sequencePoint.Column);
					} else {
						MessageBox.Show(string.Format("Couldn't find source file at '{0}'", file), "Source Code Not Found");
					}
				} else {
					// With no sequence point, the original exception's message is shown, except
					// that a COM error is replaced by a message naming the cref.
					string message = exception.Message;
	
					System.Runtime.InteropServices.COMException comException = exception as System.Runtime.InteropServices.COMException;
					if (comException != null) {
						Trace.WriteLine(comException.Message + ", ErrorCode=" + comException.ErrorCode);
						message = string.Format("Couldn't open cref '{0}' in solution", cref);
					}
					MessageBox.Show(message, "Source Code Not Found");
				}
			}
		}

		/// <summary>
		/// Reads the SymbolPath value under the current user's copy of the Visual Studio registry
		/// root plus Debugger. Returns null when that key or value is absent.
		/// </summary>
		private static string findSymbolPath(EnvDTE.DTE dte) {
			string key = Path.Combine(dte.RegistryRoot, @"Debugger");
			using (RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key)) {
				if (registryKey != null)
					return (string)registryKey.GetValue("SymbolPath");
			}
			return null;
		}

		/// <summary>
		/// Environment variables such as %SystemRoot% in the module location are expanded before
		/// the PDB lookup. The loop returns the first element, or null for an empty array.
		/// </summary>
		private static SequencePoint findFirstSequencePoint(object item, string searchPath) {
			IMethodDeclaration methodDeclaration = item as IMethodDeclaration;
			if (methodDeclaration == null)
				return null;
				
			string location = Environment.ExpandEnvironmentVariables(getModule(methodDeclaration).Location);
			
			int token = getToken(methodDeclaration);
			if (token == -1)
				return null;

			SequencePoint[] sequencePoints = SymbolReader.GetSequencePoints(location, token, searchPath);
			if (sequencePoints == null)
				return null;
			
			foreach (SequencePoint sequencePoint in sequencePoints) {
				return sequencePoint;
			}
			
			return null;
		}
		
		/// <summary>
		/// Climbs through enclosing type declarations to the first owner that is not a type
		/// declaration, then casts it to IModule.
		/// </summary>
		private static IModule getModule(IMethodDeclaration methodDeclaration) {
			object owner = ((IMemberReference)methodDeclaration).DeclaringType;
			while (owner is ITypeDeclaration) {
				owner = ((ITypeReference)(ITypeDeclaration)owner).Owner;
			}
			return (IModule) owner;
		}

		/// <summary>
		/// Invokes, via reflection, each parameterless int-returning instance method on the
		/// declaration until one returns a value whose top byte is 0x06, the MethodDef table in
		/// metadata tokens. Example: 0x06000012 &amp; 0xFF000000 = 0x06000000, so it is returned,
		/// while 0x02000003 is skipped. No match gives -1.
		/// </summary>
		private static int getToken(IMethodDeclaration methodDeclaration) {
			MethodInfo[] methodInfos = methodDeclaration.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
			foreach (MethodInfo methodInfo in methodInfos) {
				if (methodInfo.ReturnType == typeof(int) && methodInfo.GetParameters().Length == 0) {
					int token = (int)methodInfo.Invoke(methodDeclaration, null);
					if ((token & 0xFF000000) == 0x06000000)
						return token;
				}
			}

			return -1;
		}

		/// <summary>
		/// Returns null when the variable is unset; int.Parse throws on a non-numeric value.
		/// </summary>
		private static EnvDTE.DTE findParentDTE() {
			string handle = Environment.GetEnvironmentVariable( ReflectorShared.WINDOW_HANDLE_VARIABLE_NAME );
			if(handle == null)
				return null;
				
			return VisualStudioUtilities.FindDTEByWindowHandle(int.Parse(handle));
		}

		/// <summary>
		/// GetManifestResourceStream(type, name) prefixes the name with the type's namespace,
		/// giving AlneRio.Reflector.ToggleBreakpoint.png.
		/// </summary>
		private Image ToggleBreakpointImage {
			get {
				Type type = GetType();
				return System.Drawing.Image.FromStream(type.Assembly.GetManifestResourceStream(type, "ToggleBreakpoint.png"));
			}
		}
		
		private Image GoToSourceCodeImage {
			get {
				Type type = GetType();
				return System.Drawing.Image.FromStream(type.Assembly.GetManifestResourceStream(type, "GoToSourceCode.png"));
			}
		}
	}
}
