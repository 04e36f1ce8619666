namespace AlneRio.Services.TestRunner
{
	// Because test runners are executed out of process, any output dumped
	// to stdout or stderr will be sent asynchronously (and out of order) to
	// the output window. For situations where it is useful for the programmer
	// to be looking at the output of his/her program its best to try and 
	// force the output to appear more deterministic.
	//
	// To achive this, we bring forward the debugger, solution explorer and
	// output window, if the active window was none of the above. VS.NET will
	// then keep them visible until the user does something to change it.
	// This isn't a perfect solution, but does remove the worst cases of 
	// the problem.
	internal class WindowActivator 
	{
		public WindowActivator(EnvDTE.DTE dte, string[] windowKinds) 
		{
			this.dte = dte;
			this.windowKinds = windowKinds;
		}

		/// <summary>
		/// Activates the windows only on the first call. It returns true only for that call.
		/// </summary>
		public bool EnsureActive() 
		{
			if (!isActive) 
			{
				activateWindows();
				isActive = true;
				return true;
			}
			return false;
		}

		private void activateWindows() 
		{
			EnvDTE.Window activeWindow = dte.ActiveWindow;
			foreach (string windowKind in windowKinds) 
			{
				EnvDTE.Window window = dte.Windows.Item(windowKind);
				window.Activate();
		  }
			// Activating each window kind brings it forward, and then the window that was active
			// before gets focus back.
			activeWindow.Activate();
		}

		private EnvDTE.DTE dte;
		private string[] windowKinds;
		private bool isActive;
	}
}
