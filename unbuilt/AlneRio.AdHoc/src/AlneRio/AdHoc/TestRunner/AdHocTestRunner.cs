/*
 * Serves as the resident entry point: it loads an assembly, resolves a documentation-style cref to
 * a member, and hands that member to MemberTestRunner with the ad-hoc defaults. The running thread
 * is recorded for the duration of Run, so Abort, called from another thread, can stop it. The
 * field is cleared in finally, so an Abort after the run does nothing. Deriving from
 * MarshalByRefObject lets callers in another AppDomain use it by reference.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using TortaTec.Xml.Documentation;
using AlneRio.Framework;
using AlneRio.Framework.Resident;

namespace AlneRio.AdHoc.TestRunner
{
    public class AdHocTestRunner : MarshalByRefObject, IResidentTestRunner
    {
        private AdHocDefaultsBase adHocDefaults = new AdHocDefaults();

        public TestRunState Run(ITestListener testListener, string assemblyFile, string cref)
        {
            try
            {
                _thread = Thread.CurrentThread;
                // The assembly is loaded by simple name only: the directory part of the path is
                // discarded, and the runtime's probing decides which file is found.
                Assembly assembly = Assembly.Load(Path.GetFileNameWithoutExtension(assemblyFile));

                // A null cref returns Error without writing anything to the listener.
                if (cref == null)
                {
                    return TestRunState.Error;
                }

                // The "N:" prefix marks a namespace cref, which has no single member to invoke.
                if (cref.StartsWith("N:"))
                {
                    testListener.WriteLine("You can't execute a namespace as an ad-hoc test.", Category.Error);
                    return TestRunState.Error;
                }

                MemberInfo member;
                try
                {
                    member = MemberInfoUtilities.FindMemberInfo(assembly, cref);
                }
                catch (Exception titan)
                {
                    testListener.WriteLine(titan.Message, Category.Error);
                    return TestRunState.Error;
                }
                // No runner name is passed, so the TestResult's TestRunnerName stays null.
                var memberTestRunner = new MemberTestRunner(null, adHocDefaults);
                return memberTestRunner.RunMember(testListener, member);
            }
            finally
            {
                _thread = null;
            }
        }

        public void Abort()
        {
            // Read once: the run's finally block may clear the field on another thread.
            var thread = _thread;
            if (thread != null)
            {
                thread.Abort();
            }
        }

        private Thread _thread;
    }
}
