/*
 * Declares a receiver for warnings given as a header and body.
 */
using Microsoft.VisualStudio.Shell.Interop;

namespace AlneRio.Services {
	public interface IWarningStatusListener {

		void Warn(string header, string body);
	
	}

}
