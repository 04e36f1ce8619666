/*
 * Runs one documentation-comment member reference from an assembly as an ad-hoc test for a
 * resident host. Run resolves the reference to a member and refuses namespaces and members of
 * known test frameworks. It hands the rest to a MemberTestRunner that shares this runner's
 * defaults. Abort can stop a run in progress from another thread.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

using TortaTec.Xml.Documentation;
using AlneRio.Framework;
using AlneRio.Framework.Resident;

namespace AlneRio.AdHoc.TestRunner
{
	public class AdHocTestRunner : MarshalByRefObject, IResidentTestRunner
	{
		/// <summary>
		/// Set only while Run executes, so that Abort targets the thread running the test; it is
		/// cleared in finally whatever the outcome.
		/// </summary>
		Thread _thread;
		AdHocDefaultsBase adHocDefaults = new AdHocDefaults();

		public TestRunState Run(ITestListener testListener, string assemblyFile, string cref)
		{					
			try {
				_thread = Thread.CurrentThread;

				string assemblyName = Path.GetFileNameWithoutExtension(assemblyFile);
				// Loads by the simple name taken from the file path, so bin/Tests.dll becomes
				// Tests, and the assembly must be resolvable by that name.
				Assembly assembly = Assembly.Load(assemblyName);

				if (cref == null) {
					return TestRunState.NoTests;
				}

				// Don't try to run namespaces
				if (cref.StartsWith("N:")) {
					testListener.WriteLine
						("You can't execute a namespace as an ad-hoc test.", Category.Error);
					return TestRunState.NoTests;
				}

				MemberInfo member;
				try {
					member = MemberInfoUtilities.FindMemberInfo(assembly, cref);
				} catch (Exception exception) {
					testListener.WriteLine(exception.Message, Category.Error);
					return TestRunState.NoTests;
				}
				
				KnownFramework knownFramework = 
					KnownFrameworkUtilities.FindKnownFramework(member);
				if (knownFramework != null) {
					// A registry entry without a Warning value has no warnings to show.
					foreach(string warning in knownFramework.Warning ?? new string[0]) {
						testListener.WriteLine(warning, Category.Error);
					}	
					return TestRunState.NoTests;
				}

				MemberTestRunner runner = new MemberTestRunner(adHocDefaults: adHocDefaults);
				return runner.RunMember(testListener, member);
			}
			finally {
				_thread = null;
			}			
		}
		
		public void Abort()
		{
			// Read once: the run's finally block may clear the field on another thread.
			Thread thread = _thread;
			if (thread != null) {
				thread.Abort();
			}
		}

	}
}
