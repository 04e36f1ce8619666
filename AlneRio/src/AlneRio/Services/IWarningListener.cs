using Microsoft.VisualStudio.Shell.Interop;

namespace AlneRio.Services {
	/// <summary>
	/// Warning listener.
	/// </summary>
	public interface IWarningListener {

		/// <summary>
		/// Takes one line of warning text.
		/// </summary>
		void WriteLine(string text);
	
	}

}
