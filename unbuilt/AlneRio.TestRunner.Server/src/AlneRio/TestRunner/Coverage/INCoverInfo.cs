/*
 * Read-only details of an installed coverage profiler: application, install folder, profiler CLSID
 * and ProgID, and version.
 */
using System;

namespace AlneRio.TestRunner.Coverage {
	public interface INCoverInfo {
		string Application {get;}
		string InstallDir {get;}
		string ProfilerCLSID {get;}
		string ProfilerProgID {get;}
		Version Version {get;}
	}
}
