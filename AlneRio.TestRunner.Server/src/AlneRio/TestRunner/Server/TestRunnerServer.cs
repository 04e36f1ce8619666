/*
 * Hosts a ServerTestRunner for a remote test runner manager and keeps the process alive until told
 * to stop. The constructor opens a local TCP channel, shortens lease polling, and connects to the
 * manager and its sponsor at one URL. It hands the manager a runner sponsored by it, then runs a
 * message loop with the tray control. Disposing the control ends the process: after Stop, when
 * remoting disconnects the runner, or when a debugger attached at run start detaches.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Services;
using System.Threading;
using System.Windows.Forms;

using TortaTec.Remoting;
using AlneRio.TestRunner.Framework;

namespace AlneRio.TestRunner.Server {
    public class TestRunnerServer {
        public TestRunnerServer(string managerUrl, string testRunnerConfigPath) {
            IDictionary props = new Hashtable();
            props["name"] = "";
            props["port"] = 0;
            props["bindTo"] = "127.0.0.1";
            TcpChannel channel = ChannelUtils.GetFullTcpChannel(props);
            ChannelServices.RegisterChannel(channel);

            // Lease times won't propagate to child appdomains unless it is set before creating
            // an app domain.

            // A short time allows the lease manager to deterministically destroy the Process
            // in testing if DisposeOnDisconnectTrackingHandler doesn't get called.
            LifetimeServices.LeaseManagerPollTime = TimeSpan.FromSeconds(5);

            this.TestRunnerManagerURL = managerUrl;

            ITestRunnerManager testRunnerManager = (ITestRunnerManager)Activator.GetObject(typeof(ITestRunnerManager), managerUrl);

            // The object at managerUrl must serve as both ITestRunnerManager and ISponsor.
            ISponsor sponsor = (ISponsor)Activator.GetObject(typeof(ISponsor), managerUrl);

            ServerTestRunner runner = new ServerTestRunner(testRunnerConfigPath, sponsor);
            TestRunnerControl control = new TestRunnerControl(this);
            // A disconnect of the runner disposes the control, which leads to Environment.Exit in
            // TestRunnerControl_Disposed.
            TrackingServices.RegisterTrackingHandler(new DisposeOnDisconnectTrackingHandler(runner, control));

            testRunnerManager.SetTestRunner(runner);

            ExitOnDetach(runner);

            control.Disposed += new EventHandler(TestRunnerControl_Disposed);

            using (control) {
                // With no form, the loop runs until Application.Exit; leaving the using block then
                // disposes the control.
                Application.Run();
            }
        }

        void ExitOnDetach(ServerTestRunner runner) {
            // attached records whether a debugger was present when a run started, and RunFinished
            // clears it, so the once-a-second timer exits only when a debugger leaves mid-run.
            bool attached = false;

            runner.RunStarted += delegate { 
                attached = Debugger.IsAttached; 
            };

            runner.RunFinished += delegate {
                attached = false;
            };

            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer() { Interval = 1000 };
            timer.Tick += delegate {
                if (attached && !Debugger.IsAttached) {
                    Trace.WriteLine("Exiting test process.");
                    Application.Exit();
                }
            };
            timer.Start();
        }

        void TestRunnerControl_Disposed(object source, EventArgs args) {
            // Waits, polling each second, for any debugger to detach before exiting.
            if (Debugger.IsAttached) {
                Trace.WriteLine("Test process will exit after debugger detach.");
                while (Debugger.IsAttached) {
                    Thread.Sleep(1000);
                }
            }
            Trace.WriteLine(Debugger.IsAttached, "Test process exiting.");

            Environment.Exit(0);
        }

        public int ProcessID {
            get { return Process.GetCurrentProcess().Id; }
        }

        public string TestRunnerManagerURL { get; }
		
		/// <summary>
		/// ProcessID and Process are shown by the property grid in TestRunnerServerForm.
		/// </summary>
		public Process Process {
		    get { return Process.GetCurrentProcess(); }
		}

        class DisposeOnDisconnectTrackingHandler : ITrackingHandler {
            object _ob;
            IDisposable _disposable;

            public DisposeOnDisconnectTrackingHandler(object ob, IDisposable disposable) {
                _ob = ob;
                _disposable = disposable;
            }

            public void DisconnectedObject(object obj) {
                // Matches by reference; disconnects of other objects are ignored.
                if (obj == _ob) {
                    _disposable.Dispose();
                }
            }

            public void MarshaledObject(object obj, ObjRef or) {
            }

            public void UnmarshaledObject(object obj, ObjRef or) {
            }
        }
    }
}
